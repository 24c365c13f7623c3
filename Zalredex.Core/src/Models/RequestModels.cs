using System.Text.Json.Serialization;

namespace Zalredex.Core.Models;

/// <summary>A translation request row. A record, so the view can replace a row with <c>with</c>.</summary>
public sealed record RequestItem
{
    [JsonPropertyName("id")] public int Id { get; init; }
    [JsonPropertyName("gameName")] public string GameName { get; init; } = "";
    [JsonPropertyName("description")] public string? Description { get; init; }
    [JsonPropertyName("requesterUsername")] public string? RequesterUsername { get; init; }
    [JsonPropertyName("voteCount")] public int VoteCount { get; init; }
    [JsonPropertyName("isVoted")] public bool IsVoted { get; init; }
}

/// <summary>One page of requests, and whether this user may see and open requests.</summary>
public sealed record RequestsResponse
{
    [JsonPropertyName("requests")] public RequestItem[] Requests { get; init; } = [];
    [JsonPropertyName("pages")] public int Pages { get; init; }
    [JsonPropertyName("locked")] public bool Locked { get; init; }
    [JsonPropertyName("canCreate")] public bool CanCreate { get; init; }
    /// <summary>Null when the user may open a request.</summary>
    [JsonPropertyName("createBlockReason")] public string? CreateBlockReason { get; init; }
    [JsonPropertyName("requirements")] public string[] Requirements { get; init; } = [];
}

public sealed record RequestVoteResult
{
    [JsonPropertyName("voteCount")] public int VoteCount { get; init; }
    [JsonPropertyName("isVoted")] public bool IsVoted { get; init; }
}

public sealed record CreateRequestResult
{
    /// <summary>Null when the server sends no message; the view then shows its own text.</summary>
    [JsonPropertyName("message")] public string? Message { get; init; }
}
