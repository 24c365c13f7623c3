/*
 * Immutable record that maps one translation summary from backend JSON, with each property bound
 * to an explicit JSON name. Optional fields are nullable, while the strings and the app-id array
 * start empty, so an absent property does not leave them null. Three JsonIgnore properties derive
 * display text from Version, Status and FileAvailable and are skipped when serializing.
 */
using System;
using System.Text.Json.Serialization;

namespace Zalredex.Core.Models;

/// <summary>Backend&apos;den gelen çeviri özeti.</summary>
public sealed record TranslationSummary
{
    [JsonPropertyName("id")]              public int Id { get; init; }
    [JsonPropertyName("slug")]            public string Slug { get; init; } = "";
    [JsonPropertyName("gameName")]        public string GameName { get; init; } = "";
    [JsonPropertyName("version")]         public string? Version { get; init; }
    [JsonPropertyName("revision")]        public int Revision { get; init; }
    [JsonPropertyName("description")]     public string? Description { get; init; }
    [JsonPropertyName("thumbnailUrl")]    public string? ThumbnailUrl { get; init; }
    [JsonPropertyName("progress")]        public int Progress { get; init; }
    [JsonPropertyName("archiveSha256")]   public string? ArchiveSha256 { get; init; }
    /// <summary>
    /// Nullable, so a missing size stays null instead of becoming zero.
    /// </summary>
    [JsonPropertyName("archiveSize")]     public long? ArchiveSize { get; init; }
    [JsonPropertyName("archiveSigned")]   public bool? ArchiveSigned { get; init; }
    [JsonPropertyName("fileSizeLabel")]   public string? FileSizeLabel { get; init; }
    [JsonPropertyName("fileAvailable")]   public bool FileAvailable { get; init; }
    [JsonPropertyName("minAppVersion")]   public string? MinAppVersion { get; init; }
    [JsonPropertyName("downloadCount")]   public int DownloadCount { get; init; }
    [JsonPropertyName("averageRating")]   public double AverageRating { get; init; }
    [JsonPropertyName("ratingCount")]     public int RatingCount { get; init; }
    [JsonPropertyName("authorUsername")]  public string? AuthorUsername { get; init; }
    [JsonPropertyName("isDulganModel")]   public bool IsDulganModel { get; init; }
    [JsonPropertyName("virustotalPermalink")] public string? VirusTotalPermalink { get; init; }
    [JsonPropertyName("publishedAt")]     public DateTimeOffset? PublishedAt { get; init; }

    [JsonPropertyName("alreadyOwned")]    public bool AlreadyOwned { get; init; }
    [JsonPropertyName("installNote")]     public string? InstallNote { get; init; }
    [JsonPropertyName("installStrategy")] public string? InstallStrategy { get; init; }
    /// <summary>Kurulu oyun dosyaları içinde bu çevirinin yerleştirileceği alt klasör yolu.</summary>
    [JsonPropertyName("installSubpath")]  public string? InstallSubpath { get; init; }
    [JsonPropertyName("requiresAdmin")]   public bool RequiresAdmin { get; init; }
    [JsonPropertyName("isVerified")]      public bool IsVerified { get; init; }
    /// <summary>Bu çevirideki oyunun Steam uygulama kimlikleri (birden çok olabiliyor).</summary>
    [JsonPropertyName("steamAppIds")]     public int[] SteamAppIds { get; init; } = [];

    /// <summary>
    /// A null or whitespace Version gives an em dash. Exactly "FINAL" (ordinal, case-sensitive) is
    /// shown as is, and anything else gets a "v" prefix, e.g. "1.2" becomes "v1.2" while "final"
    /// becomes "vfinal".
    /// </summary>
    [JsonIgnore]
    public string VersionLabel =>
        !string.IsNullOrWhiteSpace(Version)
            ? (string.Equals(Version, "FINAL", StringComparison.Ordinal) ? "FINAL" : "v" + Version)
            : "—";

    [JsonPropertyName("status")] public string? Status { get; init; }
    /// <summary>
    /// True only for the exact lowercase status "cancelled"; a null or differently cased status
    /// counts as not cancelled.
    /// </summary>
    [JsonIgnore]
    public bool IsCancelled => string.Equals(Status, "cancelled", StringComparison.Ordinal);
    /// <summary>
    /// Cancellation outranks file availability, so a cancelled translation shows the cancelled
    /// label even when FileAvailable is true. Otherwise the label is the ready one when a file is
    /// available and the in-progress one when it is not.
    /// </summary>
    [JsonIgnore]
    public string BadgeText => IsCancelled ? "İPTAL EDİLDİ" : (FileAvailable ? "HAZIR" : "DEVAM EDİYOR");
}
