/*
 * A code and its expiresIn lifetime read from JSON; Code defaults to empty.
 */
using System.Text.Json.Serialization;

namespace Zalredex.Core.Models
{
    public sealed record HandoffCode
    {
        [JsonPropertyName("code")]
        public string Code { get; init; } = "";

        [JsonPropertyName("expiresIn")]
        public int ExpiresInSeconds { get; init; }
    }
}
