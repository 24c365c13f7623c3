using System.Text.Json.Serialization;

namespace Zalredex.Core.Models;

/// <summary>The signed-in user as a pairing claim names them.</summary>
public sealed record UserSummary
{
    [JsonPropertyName("username")] public string Username { get; init; } = "";
}
