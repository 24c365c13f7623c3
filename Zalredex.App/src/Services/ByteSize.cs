using System.Globalization;

namespace Zalredex.App.Services;

public static class ByteSize
{
    private static readonly string[] Units = ["KB", "MB", "GB", "TB"];

    /// <summary>Binary units, Turkish decimal comma: "512 B", "1,5 KB", "12,4 MB".</summary>
    public static string Format(long bytes)
    {
        // Values under 1024 are shown as whole bytes, with no decimal part.
        if (bytes < 1024) return bytes.ToString(CultureInfo.InvariantCulture) + " B";
        double value = bytes;
        var unit = -1;
        // The loop stops at TB, so 1536 gives "1,5 KB" and anything of 1024 TB or more stays in
        // TB.
        do { value /= 1024; unit++; } while (value >= 1024 && unit < Units.Length - 1);
        return value.ToString("0.0", CultureInfo.GetCultureInfo("tr-TR")) + " " + Units[unit];
    }
}
