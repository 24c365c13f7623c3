using Zalredex.Core.Models;

namespace Zalredex.Device;

/// <summary>Output of a full device collection.</summary>
/// <param name="Sandbox">True when the collection ran inside a sandbox.</param>
public sealed record DeviceSnapshot(
    IReadOnlyList<DeviceComponent> Components,
    string? WinSidHash,
    bool VirtualMachine,
    IReadOnlyDictionary<string, int> Counts,
    bool Sandbox = false);
