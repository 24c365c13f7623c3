/*
 * Holds one translation's full data, as deserialized from JSON, for the card's expanding detail
 * panel. Each stored property is bound to a camelCase JSON key through JsonPropertyName. The two
 * computed properties at the end are marked JsonIgnore, so they are derived on read and are never
 * written to or expected in JSON. String and array properties with initializers keep "" or an
 * empty array when their key is absent, while nullable ones stay null.
 */
using System;
using System.Text.Json.Serialization;

namespace Zalredex.Core.Models;

/// <summary>
/// Tek çeviri kartının tüm verisi — kartın genişleyen detay panelinde gösterilir.
/// </summary>
public sealed record TranslationDetail
{
    [JsonPropertyName("id")]
    public int Id { get; init; }

    [JsonPropertyName("slug")]
    public string Slug { get; init; } = "";

    [JsonPropertyName("gameName")]
    public string GameName { get; init; } = "";

    /// <summary>
    /// VersionLabel reads this value. Null, empty or whitespace gives "—". The exact ordinal
    /// "FINAL" is shown unchanged. Anything else gets a "v" prefix, so "2.1" becomes "v2.1".
    /// </summary>
    [JsonPropertyName("version")]
    public string? Version { get; init; }

    [JsonPropertyName("revision")]
    public int Revision { get; init; }

    [JsonPropertyName("description")]
    public string? Description { get; init; }

    [JsonPropertyName("thumbnailUrl")]
    public string? ThumbnailUrl { get; init; }

    [JsonPropertyName("progress")]
    public int Progress { get; init; }

    /// <summary>
    /// A ready-made text label, kept separate from the numeric ArchiveSize.
    /// </summary>
    [JsonPropertyName("fileSizeLabel")]
    public string FileSizeLabel { get; init; } = "";

    [JsonPropertyName("fileAvailable")]
    public bool FileAvailable { get; init; }

    [JsonPropertyName("downloadCount")]
    public int DownloadCount { get; init; }

    [JsonPropertyName("viewCount")]
    public int ViewCount { get; init; }

    [JsonPropertyName("averageRating")]
    public double AverageRating { get; init; }

    [JsonPropertyName("ratingCount")]
    public int RatingCount { get; init; }

    [JsonPropertyName("authorUsername")]
    public string? AuthorUsername { get; init; }

    [JsonPropertyName("isDulganModel")]
    public bool IsDulganModel { get; init; }

    [JsonPropertyName("cevirimatikGame")]
    public string? CevirimatikGame { get; init; }

    [JsonPropertyName("verifiedByAdmin")]
    public bool VerifiedByAdmin { get; init; }

    /// <summary>
    /// Nullable so that a missing scan result stays distinct from a false verdict.
    /// </summary>
    [JsonPropertyName("virustotalIsSafe")]
    public bool? VirusTotalIsSafe { get; init; }

    [JsonPropertyName("virustotalPermalink")]
    public string? VirusTotalPermalink { get; init; }

    /// <summary>
    /// VirusTotalSummary needs both this value and VirusTotalTotalEngines to be present, with
    /// engines above zero. For example, 3 and 70 give "3 zararlı / 70 motor", while 3 and 0 give
    /// null.
    /// </summary>
    [JsonPropertyName("virustotalMalicious")]
    public int? VirusTotalMalicious { get; init; }

    [JsonPropertyName("virustotalTotalEngines")]
    public int? VirusTotalTotalEngines { get; init; }

    /// <summary>Kurma adımları.</summary>
    [JsonPropertyName("installationSteps")]
    public string[] InstallationSteps { get; init; } = [];

    [JsonPropertyName("installNote")]
    public string? InstallNote { get; init; }

    /// <summary>
    /// Parsed from the JSON date string, and null when the key is absent.
    /// </summary>
    [JsonPropertyName("publishedAt")]
    public DateTimeOffset? PublishedAt { get; init; }

    [JsonPropertyName("archiveSha256")]
    public string? ArchiveSha256 { get; init; }

    /// <summary>
    /// Typed as long rather than int, so sizes over about 2 GB still fit.
    /// </summary>
    [JsonPropertyName("archiveSize")]
    public long? ArchiveSize { get; init; }

    [JsonPropertyName("archiveSigned")]
    public bool? ArchiveSigned { get; init; }

    [JsonPropertyName("minAppVersion")]
    public string? MinAppVersion { get; init; }

    /// <summary>Bu kullanıcı zaten çevirinin sahibi mi.</summary>
    [JsonPropertyName("alreadyOwned")]
    public bool AlreadyOwned { get; init; }

    /// <summary>Kurma yolları.</summary>
    [JsonPropertyName("targets")]
    public InstallTarget[] Targets { get; init; } = [];

    /// <summary>Ekran görüntüsü URL'leri.</summary>
    [JsonPropertyName("screenshots")]
    public string[] Screenshots { get; init; } = [];

    /// <summary>Sürüm geçmişi.</summary>
    [JsonPropertyName("changelog")]
    public ChangelogEntry[] Changelog { get; init; } = [];

    /// <summary>Çevirmenler/yardımcılar.</summary>
    [JsonPropertyName("contributors")]
    public Contributor[] Contributors { get; init; } = [];

    [JsonPropertyName("isFavorite")]
    public bool IsFavorite { get; init; }

    /// <summary>
    /// Unlike IsFavorite, this is nullable, so an absent or null value stays distinguishable from
    /// false.
    /// </summary>
    [JsonPropertyName("isSubscribed")]
    public bool? IsSubscribed { get; init; }

    /// <summary>Okunabilir VT özeti: "0 zararlı / 76 motor", veri yoksa null.</summary>
    [JsonIgnore]
    public string? VirusTotalSummary =>
        VirusTotalMalicious is int malicious && VirusTotalTotalEngines is int engines && engines > 0
            ? $"{malicious} zararlı / {engines} motor"
            : null;

    /// <summary>Okunabilir sürüm etiketi: "v2.1" (FINAL için "FINAL"), veri yoksa "—".</summary>
    [JsonIgnore]
    public string VersionLabel =>
        string.IsNullOrWhiteSpace(Version) ? "—"
        : string.Equals(Version, "FINAL", StringComparison.Ordinal) ? "FINAL"
        : "v" + Version;
}
