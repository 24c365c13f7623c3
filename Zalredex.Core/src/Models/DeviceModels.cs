using System.Text.Json.Serialization;

namespace Zalredex.Core.Models;

// Device attestation wire contract. Every field is sent except PairId and
// ClaimSecret, which are skipped when null.

public sealed record DeviceAttestationPayload
{
    [JsonPropertyName("nonce")] public string Nonce { get; init; } = "";
    [JsonPropertyName("installId")] public string InstallId { get; init; } = "";
    [JsonPropertyName("consent")] public bool Consent { get; init; }
    [JsonPropertyName("trigger")] public string Trigger { get; init; } = "login";

    /// <summary>
    /// Defaults to an empty list, so "components" is written as [] rather than null.
    /// </summary>
    [JsonPropertyName("components")] public IReadOnlyList<DeviceComponent> Components { get; init; } = [];

    /// <summary>Local Windows SID.</summary>
    [JsonPropertyName("winSid")] public string? WinSid { get; init; }

    /// <summary>
    /// Starts with both flags false, so "hints" is written as an object by default.
    /// </summary>
    [JsonPropertyName("hints")] public DeviceHints Hints { get; init; } = new(false, false);

    /// <summary>Optional; omitted from the payload when null.</summary>
    [JsonPropertyName("pairId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PairId { get; init; }

    /// <summary>Pairs with <see cref="PairId"/>; omitted from the payload when null.</summary>
    [JsonPropertyName("claimSecret")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ClaimSecret { get; init; }
}

public sealed record DeviceNonce
{
    [JsonPropertyName("nonce")] public string Nonce { get; init; } = "";
    [JsonPropertyName("expiresIn")] public int ExpiresInSeconds { get; init; }
}

public sealed record DeviceAttestResult
{
    /// <summary>
    /// Stays "normal" when the reply has no "status" key.
    /// </summary>
    [JsonPropertyName("status")] public string Status { get; init; } = "normal";

    /// <summary>
    /// Nullable, so a missing or null "consent" stays distinct from an explicit false.
    /// </summary>
    [JsonPropertyName("consent")] public bool? Consent { get; init; }
}
