/*
 * JSON records for pairing: a start response with identifiers and a lifetime, a link result with
 * an optional username, and a claim carrying status, tokens, expiry times and user.
 */
using System;
using System.Text.Json.Serialization;

namespace Zalredex.Core.Models
{
    public sealed record PairingStart
    {
        [JsonPropertyName("pairId")]
        public string PairId { get; init; } = "";

        [JsonPropertyName("claimSecret")]
        public string ClaimSecret { get; init; } = "";

        [JsonPropertyName("userCode")]
        public string UserCode { get; init; } = "";

        [JsonPropertyName("expiresIn")]
        public int ExpiresInSeconds { get; init; }
    }

    public sealed record PairingLinkResult
    {
        [JsonPropertyName("username")]
        public string? Username { get; init; }
    }

    public sealed record PairingClaim
    {
        /// <summary>
        /// When status is absent from the payload it reads pending, and absent tokens read as empty
        /// strings.
        /// </summary>
        [JsonPropertyName("status")]
        public string Status { get; init; } = "pending";

        [JsonPropertyName("message")]
        public string? Message { get; init; }

        [JsonPropertyName("accessToken")]
        public string AccessToken { get; init; } = "";

        [JsonPropertyName("refreshToken")]
        public string RefreshToken { get; init; } = "";

        /// <summary>
        /// Absent expiry times come out as default(DateTimeOffset), not null.
        /// </summary>
        [JsonPropertyName("accessExpiresAt")]
        public DateTimeOffset AccessExpiresAt { get; init; }

        [JsonPropertyName("refreshExpiresAt")]
        public DateTimeOffset RefreshExpiresAt { get; init; }

        /// <summary>
        /// User stays null when absent.
        /// </summary>
        [JsonPropertyName("user")]
        public UserSummary? User { get; init; }
    }
}
