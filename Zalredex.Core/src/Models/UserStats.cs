using System.Text.Json.Serialization;

namespace Zalredex.Core.Models;

/// <summary>The user's daily download quota.</summary>
public sealed record UserStats
{
    /// <summary>
    /// The JsonPropertyName values fix the wire names, so renaming a property leaves the JSON
    /// unchanged.
    /// </summary>
    [JsonPropertyName("isQuotaExempt")] public bool IsQuotaExempt { get; init; }
    [JsonPropertyName("downloadQuota")] public int DownloadQuota { get; init; }
    [JsonPropertyName("maxQuota")] public int MaxQuota { get; init; }
}
