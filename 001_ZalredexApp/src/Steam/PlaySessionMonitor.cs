using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Zalredex.App.Services;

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

    /// <summary>The name of a process of this session whose program lies in one of the folders, or null.</summary>
    private static string? FindRunningGame(IReadOnlyList<string> gameFolders)
    {
        // The trailing separator keeps D:\Games\X from matching a program in D:\Games\X2.
        var prefixes = gameFolders
            .Where(f => !string.IsNullOrWhiteSpace(f))
            .Select(f => Path.GetFullPath(f).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar)
            .ToList();
        if (prefixes.Count == 0) return null;

        var self = Environment.ProcessId;
        int session;
        using (var current = Process.GetCurrentProcess()) session = current.SessionId;
        string? found = null;
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                if (found is not null) continue;
                try
                {
                    // Other users' sessions are not this user's play session.
                    if (process.Id == self || process.SessionId != session) continue;
                    var path = process.MainModule?.FileName;
                    if (path is not null && prefixes.Any(p => path.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
                        found = process.ProcessName;
                }
                catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or NotSupportedException)
                {
                    // Exited meanwhile, or protected (system and elevated processes): not a game of this user.
                }
            }
        }
        return found;
    }

    /// <summary>Time since the user's last keyboard or mouse input; null where Windows cannot tell.</summary>
    private static TimeSpan? IdleTime()
    {
        if (!OperatingSystem.IsWindows()) return null;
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
