/*
 * Records mapped to JSON that pair a component's kind with a hash, plus device hints.
 */
using System.Text.Json.Serialization;

namespace Zalredex.Core.Models;

public sealed record DeviceComponent(
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("hash")] string Hash);

/// <summary>
/// Sandbox is false whenever a caller omits it.
/// </summary>
public sealed record DeviceHints(
    [property: JsonPropertyName("virtualMachine")] bool VirtualMachine,
    [property: JsonPropertyName("sandbox")] bool Sandbox = false);
