/*
 * Checks three device helpers against fixed inputs: the one-line snapshot summary, text and MAC
 * normalising before hashing, and the virtual network adapter test. The adapter test runs on a
 * small NetworkInterface subclass, so no real adapter is read.
 */
using System.Net.NetworkInformation;
using Zalredex.Core.Models;
using Zalredex.Device;

namespace Zalredex.Tests.Device;

public class DeviceTests
{
    [Fact]
    public void SummarizeCountsWithoutHashes()
    {
        var snapshot = new DeviceSnapshot([], null, true,
            new Dictionary<string, int> { ["nic_mac"] = 2, ["board_serial"] = 1 }, Sandbox: true);
        // Counts come out sorted by key, so board_serial comes before nic_mac, followed by flags
        // for the true VM and sandbox values. The null second argument adds the trailing marker,
        // which the second case, with "h" in that place, does not get.
        Assert.Equal("board_serial=1, nic_mac=2, vm, sandbox, sid yok", DeviceCollector.Summarize(snapshot));
        Assert.Equal("vm", DeviceCollector.Summarize(new DeviceSnapshot([], "h", true, new Dictionary<string, int>())));
    }

    [Fact]
    public void HashingNormalizesBeforeHashing()
    {
        // Outer whitespace is dropped, inner runs of spaces and tabs collapse to one space, and
        // letters are lowercased, so differently spaced or cased text hashes alike.
        Assert.Equal("ab cd", Hashing.Normalize("  AB\t Cd "));
        Assert.Equal(Hashing.HashValue("X Y"), Hashing.HashValue(" x   y "));
        Assert.Equal("001a2b3c4d5e", Hashing.NormalizeMac(PhysicalAddress.Parse("00-1A-2B-3C-4D-5E")));
    }

    /// <summary>
    /// Each virtual row trips one rule: a tunnel type, a virtual-host description, a MAC with the
    /// locally administered bit set (first byte 02), or an all-zero MAC. Only the plain Ethernet
    /// row with a real MAC counts as physical.
    /// </summary>
    [Theory]
    [InlineData(NetworkInterfaceType.Ethernet, "Intel Ethernet", "00-1A-2B-3C-4D-5E", false)]
    [InlineData(NetworkInterfaceType.Tunnel, "Intel Ethernet", "00-1A-2B-3C-4D-5E", true)]
    [InlineData(NetworkInterfaceType.Ethernet, "VirtualBox Host-Only", "00-1A-2B-3C-4D-5E", true)]
    [InlineData(NetworkInterfaceType.Wireless80211, "Wi-Fi", "02-1A-2B-3C-4D-5E", true)]
    [InlineData(NetworkInterfaceType.Ethernet, "Realtek", "00-00-00-00-00-00", true)]
    public void VirtualAdaptersAreRecognised(NetworkInterfaceType type, string description, string mac, bool isVirtual) =>
        Assert.Equal(isVirtual, VirtualAdapters.IsVirtual(new FakeNic(type, description, PhysicalAddress.Parse(mac))));

    /// <summary>
    /// Overrides only the members the adapter check is expected to read; every other
    /// NetworkInterface member is left to the base class.
    /// </summary>
    sealed class FakeNic(NetworkInterfaceType type, string description, PhysicalAddress mac) : NetworkInterface
    {
        public override NetworkInterfaceType NetworkInterfaceType => type;
        public override string Description => description;
        public override string Name => "eth";
        public override PhysicalAddress GetPhysicalAddress() => mac;
    }
}
