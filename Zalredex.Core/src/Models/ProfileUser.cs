/*
 * Records that System.Text.Json fills from the profile page's JSON: the user card, the stat
 * counters, translation rows and rating rows. Each property maps to a camelCase key through
 * JsonPropertyName, and a key missing from the payload leaves the initializer default. Properties
 * marked JsonIgnore are computed from the deserialized fields for XAML binding and are left out of
 * serialization. Because every property is init-only, the computed values reflect the data the
 * record was built with.
 */
using System.Text.Json.Serialization;
namespace Zalredex.Core.Models;

/// <summary>Profil sayfası üst kartındaki kullanıcı bilgileri.</summary>
public sealed record ProfileUser
{
    /// <summary>
    /// The initializer keeps Username as an empty string rather than null when the key is absent.
    /// </summary>
    [JsonPropertyName("username")]
    public string Username { get; init; } = "";

    [JsonPropertyName("avatarUrl")]
    public string? AvatarUrl { get; init; }

    [JsonPropertyName("bio")]
    public string? Bio { get; init; }

    [JsonPropertyName("role")]
    public string Role { get; init; } = "member";

    [JsonPropertyName("level")]
    public int Level { get; init; }

    [JsonPropertyName("levelTitle")]
    public string LevelTitle { get; init; } = "";

    [JsonPropertyName("xp")]
    public int Xp { get; init; }

    [JsonPropertyName("currentLevelXp")]
    public int CurrentLevelXp { get; init; }

    [JsonPropertyName("nextLevelXp")]
    public int NextLevelXp { get; init; }

    [JsonPropertyName("isBanned")]
    public bool IsBanned { get; init; }

    /// <summary>
    /// If the key is absent, this stays default(DateTimeOffset).
    /// </summary>
    [JsonPropertyName("createdAt")]
    public DateTimeOffset CreatedAt { get; init; }

    [JsonPropertyName("steamProfileUrl")]
    public string? SteamProfileUrl { get; init; }

    // --- ViewModel yardımcıları (XAML'de doğrudan kullanılır) ---
    [JsonIgnore]
    public bool IsAdmin => string.Equals(Role, "admin", StringComparison.Ordinal);

    /// <summary>Mevcut seviye içindeki ilerleme oranı (0–1). Çubuk ve etiket: "1200 / 4000 XP".</summary>
    [JsonIgnore]
    public double LevelProgress
    {
        get
        {
            // For example, CurrentLevelXp 1000, NextLevelXp 5000 and Xp 2200 give span 4000, so
            // the ratio is 1200 / 4000 = 0.3.
            int span = NextLevelXp - CurrentLevelXp;
            // A zero or inverted span would divide by zero or give a negative ratio, so it reports
            // no progress.
            if (span <= 0) return 0.0;
            // The clamp pins Xp below CurrentLevelXp to 0 and Xp past NextLevelXp to 1.
            return Math.Clamp((double)(Xp - CurrentLevelXp) / span, 0.0, 1.0);
        }
    }

    /// <summary>
    /// The floor at zero stops overshoot from showing as negative: NextLevelXp 5000 and Xp 5200
    /// give 0, not -200.
    /// </summary>
    [JsonIgnore]
    public int XpToNext => Math.Max(NextLevelXp - Xp, 0);
}

/// <summary>Stat kartları: Çeviriler / İndirmeler / Puanlamalar / Yorumlar.</summary>
public sealed record ProfileStats
{
    [JsonPropertyName("contributions")]
    public int Contributions { get; init; }

    [JsonPropertyName("downloads")]
    public int Downloads { get; init; }

    [JsonPropertyName("ratings")]
    public int Ratings { get; init; }

    [JsonPropertyName("comments")]
    public int Comments { get; init; }
}

/// <summary>"Çevirilerim" listesindeki bir satır. status: approved | reviewing | pending | rejected</summary>
public sealed record ProfileTranslation
{
    [JsonPropertyName("id")]
    public int Id { get; init; }

    [JsonPropertyName("slug")]
    public string Slug { get; init; } = "";

    [JsonPropertyName("gameName")]
    public string GameName { get; init; } = "";

    [JsonPropertyName("thumbnailUrl")]
    public string? ThumbnailUrl { get; init; }

    /// <summary>
    /// Progress is printed as received in MetaLabel, with no clamping to 0–100.
    /// </summary>
    [JsonPropertyName("progress")]
    public int Progress { get; init; }

    [JsonPropertyName("version")]
    public string? Version { get; init; }

    /// <summary>
    /// The status is "pending" when the payload omits it.
    /// </summary>
    [JsonPropertyName("status")]
    public string Status { get; init; } = "pending";

    [JsonPropertyName("downloadCount")]
    public int DownloadCount { get; init; }

    // --- ViewModel yardımcıları ---
    /// <summary>XAML etiketine hazır: %50 · 1200 indirme</summary>
    [JsonIgnore]
    public string MetaLabel => $"%{Progress} · {DownloadCount} indirme";
}

/// <summary>"Puanlamalarım" listesindeki bir satır.</summary>
public sealed record ProfileRating
{
    [JsonPropertyName("slug")]
    public string Slug { get; init; } = "";

    [JsonPropertyName("gameName")]
    public string GameName { get; init; } = "";

    [JsonPropertyName("thumbnailUrl")]
    public string? ThumbnailUrl { get; init; }

    [JsonPropertyName("rating")]
    public int Rating { get; init; }

    /// <summary>
    /// A null, empty or whitespace-only review makes HasReview false.
    /// </summary>
    [JsonPropertyName("review")]
    public string? Review { get; init; }

    /// <summary>
    /// This feeds TimeAgo below. That property calls the TimeAgo type by its full name, because
    /// inside this record the bare name would resolve to the property itself.
    /// </summary>
    [JsonPropertyName("createdAt")]
    public DateTimeOffset CreatedAt { get; init; }

    // --- ViewModel yardımcıları ---
    /// <summary>XAML kartındaki relatif zaman etiketi: "3 gün önce"</summary>
    [JsonIgnore]
    public string TimeAgo => Zalredex.Core.Models.TimeAgo.Format(CreatedAt);

    /// <summary>Yorum metni varsa kart alt kısmda gösterilir, yoksa gizlenir.</summary>
    [JsonIgnore]
    public bool HasReview => !string.IsNullOrWhiteSpace(Review);

    /// <summary>Sol üstteki puan rozeti: ★ 5</summary>
    [JsonIgnore]
    public string RatingLabel => $"★ {Rating}";
}
