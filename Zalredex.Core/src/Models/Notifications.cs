using System.Text.Json.Serialization;

namespace Zalredex.Core.Models;

/// <summary>An entry in the notification inbox.</summary>
public sealed record AppNotification
{
    [JsonPropertyName("id")] public int Id { get; init; }
    [JsonPropertyName("type")] public string Type { get; init; } = "";
    [JsonPropertyName("title")] public string Title { get; init; } = "";
    [JsonPropertyName("message")] public string Message { get; init; } = "";
    [JsonPropertyName("link")] public string? Link { get; init; }
    [JsonPropertyName("isRead")] public bool IsRead { get; init; }
    /// <summary>
    /// Not nullable, so a missing createdAt becomes the default DateTimeOffset, and TimeAgo is then
    /// formatted from that value.
    /// </summary>
    [JsonPropertyName("createdAt")] public DateTimeOffset CreatedAt { get; init; }
    [JsonPropertyName("relatedUsername")] public string? RelatedUsername { get; init; }

    /// <summary>Relative time stamp, computed on demand.</summary>
    public string TimeAgo => Models.TimeAgo.Format(CreatedAt);
}

/// <summary>Response of the notification list.</summary>
public sealed record NotificationsResponse
{
    [JsonPropertyName("unreadCount")] public int UnreadCount { get; init; }
    /// <summary>
    /// Stays an empty array when the field is absent.
    /// </summary>
    [JsonPropertyName("notifications")] public AppNotification[] Notifications { get; init; } = [];
    [JsonPropertyName("hasMore")] public bool HasMore { get; init; }
    [JsonPropertyName("nextCursor")] public string? NextCursor { get; init; }
}

/// <summary>Response of the live poll. PollSeconds is the server's suggested
/// cadence; Stamps are the "what changed" clocks; LatestUnread is null when
/// none is unread.</summary>
public sealed record LiveChanges
{
    /// <summary>
    /// An absent field leaves this at 0.
    /// </summary>
    [JsonPropertyName("pollSeconds")] public int PollSeconds { get; init; }
    /// <summary>
    /// Defaults to an empty instance, so a payload without stamps still leaves Stamps non-null,
    /// with all three clocks null.
    /// </summary>
    [JsonPropertyName("stamps")] public LiveStamps Stamps { get; init; } = new();
    [JsonPropertyName("unreadCount")] public int UnreadCount { get; init; }
    [JsonPropertyName("latestUnread")] public AppNotification? LatestUnread { get; init; }
}

/// <summary>The catalog/news/requests "last changed at" stamps, kept as strings.</summary>
public sealed record LiveStamps
{
    [JsonPropertyName("catalog")] public string? Catalog { get; init; }
    [JsonPropertyName("news")] public string? News { get; init; }
    [JsonPropertyName("requests")] public string? Requests { get; init; }
}

/// <summary>Response of a read/delete mutation: the fresh unread count.</summary>
public sealed record NotificationReadResult
{
    [JsonPropertyName("unreadCount")] public int UnreadCount { get; init; }
}
