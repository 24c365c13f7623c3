/*
 * JSON error response body; error, code and replacement all stay null when the payload leaves them
 * out.
 */
using System.Text.Json.Serialization;

namespace Zalredex.Core.Models
{
    public sealed record ApiError
    {
        [JsonPropertyName("error")]
        public string? Error { get; init; }

        [JsonPropertyName("code")]
        public string? Code { get; init; }

        [JsonPropertyName("replacement")]
        public string? Replacement { get; init; }
    }
}
