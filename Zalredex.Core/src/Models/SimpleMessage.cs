/*
 * One-field JSON body; Message is empty when the field is absent.
 */
using System.Text.Json.Serialization;

namespace Zalredex.Core.Models
{
    public sealed record SimpleMessage
    {
        [JsonPropertyName("message")]
        public string Message { get; init; } = "";
    }
}
