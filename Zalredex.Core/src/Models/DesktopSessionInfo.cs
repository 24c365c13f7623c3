using System.Text.Json.Serialization;

namespace Zalredex.Core.Models;

/// <summary>A signed-in desktop device, as the sessions list shows it.</summary>
public sealed record DesktopSessionInfo
{
    [JsonPropertyName("id")] public int Id { get; init; }
    [JsonPropertyName("title")] public string Title { get; init; } = "";
}
