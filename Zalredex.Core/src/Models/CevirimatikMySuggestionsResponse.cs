/*
 * Maps a JSON response for one game to records: its translation ids, a count, an optional next
 * value, and suggestions that each carry source text, suggested text and an approval flag.
 */
using System.Text.Json.Serialization;

namespace Zalredex.Core.Models;

public sealed record CevirimatikMySuggestionsResponse
{
    [JsonPropertyName("game")]
    public required string Game { get; init; }

    [JsonPropertyName("translationIds")]
    public required int[] TranslationIds { get; init; }

    /// <summary>
    /// Count is read as sent and not computed from Suggestions, so it can differ from their number;
    /// it stays 0 when the JSON omits it.
    /// </summary>
    [JsonPropertyName("count")]
    public int Count { get; init; }

    [JsonPropertyName("suggestions")]
    public required CevirimatikMySuggestion[] Suggestions { get; init; }

    /// <summary>
    /// Nullable, so it is null when the JSON field is missing or null.
    /// </summary>
    [JsonPropertyName("nextAfter")]
    public long? NextAfter { get; init; }
}

public sealed record CevirimatikMySuggestion
{
    [JsonPropertyName("id")]
    public long Id { get; init; }

    [JsonPropertyName("stringId")]
    public long StringId { get; init; }

    [JsonPropertyName("sourceText")]
    public required string SourceText { get; init; }

    [JsonPropertyName("text")]
    public required string Text { get; init; }

    [JsonPropertyName("isApproved")]
    public bool IsApproved { get; init; }
}
