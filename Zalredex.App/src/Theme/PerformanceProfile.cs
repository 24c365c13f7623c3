using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace Zalredex.App.Theme;

/// <summary>
/// Çalışan makinenin donanımına göre belirlenen performans profili.
/// Ayarlarda kaydedilmiş seçim varsa ona uyulur.
///
/// Profil, ölçülebilen üç girdiden — GPU katmanı, bellek, çekirdek — türetilir.
/// </summary>
public static class PerformanceProfile
{
    public const string Auto = "auto";
    public const string On = "on";
    public const string Off = "off";

    /// <summary>Bu değerin altındaki bellek "zayıf makine" sayılır.</summary>
    public const double LowMemoryGb = 4;

    /// <summary>Bu sayı ve altındaki çekirdek "zayıf makine" sayılır.</summary>
    public const int LowCores = 2;

    /// <summary>
    /// Starts as auto, so hardware decides until settings assign a value.
    /// </summary>
    private static string _mode = Auto;

    /// <summary>Ayarlardaki kullanıcı seçimi: <see cref="Auto"/>/<see cref="On"/>/<see cref="Off"/>.</summary>
    public static string Mode
    {
        get => _mode;
        set
        {
            // Stored only in normalized form, so " ON " and "on" are the same mode and raise
            // Changed once.
            var normalized = Normalize(value);
            // Setting the same mode again does nothing and raises no event.
            if (string.Equals(_mode, normalized, StringComparison.Ordinal)) return;
            _mode = normalized;
            // Static event with a null sender; subscribers must unsubscribe themselves or they
            // stay reachable for the process lifetime.
            Changed?.Invoke(null, EventArgs.Empty);
        }
    }

    /// <summary>Kip fiilen değiştiğinde yükseltilir; canlı bileşenler buna abone olur.</summary>
    public static event EventHandler? Changed;

    /// <summary>
    /// Test ve destek içindir. Profili kesin olarak zayıf sayar ve donanım ölçmeyi atlar.
    /// </summary>
    public static bool ForcedLowEnd { get; } =
        string.Equals(Environment.GetEnvironmentVariable("ZALREDEX_FORCE_LOWEND"), "1", StringComparison.Ordinal);

    /// <summary>WPF çizim katmanı (0 = yazılım, 1 = kısmi, 2 = tam donanım).</summary>
    public static int RenderTier => RenderCapability.Tier >> 16;

    /// <summary>Mantıksal çekirdek sayısı.</summary>
    public static int Cores => Environment.ProcessorCount;

    /// <summary>
    /// Fiziksel bellek. Değer alınamazsa 0 döner ve bellek sınaması atlanır.
    /// </summary>
    public static double TotalMemoryGb
    {
        get
        {
            // This is the memory the GC sees as available, which a container or job limit can set
            // below physical memory.
            var total = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
            // Bytes to gigabytes in binary units: 8589934592 bytes gives 8.0; zero or less reports
            // 0 so the memory test is skipped.
            return total > 0 ? total / (1024.0 * 1024.0 * 1024.0) : 0;
        }
    }

    /// <summary>Donanım bu profilin hedefi mi?</summary>
    public static bool IsLowEnd => ForcedLowEnd || IsLowEndFor(RenderTier, TotalMemoryGb, Cores);

    /// <summary>Hafif mod fiilen uygulanıyor mu? Bileşenler <b>yalnızca</b> buna bakar.</summary>
    public static bool LightModeActive => Resolve(Mode, IsLowEnd);

    /// <summary>
    /// Zayıf makine ölçütü: yazılım çizimi, <see cref="LowMemoryGb"/> altı bellek ya da
    /// en çok <see cref="LowCores"/> çekirdek.
    /// </summary>
    public static bool IsLowEndFor(int renderTier, double totalMemoryGb, int cores)
    {
        // Bellek ölçülemediyse (0) bellek sınaması atlanır.
        var memoryLow = totalMemoryGb > 0 && totalMemoryGb < LowMemoryGb;
        // Any single condition is enough: tier 2 with 16 GB but 2 cores still counts as low end.
        return renderTier <= 0 || memoryLow || cores <= LowCores;
    }

    /// <summary>Kip ve donanım ölçütünü somut bayrağa indirir. Saf işlev.</summary>
    public static bool Resolve(string mode, bool lowEnd) => Normalize(mode) switch
    {
        On => true,
        Off => false,
        _ => lowEnd,
    };

    /// <summary>Bilinmeyen değer otomatik sayılır — eski sürümden kalan ayar dosyası güvenle okunur.</summary>
    public static string Normalize(string? mode) => mode?.Trim().ToLowerInvariant() switch
    {
        On => On,
        Off => Off,
        _ => Auto,
    };

    /// <summary>Destek ve sürüm notu içindir; kullanıcıya dönük değildir.</summary>
    public static string Describe()
    {
        // Power state is reported only for the description and does not influence the profile.
        var power = SystemParameters.PowerLineStatus switch
        {
            PowerLineStatus.Online => "prizde",
            PowerLineStatus.Offline => "pilde",
            _ => "bilinmiyor",
        };
        // Invariant culture keeps the memory figure with a dot decimal separator regardless of the
        // user's locale.
        return string.Create(CultureInfo.InvariantCulture,
               $"PROFİL çizim katmanı {RenderTier} · {Cores} çekirdek · {TotalMemoryGb:F1} GB bellek · " +
               $"ekran {SystemParameters.PrimaryScreenWidth:F0}x{SystemParameters.PrimaryScreenHeight:F0} · " +
               $"güç {power} · zayıf makine {(IsLowEnd ? "evet" : "hayır")}{(ForcedLowEnd ? " (zorlandı)" : "")} · " +
               $"hafif mod {Mode} → {(LightModeActive ? "açık" : "kapalı")}");
    }
}
