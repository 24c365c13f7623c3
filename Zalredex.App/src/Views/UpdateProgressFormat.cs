using System;
using System.Collections.Generic;
using System.Globalization;

namespace Zalredex.App.Views;

/// <summary>
/// İndirme ilerlemesinin gösterilebilir parçaları — saf, XAML/UI-thread bağımsız;
/// birim-test edilebilir biçim kuralları.
/// </summary>
internal static class UpdateProgressFormat
{
    /// <summary>"4,2 / 18,6 MB · 2,1 MB/sn · ~7 sn kaldı" veya toplam belirsizken "4,2 MB".</summary>
    public static string Detail(long received, long? total, double bytesPerSecond)
    {
        var turkish = CultureInfo.GetCultureInfo("tr-TR");
        var parts = new List<string>();

        // A null or zero total prints received bytes only, since no fraction can be shown.
        parts.Add(total is > 0
            ? $"{Mb(received).ToString("0.0", turkish)} / {Mb(total.Value).ToString("0.0", turkish)} MB"
            : $"{Mb(received).ToString("0.0", turkish)} MB");

        // Speeds of 1 B/s or less are left out, which also keeps the remaining-time division from
        // blowing up.
        if (bytesPerSecond > 1)
        {
            parts.Add($"{Mb((long)bytesPerSecond).ToString("0.0", turkish)} MB/sn");
            // Remaining time is omitted once received reaches total, where the estimate would be
            // zero or negative.
            if (total is > 0 && received < total.Value)
            {
                parts.Add($"~{Remaining((total.Value - received) / bytesPerSecond)} kaldı");
            }
        }

        return string.Join(" · ", parts);
    }

    /// <summary>Kalan süre: 60 sn altı saniye, 10 dakikanın altında dakika+saniye, üstü yalnızca dakika.</summary>
    public static string Remaining(double seconds)
    {
        // Rounded up and clamped at 0; below a minute at least "1 sn" is shown, so nothing reads
        // as "0 sn".
        var total = (int)Math.Ceiling(Math.Max(0, seconds));
        if (total < 60)
        {
            return $"{Math.Max(1, total)} sn";
        }

        var minutes = total / 60;
        var rest = total % 60;
        // Example: 125 s gives "2 dk 5 sn", 120 s gives "2 dk", 605 s gives "10 dk".
        return minutes < 10 && rest != 0 ? $"{minutes} dk {rest} sn" : $"{minutes} dk";
    }

    /// <summary>
    /// Binary megabytes: 1 MB here is 1,048,576 bytes.
    /// </summary>
    private static double Mb(long bytes) => bytes / 1024d / 1024d;
}
