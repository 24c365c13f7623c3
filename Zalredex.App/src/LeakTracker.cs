namespace Zalredex.App;

/// <summary>
/// Sızıntı göstergesi: sürecin canlı iş parçacığı ve tanıtıcı sayısı. Both keep growing when
/// timers, windows or streams are left undisposed, so successive BELLEK lines show a leak.
/// </summary>
public static class LeakTracker
{
    public static string Summarize()
    {
        using var process = System.Diagnostics.Process.GetCurrentProcess();
        return FormattableString.Invariant($"{process.Threads.Count} iş parçacığı · {process.HandleCount} tanıtıcı");
    }
}
