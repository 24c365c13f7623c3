/*
 * Reads a release manifest from JSON bytes and compares its version with the installed one. Parse
 * returns null on malformed JSON or an unreadable version. IsNewerThan and CanUpgradeFrom both
 * compare through TryVersion, so "1.2" and "1.2.0" count as equal.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zalredex.Updater;

/// <summary>
/// İmzalı yayın manifestosu: hangi sürüm, hangi sürümlerden yükseltilebilir, paket nerede.
/// </summary>
public sealed record UpdateManifest
{
    [JsonPropertyName("schema")] public int Schema { get; init; }
    [JsonPropertyName("channel")] public string Channel { get; init; } = "";
    [JsonPropertyName("version")] public string Version { get; init; } = "";
    [JsonPropertyName("minUpgradableFrom")] public string? MinUpgradableFrom { get; init; }
    [JsonPropertyName("mandatory")] public bool Mandatory { get; init; }
    [JsonPropertyName("packageUrl")] public string? PackageUrl { get; init; }
    [JsonPropertyName("packageSha256")] public string? PackageSha256 { get; init; }
    [JsonPropertyName("packageSize")] public long PackageSize { get; init; }

    /// <summary>Bozuk JSON ya da okunamayan bir sürüm null verir.</summary>
    public static UpdateManifest? Parse(byte[] json)
    {
        try
        {
            var manifest = JsonSerializer.Deserialize<UpdateManifest>(json);
            // A JSON literal null, or a Version that does not parse, also gives null.
            return manifest is not null && TryVersion(manifest.Version, out _) ? manifest : null;
        }
        catch (JsonException) { return null; }
    }

    public bool IsNewerThan(string current) =>
        !TryVersion(current, out var cur) || (TryVersion(Version, out var v) && v > cur);

    /// <summary>Alt sınır yoksa her sürümden yükseltilebilir; okunamayan yerel sürüm yükseltilemez.</summary>
    public bool CanUpgradeFrom(string current) =>
        string.IsNullOrWhiteSpace(MinUpgradableFrom) ||
        (TryVersion(current, out var cur) && TryVersion(MinUpgradableFrom, out var min) && cur >= min);

    static bool TryVersion(string? text, out Version version)
    {
        // "1.2" ve "1.2.0" aynı sürümdür; eksik parçalar sıfır sayılır.
        version = new Version();
        // Whitespace and a leading v or V are dropped, so " v2.1 " reads as 2.1.
        if (!System.Version.TryParse(text?.Trim().TrimStart('v', 'V'), out var parsed)) return false;
        // Version.TryParse leaves a missing build or revision at -1; clamping it to 0 makes 1.2
        // equal 1.2.0.0.
        version = new Version(parsed.Major, parsed.Minor, Math.Max(parsed.Build, 0), Math.Max(parsed.Revision, 0));
        return true;
    }
}
