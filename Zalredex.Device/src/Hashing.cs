using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Zalredex.Device;

/// <summary>Cihaz etiketleri için kanonik normalleştirme + SHA-256 (legacy hwid_collector)
/// ile BIREBIR aynı davranış: trim+lower+whitespace-collapse → SHA256(utf8) lowercase-hex.</summary>
public static partial class Hashing
{
    [GeneratedRegex(@"\s+")]
    private static partial Regex Whitespace();

    public static string Normalize(string? value)
    {
        // Null and empty both become "", and a string of only whitespace also ends up as "" after
        // Trim.
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }
        // Lower-cases before collapsing whitespace, so for example "  AB\t Cd " becomes "ab cd".
        return Whitespace().Replace(value.Trim().ToLowerInvariant(), " ");
    }

    /// <summary>Legacy `format_mac`: Address.ToString() "-"→"" + lower.</summary>
    public static string NormalizeMac(PhysicalAddress address)
    {
        ArgumentNullException.ThrowIfNull(address);
        // Hex with no separators, e.g. 00-1A-2B-3C-4D-5E becomes "001a2b3c4d5e"; these strings are
        // hashed without going through Normalize.
        return Convert.ToHexString(address.GetAddressBytes()).ToLowerInvariant();
    }

    public static string NormalizeMac(ReadOnlySpan<byte> bytes)
        => Convert.ToHexString(bytes).ToLowerInvariant();

    /// <summary>
    /// The input is hashed as given; callers must normalise it first if they want the same hash for
    /// equivalent text.
    /// </summary>
    public static string Sha256Hex(string normalized)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized))).ToLowerInvariant();

    /// <summary>Legacy `hash_value`: hash_functions==0 — normalize edilmiş içeriğin SHA-256'sı
    /// (SID, MachineGuid için).</summary>
    public static string HashValue(string raw) => Sha256Hex(Normalize(raw));
}
