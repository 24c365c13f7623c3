using System.Text.Json.Serialization;

namespace Zalredex.Core.Models;

/// <summary>
/// One board string with everything its page shows: the row's texts, every suggestion and the
/// lines around it.
/// </summary>
public sealed record CevirimatikString
{
    [JsonPropertyName("id")]
    public required long Id { get; init; }

    [JsonPropertyName("sourceText")]
    public string SourceText { get; init; } = "";

    [JsonPropertyName("context")]
    public string? Context { get; init; }

    [JsonPropertyName("approvedText")]
    public string? ApprovedText { get; init; }

    [JsonPropertyName("suggestions")]
    public CevirimatikSuggestion[] Suggestions { get; init; } = [];

    [JsonPropertyName("contextLines")]
    public CevirimatikContextLine[] ContextLines { get; init; } = [];
}
