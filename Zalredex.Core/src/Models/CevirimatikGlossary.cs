using System.Text.Json.Serialization;

namespace Zalredex.Core.Models;

/// <summary>
/// The glossary's <c>termCount</c>/<c>contributors</c> shape.
/// </summary>
public sealed record CevirimatikGlossaryStats
{
    /// <summary>
    /// Read as sent, not summed from Contributors.
    /// </summary>
    [JsonPropertyName("termCount")]
    public int TermCount { get; init; }
    /// <summary>
    /// Empty rather than null when the key is absent, so callers can iterate without a null check.
    /// </summary>
    [JsonPropertyName("contributors")]
    public CevirimatikGlossaryContributor[] Contributors { get; init; } = [];
}

/// <summary>
/// One row of <c>CevirimatikGlossaryStats.contributors</c> — a contributor's
/// name and how many terms they added.
/// </summary>
public sealed record CevirimatikGlossaryContributor
{
    [JsonPropertyName("username")]
    public string Username { get; init; } = "";
    [JsonPropertyName("termCount")]
    public int TermCount { get; init; }
}
