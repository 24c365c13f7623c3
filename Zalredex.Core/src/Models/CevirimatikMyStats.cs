using System.Text.Json.Serialization;

namespace Zalredex.Core.Models;

/// <summary>
/// <see cref="CevirimatikContributorStats"/>' self-row plus the signed-in
/// account's own pending count, today's counts, and recent rejections.
/// </summary>
public sealed record CevirimatikMyStats : CevirimatikContributorStats
{
    /// <summary>Own translations awaiting editor review.</summary>
    [JsonPropertyName("pendingCount")]
    public int PendingCount { get; init; }
    /// <summary>
    /// Starts as an empty instance so Today.Submitted and Today.Words read 0 when the key is
    /// absent.
    /// </summary>
    [JsonPropertyName("today")]
    public CevirimatikTodayStats Today { get; init; } = new();
    /// <summary>
    /// Empty rather than null when the key is absent.
    /// </summary>
    [JsonPropertyName("rejections")]
    public CevirimatikRejection[] Rejections { get; init; } = [];
}

/// <summary>
/// <c>today.submitted</c>/<c>today.words</c> — the signed-in user's daily
/// submissions and translated words.
/// </summary>
public sealed record CevirimatikTodayStats
{
    [JsonPropertyName("submitted")]
    public int Submitted { get; init; }
    /// <summary>
    /// This is an int, while the leaderboard's ApprovedWords total is a long.
    /// </summary>
    [JsonPropertyName("words")]
    public int Words { get; init; }
}
