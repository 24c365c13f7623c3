/*
 * Records that System.Text.Json maps to and from the JSON keys named in their attributes, for
 * changelog entries, contributors and the favorite toggle's reply.
 */
using System.Text.Json.Serialization;

namespace Zalredex.Core.Models;

/// <summary>A changelog entry.</summary>
public sealed record ChangelogEntry
{
    [JsonPropertyName("version")] public string? Version { get; init; }
    /// <summary>
    /// Defaults to an empty array, so a reply without a notes key leaves this empty rather than
    /// null.
    /// </summary>
    [JsonPropertyName("notes")] public string[] Notes { get; init; } = [];
    [JsonPropertyName("releasedAt")] public DateTimeOffset? ReleasedAt { get; init; }
}

/// <summary>A changelog contributor.</summary>
public sealed record Contributor
{
    [JsonPropertyName("username")] public string Username { get; init; } = "";
    [JsonPropertyName("avatarUrl")] public string? AvatarUrl { get; init; }
    [JsonPropertyName("level")] public int Level { get; init; }

    [JsonPropertyName("role")] public string? Role { get; init; }

    /// <summary>
    /// The comparison is ordinal and case-sensitive: "Admin" or a null Role gives false.
    /// </summary>
    public bool IsAdmin => string.Equals(Role, "admin", StringComparison.Ordinal);
}

/// <summary>Response of the favorite toggle.</summary>
public sealed record FavoriteResult
{
    [JsonPropertyName("isFavorite")] public bool IsFavorite { get; init; }
}
