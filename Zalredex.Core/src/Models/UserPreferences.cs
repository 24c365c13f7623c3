/*
 * User preference settings mapped to JSON; a field missing from the payload keeps its default, so
 * both notifications and glossary suggestions are on and visibility is public.
 */
using System.Text.Json.Serialization;

namespace Zalredex.Core.Models
{
    public sealed record UserPreferences
    {
        [JsonPropertyName("emailNotifications")]
        public bool EmailNotifications { get; init; } = true;

        [JsonPropertyName("chatNotifications")]
        public bool ChatNotifications { get; init; } = true;

        [JsonPropertyName("profileVisibility")]
        public string ProfileVisibility { get; init; } = "public";

        [JsonPropertyName("showGlossarySuggestions")]
        public bool ShowGlossarySuggestions { get; init; } = true;
    }
}
