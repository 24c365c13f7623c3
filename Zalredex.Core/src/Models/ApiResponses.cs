/*
 * Immutable records that System.Text.Json fills from the server's camelCase JSON, with each
 * property bound to the key in its JsonPropertyName and any key the JSON omits keeping its
 * initializer or the type default.
 */
using System.Text.Json.Serialization;
namespace Zalredex.Core.Models;

public sealed record CatalogResponse
{
    /// <summary>
    /// When the JSON omits these keys, Sort stays "newest" and Translations stays an empty array,
    /// so callers can enumerate it without a null check.
    /// </summary>
    [JsonPropertyName("sort")] public string Sort { get; init; } = "newest";
    [JsonPropertyName("translations")] public TranslationSummary[] Translations { get; init; } = [];
    [JsonPropertyName("hasMore")] public bool HasMore { get; init; }
    [JsonPropertyName("nextCursor")] public string? NextCursor { get; init; }
}

public sealed record DownloadGrant
{
    [JsonPropertyName("downloadToken")] public string DownloadToken { get; init; } = "";
    [JsonPropertyName("downloadUrl")] public string DownloadUrl { get; init; } = "";
    /// <summary>
    /// These three stay null when the server omits them, which keeps "not sent" apart from a zero
    /// size or empty hash; the int and bool fields below read 0 and false instead.
    /// </summary>
    [JsonPropertyName("archiveSha256")] public string? ArchiveSha256 { get; init; }
    [JsonPropertyName("archiveSize")] public long? ArchiveSize { get; init; }
    [JsonPropertyName("archiveSignature")] public string? ArchiveSignature { get; init; }
    [JsonPropertyName("revision")] public int Revision { get; init; }
    [JsonPropertyName("quota")] public int Quota { get; init; }
    [JsonPropertyName("maxQuota")] public int MaxQuota { get; init; }
    [JsonPropertyName("willConsumeQuota")] public bool WillConsumeQuota { get; init; }
}

public sealed record SiteConfig
{
    /// <summary>
    /// If the JSON omits these keys, registration counts as enabled in "steam" mode.
    /// </summary>
    [JsonPropertyName("registrationEnabled")] public bool RegistrationEnabled { get; init; } = true;
    [JsonPropertyName("registrationMode")] public string RegistrationMode { get; init; } = "steam";
    [JsonPropertyName("requiresEmailVerification")] public bool RequiresEmailVerification { get; init; }
    /// <summary>
    /// An omitted rule becomes a fresh FieldRule with zero lengths and a null Pattern.
    /// </summary>
    [JsonPropertyName("username")] public FieldRule Username { get; init; } = new();
    [JsonPropertyName("password")] public FieldRule Password { get; init; } = new();
    [JsonPropertyName("allowedEmailProviders")] public string[] AllowedEmailProviders { get; init; } = [];
}

public sealed record FieldRule
{
    [JsonPropertyName("minLength")] public int MinLength { get; init; }
    [JsonPropertyName("maxLength")] public int MaxLength { get; init; }
    [JsonPropertyName("pattern")] public string? Pattern { get; init; }
}

public sealed record RegisterResult
{
    [JsonPropertyName("requiresVerification")] public bool RequiresVerification { get; init; }
    /// <summary>
    /// Stays an empty string, not null, when the JSON omits it.
    /// </summary>
    [JsonPropertyName("username")] public string Username { get; init; } = "";
}
