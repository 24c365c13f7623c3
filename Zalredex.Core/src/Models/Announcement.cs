using System.Text.Json.Serialization;

namespace Zalredex.Core.Models;

/// <summary>A site announcement. A record, so a quiet refresh can compare lists by value.</summary>
public sealed record Announcement
{
    [JsonPropertyName("id")] public int Id { get; init; }
    [JsonPropertyName("title")] public string? Title { get; init; }
    [JsonPropertyName("content")] public string? Content { get; init; }
    [JsonPropertyName("createdAt")] public DateTimeOffset? CreatedAt { get; init; }
    [JsonPropertyName("link")] public string? Link { get; init; }
}

public sealed record AnnouncementsResponse
{
    [JsonPropertyName("announcements")] public Announcement[] Announcements { get; init; } = [];
}
