/*
 * Gathers hardware identifiers from WMI, the registry, network adapters and an ARP lookup, and
 * normalizes and SHA-256 hashes each one. It returns them in a DeviceSnapshot together with
 * per-kind counts, a hashed user SID and virtual-machine and sandbox flags. Each source runs
 * inside Try, so a source that throws a tolerated exception is skipped and collection moves on to
 * the next one. Summarize turns a snapshot into "kind=count" text that contains no hash values.
 */
using System.Runtime.InteropServices;
using System.Net;
using System.Net.NetworkInformation;
using System.Globalization;
using System.Management;
using Microsoft.Win32;
using Zalredex.Core.Models;
using System.Security.Principal;
using System.Security.Cryptography;

namespace Zalredex.Device;

/// <summary>Donanımdan üretilen hash'li <see cref="DeviceComponent"/> kümesi (legacy `get_system_components`).</summary>
public static partial class DeviceCollector
{
    /// <summary>
    /// Asks Windows to resolve an IPv4 address to a MAC address. It returns 0 on success, and
    /// length goes in as the buffer size and comes back as the number of bytes written.
    /// </summary>
    [LibraryImport("iphlpapi.dll")]
    private static partial int SendARP(
        uint destIp,
        uint srcIp,
        [Out] byte[] mac,
        ref uint length);

    /// <summary>
    /// Entries must stay lowercase, because they are matched ordinally as substrings against a
    /// lowercased manufacturer and model string.
    /// </summary>
    private static readonly string[] VmKeywords =
    [
        "virtual", "vmware", "virtualbox", "qemu", "kvm", "hyper-v", "xen", "parallels", "bochs", "innotek",
    ];
    
    
    /// <summary>
    /// IsSandbox compares this name after trimming and ignores case.
    /// </summary>
    internal const string SandboxUserName = "WDAGUtilityAccount";
  

    /// <summary>
    /// Windows Sandbox / Windows 365 Cloud PC misafir hesabı tanımlaması (yalnız raporlama;
    /// bu sinyalle engelleme/geçersiz sayma YOK). Büyük/küçük harf duyarsız karşılaştırır.
    /// </summary>
    public static bool IsSandbox(string? userName)
        => string.Equals(userName?.Trim(), SandboxUserName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Add, and the NIC and gateway steps, all write into the shared components list and counts
    /// map. Counts are taken before duplicates are removed, so two monitors reporting the same
    /// serial give monitor_serial=2 but only one component.
    /// </summary>
    public static DeviceSnapshot Collect()
    {
        var components = new List<DeviceComponent>();
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        var sandbox = IsSandbox(Environment.UserName);
        // A sandbox account sets the VM flag from the start, so the keyword check below can only
        // turn it on, never off.
        var virtualMachine = sandbox;

        // Values that normalize to nothing, such as null or whitespace only, are dropped and not
        // counted. For example, "  ABC   Def " is hashed as "abc def".
        void Add(string kind, string? raw)
        {
            var normalized = Hashing.Normalize(raw);
            if (normalized.Length == 0)
            {
                return;
            }
            components.Add(new DeviceComponent(kind, Hashing.Sha256Hex(normalized)));
            counts[kind] = counts.GetValueOrDefault(kind) + 1;
        }

        Try(() =>
        {
            foreach (var (manufacturer, model) in Wmi(
                         "SELECT Manufacturer, Model FROM Win32_ComputerSystem",
                         "Manufacturer", "Model"))
            {
                // A null manufacturer or model joins as an empty string, so the concatenation
                // cannot throw here.
                var combined = (manufacturer + " " + model).ToLowerInvariant();
                if (VmKeywords.Any(k => combined.Contains(k, StringComparison.Ordinal)))
                {
                    virtualMachine = true;
                }
            }
        });
        Try(() =>
        {
            foreach (var (uuid, _) in Wmi("SELECT UUID FROM Win32_ComputerSystemProduct", "UUID", null))
            {
                Add("smbios_uuid", uuid);
            }
        });
        Try(() =>
        {
            foreach (var (serial, _) in Wmi("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber", null))
            {
                Add("board_serial", serial);
            }
        });
        // SystemDiskSerial returns null when nothing is found, and Add then drops the value.
        Try(() => Add("disk_serial", SystemDiskSerial()));
        Try(() =>
        {
            // Opening the 64-bit registry view reads the same key whether the process runs as
            // 32-bit or 64-bit.
            using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                                       .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            Add("machine_guid", key?.GetValue("MachineGuid") as string);
        });
        Try(() =>
        {
            foreach (var serial in MonitorSerials())
            {
                Add("monitor_serial", serial);
            }
        });
        // This step bypasses Add, so there is no empty-value check: every non-virtual adapter adds
        // one component and one count.
        Try(() =>
        {
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (VirtualAdapters.IsVirtual(nic))
                {
                    continue;
                }
                var mac = Hashing.NormalizeMac(nic.GetPhysicalAddress());
                components.Add(new DeviceComponent("nic_mac", Hashing.Sha256Hex(mac)));
                counts["nic_mac"] = counts.GetValueOrDefault("nic_mac") + 1;
            }
        });
        Try(() =>
        {
            var gw = GatewayMac();
            if (gw is not null)
            {
                components.Add(new DeviceComponent("gateway_mac", Hashing.Sha256Hex(gw)));
                // GatewayMac yields at most one address, so the count is set to 1 rather than
                // incremented.
                counts["gateway_mac"] = 1;
            }
        });

        // Stays null when the SID is missing or the lookup throws a tolerated exception, and
        // Summarize then reports "sid yok".
        string? sidHash = null;
        Try(() =>
        {
            using var identity = WindowsIdentity.GetCurrent();
            var sid = identity.User?.Value;
            if (!string.IsNullOrEmpty(sid))
            {
                sidHash = Hashing.HashValue(sid);
            }
        });

        // Removes duplicates by kind and hash and keeps the first entry; an equal hash under two
        // different kinds is kept twice.
        var distinct = components
            .GroupBy(c => c.Kind + ":" + c.Hash, StringComparer.Ordinal)
            .Select(g => g.First())
            .ToList();

        return new DeviceSnapshot(distinct, sidHash, virtualMachine, counts, sandbox);
    }

    /// <summary>
    /// Exceptions not listed in IsTolerated are not caught here and propagate out of Collect.
    /// </summary>
    private static void Try(Action action)
    {
        try { action(); } catch (Exception ex) when (IsTolerated(ex)) { }
    }

    private static bool IsTolerated(Exception ex) =>
        ex is ManagementException or COMException or UnauthorizedAccessException
           or InvalidOperationException or System.Net.NetworkInformation.NetworkInformationException
           or PlatformNotSupportedException or System.Security.SecurityException
           or System.IO.IOException or TypeInitializationException;

    /// <summary>
    /// This is a lazy iterator, so the query runs when the caller enumerates it inside Try, and
    /// errors raised during enumeration are caught there. The second value is null when fieldB is
    /// null, and the first can still be null, which Add handles.
    /// </summary>
    private static IEnumerable<(string, string?)> Wmi(string query, string fieldA, string? fieldB,
        string scope = @"root\cimv2")
    {
        using var searcher = new ManagementObjectSearcher(scope, query);
        using var results = searcher.Get();
        foreach (ManagementBaseObject row in results)
        {
            using (row)
            {
                var first = row[fieldA]?.ToString();
                var second = fieldB is null ? null : row[fieldB]?.ToString();
                yield return (first!, second);
            }
        }
    }

    /// <summary>
    /// Takes the root of the system directory, for example "C:\" becoming "C:". It walks from the
    /// logical disk to its partitions and then to the physical drives, and returns the first serial
    /// that is not blank.
    /// </summary>
    private static string? SystemDiskSerial()
    {
        var root = Path.GetPathRoot(Environment.SystemDirectory);
        if (string.IsNullOrEmpty(root))
        {
            return null;
        }
        var driveId = root.TrimEnd('\\');
        using var logical = new ManagementObjectSearcher(
            @"ASSOCIATORS OF {Win32_LogicalDisk.DeviceID='" + driveId +
            @"'} WHERE AssocClass=Win32_LogicalDiskToPartition");
        using var parts = logical.Get();
        foreach (ManagementBaseObject part in parts)
        {
            using (part)
            {
                var partitionId = part["DeviceID"]?.ToString();
                if (string.IsNullOrEmpty(partitionId))
                {
                    continue;
                }
                using var physical = new ManagementObjectSearcher(
                    @"ASSOCIATORS OF {Win32_DiskPartition.DeviceID='" + partitionId +
                    @"'} WHERE AssocClass=Win32_DiskDriveToDiskPartition");
                using var drives = physical.Get();
                foreach (ManagementBaseObject drive in drives)
                {
                    using (drive)
                    {
                        var serial = drive["SerialNumber"]?.ToString();
                        if (!string.IsNullOrWhiteSpace(serial))
                        {
                            return serial;
                        }
                    }
                }
            }
        }
        return null;
    }

    /// <summary>
    /// SerialNumberID arrives as a zero-padded ushort array, and reading stops at the first zero.
    /// For example, [0x41, 0x42, 0, 0] becomes "AB".
    /// </summary>
    private static List<string> MonitorSerials()
    {
        var serials = new List<string>();
        using var searcher = new ManagementObjectSearcher(@"root\wmi", "SELECT SerialNumberID FROM WmiMonitorID");
        using var results = searcher.Get();
        foreach (ManagementBaseObject monitor in results)
        {
            using (monitor)
            {
                if (monitor["SerialNumberID"] is ushort[] chars)
                {
                    var serial = new string(chars.TakeWhile(static c => c != 0).Select(static c => (char)c).ToArray());
                    if (!string.IsNullOrWhiteSpace(serial))
                    {
                        serials.Add(serial);
                    }
                }
            }
        }
        return serials;
    }

    /// <summary>
    /// Varsayılan ağ yolunun (gateway) MAC'i — "üç kez reboot" sinyalleri için legacy davranış.
    /// Up + gateway olan ilk adaptörden ARP ile çözümlenir (eski: routing-table + ARP; aynı sinyal).
    /// </summary>
    private static string? GatewayMac()
    {
        foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up ||
                nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
            {
                continue;
            }
            foreach (GatewayIPAddressInformation gw in nic.GetIPProperties().GatewayAddresses)
            {
                var address = gw.Address;
                if (address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork ||
                    IPAddress.Any.Equals(address))
                {
                    continue;
                }
                var mac = new byte[6];
                uint length = (uint)mac.Length;
                // GetAddressBytes gives network byte order, and on a little-endian machine
                // ToUInt32 keeps that same memory layout in the uint passed to SendARP.
                var rc = SendARP(BitConverter.ToUInt32(address.GetAddressBytes(), 0), 0, mac, ref length);
                // An all-zero reply is rejected even when the call reports success.
                if (rc == 0 && length == 6 && mac.Any(static b => b != 0))
                {
                    return Hashing.NormalizeMac(mac);
                }
            }
        }
        return null;
    }

    // ---- legacy davranışı aynen geri getiren yardımcılar (landing raporları için) ----

    /// <summary>
    /// Bileşenlerin kamuya açık (HWSM public_info_str) görünümü: "kind=count, ..." — NIC/disk
    /// seri detayı sızdırılmaz, yalnız kategori + sayı (hash değerleri ASLA gönderilmez).</summary>
    public static string Summarize(DeviceSnapshot snapshot)
    {
        // Entries are sorted by ordinal key. For example, counts {nic_mac:2, board_serial:1} with
        // the VM flag set and no SID give "board_serial=1, nic_mac=2, vm, sid yok". When counts
        // are empty, TrimStart removes the leading ", ", so a sandbox with a SID gives "vm,
        // sandbox".
        ArgumentNullException.ThrowIfNull(snapshot);
        var parts = snapshot.Counts
            .OrderBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => string.Create(CultureInfo.InvariantCulture, $"{kv.Key}={kv.Value}"));
        return (string.Join(", ", parts)
               + (snapshot.VirtualMachine ? ", vm" : string.Empty)
               + (snapshot.Sandbox ? ", sandbox" : string.Empty)
               + (snapshot.WinSidHash is null ? ", sid yok" : string.Empty)).TrimStart(',', ' ');
    }
}
