using System.Runtime.InteropServices;
using Zalredex.App.Services;
using Zalredex.Install;

namespace Zalredex.Steam;

/// <summary>Otomatik güncellemenin şu an yapılıp yapılamayacağı; yapılamıyorsa nedeni.</summary>
public sealed record PlaySessionStatus(bool IsAvailable, string? Reason);

/// <summary>
/// Decides whether a background install may run now: no game runs from the given folders (when
/// the UpdateOnlyWhenGamesClosed setting is on) and, when asked, the user has been idle long enough.
/// </summary>
public sealed class PlaySessionMonitor
{
    private readonly AppSettings _settings;

    public PlaySessionMonitor(AppSettings settings)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
    }

    public PlaySessionStatus Evaluate(IReadOnlyList<string> gameFolders, bool updateWhenIdle, TimeSpan idleThreshold)
    {
        if (_settings.Get(AppSettings.Keys.UpdateOnlyWhenGamesClosed) && FindRunningGame(gameFolders) is { } game)
            return new PlaySessionStatus(false, $"{game} çalışıyor");

        if (updateWhenIdle && IdleTime() is { } idle && idle < idleThreshold)
            return new PlaySessionStatus(false, "bilgisayar kullanılıyor");

        return new PlaySessionStatus(true, null);
    }

    /// <summary>The file name of a process whose program lies in one of the folders, or null.</summary>
    private static string? FindRunningGame(IReadOnlyList<string> gameFolders)
        => gameFolders.Select(Preflight.FindRunningProcess).FirstOrDefault(name => name is not null);

    /// <summary>Time since the user's last keyboard or mouse input; null where Windows cannot tell.</summary>
    private static TimeSpan? IdleTime()
    {
        var info = new LastInputInfo { Size = (uint)Marshal.SizeOf<LastInputInfo>() };
        if (!GetLastInputInfo(ref info)) return null;
        // Both are tick counts in milliseconds; the unsigned difference survives the 49-day wrap.
        return TimeSpan.FromMilliseconds(unchecked((uint)Environment.TickCount - info.Time));
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct LastInputInfo
    {
        public uint Size;
        public uint Time;
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetLastInputInfo(ref LastInputInfo info);
}
