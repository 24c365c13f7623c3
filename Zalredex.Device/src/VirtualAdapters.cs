/*
 * Classifies a network adapter as virtual unless it passes three checks in turn: a wired or Wi-Fi
 * interface type, no keyword in its lowercased description and name, and a six-byte, non-zero MAC
 * address that is not locally administered.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;

namespace Zalredex.Device;

public static class VirtualAdapters
{
    /// <summary>
    /// Matched as substrings, so short entries such as "tun" also hit any longer word containing
    /// them.
    /// </summary>
    private static readonly string[] Keywords =
    [
        "virtual", "vmware", "virtualbox", "vbox", "hyper-v", "hyperv",
        "vethernet", "tap-", "tap ", "tun", "wintun", "wireguard", "openvpn",
        "nordlynx", "proton", "loopback", "bluetooth", "wan miniport", "npcap",
        "pseudo", "tunnel", "teredo", "isatap", "docker", "wsl", "vpn",
        "radmin", "hamachi", "zerotier", "tailscale",
        "microsoft kernel debug", "remote ndis", "usb tethering", "ras async",
    ];

    public static bool IsVirtual(NetworkInterface nic)
    {
        ArgumentNullException.ThrowIfNull(nic);

        switch (nic.NetworkInterfaceType)
        {
            case NetworkInterfaceType.Ethernet:
            case NetworkInterfaceType.FastEthernetT:
            case NetworkInterfaceType.FastEthernetFx:
            case NetworkInterfaceType.Wireless80211:
            case NetworkInterfaceType.GigabitEthernet:
                break;
            default:
                return true;
        }

        var label = (nic.Description + " " + nic.Name).ToLowerInvariant();
        foreach (var kw in Keywords)
        {
            if (label.Contains(kw, StringComparison.Ordinal)) return true;
        }

        byte[] mac = nic.GetPhysicalAddress().GetAddressBytes();
        // An empty address, or one of any length other than six bytes, counts as virtual.
        if (mac.Length != 6) return true;
        if (mac.All(b => b == 0)) return true;
        // Bit 0x02 of the first byte marks a locally administered address: a first byte of 0x02 or
        // 0x0A sets it, while 0x00 does not.
        return (mac[0] & 0x02) != 0;
    }
}
