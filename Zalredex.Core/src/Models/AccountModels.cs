/*
 * Records for account JSON: a profile, a wrapper holding one under "account", and an avatar upload
 * reply. Keys come from the JsonPropertyName attributes, and the initializers give empty strings
 * or a new profile when a key is missing.
 */
using System.Text.Json.Serialization;

namespace Zalredex.Core.Models;

public sealed record AccountInfo
{
    [JsonPropertyName("username")] public string Username { get; init; } = "";
    [JsonPropertyName("email")] public string? Email { get; init; }
    [JsonPropertyName("bio")] public string? Bio { get; init; }

    [JsonPropertyName("avatarUrl")] public string? AvatarUrl { get; init; }

    [JsonPropertyName("steamId")] public string? SteamId { get; init; }
    [JsonPropertyName("createdAt")] public DateTimeOffset? CreatedAt { get; init; }
    [JsonPropertyName("isProvisional")] public bool IsProvisional { get; init; }

    [JsonPropertyName("canChangeUsernameAt")] public DateTimeOffset? CanChangeUsernameAt { get; init; }
}

public sealed record AccountResponse
{
    /// <summary>
    /// Starts as an empty AccountInfo, so Account is not null when the reply has no "account" key.
    /// </summary>
    [JsonPropertyName("account")] public AccountInfo Account { get; init; } = new();
}

public sealed record AvatarUploadResponse
{
    [JsonPropertyName("avatarUrl")] public string AvatarUrl { get; init; } = "";
}
