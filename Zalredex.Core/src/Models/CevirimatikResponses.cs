/*
 * Records that System.Text.Json fills from JSON responses, each property bound to a camelCase key
 * by its JsonPropertyName attribute. The stats record nests a summary, a leaderboard array, an
 * optional personal section and glossary stats. A missing key leaves the initializer's value, so
 * non-nullable members stay as empty strings, empty arrays or fresh instances rather than null.
 */
using System.Text.Json.Serialization;

namespace Zalredex.Core.Models;

public sealed record CevirimatikStringResponse
{
    /// <summary>
    /// The JSON key "string" is read into Line, which stays null when the key is absent.
    /// </summary>
    [JsonPropertyName("string")]
    public CevirimatikString? Line { get; init; }

    [JsonPropertyName("canModerate")]
    public bool CanModerate { get; init; }
}

public sealed record CevirimatikTranslator
{
    [JsonPropertyName("username")]
    public string Username { get; init; } = "";

    [JsonPropertyName("avatarUrl")]
    public string? AvatarUrl { get; init; }

    [JsonPropertyName("level")]
    public int Level { get; init; }

    [JsonPropertyName("approvedCount")]
    public int ApprovedCount { get; init; }

    [JsonPropertyName("approvedWords")]
    public long ApprovedWords { get; init; }

    /// <summary>
    /// Computed on each read and never set from JSON; N0 adds group separators for the current
    /// culture, so 12345 becomes "12,345 kelime" under en-US.
    /// </summary>
    public string WordsLabel => $"{ApprovedWords:N0} kelime";
}

public sealed record CevirimatikLeaderboardResponse
{
    [JsonPropertyName("translators")]
    public CevirimatikTranslator[] Translators { get; init; } = [];
}

public sealed record CevirimatikWriteResult
{
    [JsonPropertyName("message")]
    public string? Message { get; init; }

    [JsonPropertyName("data")]
    public CevirimatikWriteData? Data { get; init; }
}

public sealed record CevirimatikWriteData
{
    [JsonPropertyName("id")]
    public long Id { get; init; }

    [JsonPropertyName("needsReview")]
    public bool NeedsReview { get; init; }
}

public sealed record CevirimatikStats
{
    [JsonPropertyName("game")]
    public string Game { get; init; } = "";

    /// <summary>
    /// Stays "all" when the response has no window key.
    /// </summary>
    [JsonPropertyName("window")]
    public string Window { get; init; } = "all";

    [JsonPropertyName("summary")]
    public CevirimatikStatsSummary Summary { get; init; } = new();

    [JsonPropertyName("leaderboard")]
    public CevirimatikContributorStats[] Leaderboard { get; init; } = [];

    /// <summary>
    /// Null when the response carries no mine section, so callers must check it before use.
    /// </summary>
    [JsonPropertyName("mine")]
    public CevirimatikMyStats? Mine { get; init; }

    [JsonPropertyName("glossary")]
    public CevirimatikGlossaryStats Glossary { get; init; } = new();
}

public sealed record CevirimatikStatsSummary
{
    [JsonPropertyName("totalStrings")]
    public int TotalStrings { get; init; }

    [JsonPropertyName("totalWords")]
    public long TotalWords { get; init; }

    [JsonPropertyName("verifiedStrings")]
    public int VerifiedStrings { get; init; }

    [JsonPropertyName("verifiedWords")]
    public long VerifiedWords { get; init; }

    [JsonPropertyName("verifiedPct")]
    public double VerifiedPct { get; init; }

    [JsonPropertyName("pendingSuggestions")]
    public int PendingSuggestions { get; init; }

    [JsonPropertyName("approvedLast7Days")]
    public int ApprovedLast7Days { get; init; }
}
