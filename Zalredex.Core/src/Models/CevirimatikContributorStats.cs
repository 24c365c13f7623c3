/*
 * Maps JSON leaderboard rows and rejection entries to immutable records, and adds read-only
 * properties that turn raw counts, percentages, badge codes and reasons into Turkish display text.
 * Each label is recomputed on every read from the init-only values. Number labels use the thread's
 * current culture, so their separators change with it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Serialization;

namespace Zalredex.Core.Models;

/// <summary>
/// One leaderboard entry: a contributor's rank, approved/rejected work,
/// impact, accuracy, score and badges.
/// </summary>
public record CevirimatikContributorStats
{
    [JsonPropertyName("rank")]
    public int Rank { get; init; }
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
    [JsonPropertyName("rejectedCount")]
    public int RejectedCount { get; init; }
    [JsonPropertyName("impactPct")]
    public double ImpactPct { get; init; }
    [JsonPropertyName("accuracyPct")]
    public double AccuracyPct { get; init; }
    [JsonPropertyName("score")]
    public long Score { get; init; }
    /// <summary>Last contribution (null when none).</summary>
    [JsonPropertyName("lastContribution")]
    public DateTimeOffset? LastContribution { get; init; }
    /// <summary>
    /// Defaults to an empty array when the field is absent, so HasBadges and BadgesLabel read an
    /// empty list.
    /// </summary>
    [JsonPropertyName("badges")]
    public string[] Badges { get; init; } = [];

    /// <summary>
    /// Ordinal comparer makes lookups case-sensitive, so "Usta" would not match the "usta" key and
    /// would be shown as is.
    /// </summary>
    private static readonly Dictionary<string, string> BadgeNames = new(StringComparer.Ordinal)
    {
        ["cirak"] = "Çırak", ["kalfa"] = "Kalfa", ["usta"] = "Usta", ["editor"] = "Editör",
    };

    /// <summary>"1.234 kelime" — thousands separator of the current culture.</summary>
    public string WordsLabel => string.Create(CultureInfo.CurrentCulture, $"{ApprovedWords:N0} kelime");

    /// <summary>"%12,5" — one decimal, current culture.</summary>
    public string ImpactLabel => string.Create(CultureInfo.CurrentCulture, $"%{ImpactPct:0.#}");

    /// <summary>"%100" — one decimal, current culture.</summary>
    public string AccuracyLabel => string.Create(CultureInfo.CurrentCulture, $"%{AccuracyPct:0.#}");

    public bool HasBadges => Badges.Length > 0;

    /// <summary>
    /// Codes found in BadgeNames are shown by their Turkish name, and any other code is shown
    /// unchanged; for example ["usta","x"] gives "Usta · x", and no badges gives "".
    /// </summary>
    public string BadgesLabel =>
        string.Join(" · ", Badges.Select(b => BadgeNames.TryGetValue(b, out var n) ? n : b));
}

/// <summary>
/// One rejection entry of the signed-in user's stats.
/// </summary>
public sealed record CevirimatikRejection
{
    [JsonPropertyName("text")]
    public string Text { get; init; } = "";
    [JsonPropertyName("reason")]
    public string? Reason { get; init; }
    [JsonPropertyName("at")]
    public DateTimeOffset? At { get; init; }

    /// <summary>
    /// A null, empty or whitespace-only reason is replaced by the fallback text.
    /// </summary>
    public string ReasonLabel => string.IsNullOrWhiteSpace(Reason) ? "neden belirtilmedi" : Reason;
}
