using System.Text.Json.Serialization;

namespace Zalredex.Core.Models;

/// <summary>One place a translation can be installed into, as the detail page lists it.</summary>
public sealed record InstallTarget
{
    [JsonPropertyName("steamAppId")] public int? SteamAppId { get; init; }
    [JsonPropertyName("installStrategy")] public string? InstallStrategy { get; init; }
    [JsonPropertyName("installSubpath")] public string? InstallSubpath { get; init; }
}
