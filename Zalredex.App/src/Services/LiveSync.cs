using Zalredex.Core.Models;

namespace Zalredex.App.Services;

/// <summary>
/// Keeps the app live without listening. The server exposes three version stamps; comparing
/// this cycle's against the last tells what changed without downloading a list. An unsupported
/// server leaves every stamp empty, which never counts as a change and turns the whole sync
/// into a no-op.
/// </summary>
public sealed class LiveSync
{
    public const int MinSeconds = 20;
    public const int DefaultSeconds = 45;
    public const int MaxSeconds = 600;

    private LiveStamps? _stamps;
    private bool _baseline;
    private int _newestSeenId;

    /// <summary>Records this cycle's stamps and reports which areas changed since the last cycle.</summary>
    public LiveArea Apply(LiveStamps stamps)
    {
        ArgumentNullException.ThrowIfNull(stamps);
        // The first stamps form a baseline, and everything returns None until there is a previous
        // set.
        var before = _stamps;
        _stamps = stamps;
        if (before is null) return LiveArea.None;

        var changed = LiveArea.None;
        if (Differs(before.Catalog, stamps.Catalog)) changed |= LiveArea.Catalog;
        if (Differs(before.News, stamps.News)) changed |= LiveArea.News;
        if (Differs(before.Requests, stamps.Requests)) changed |= LiveArea.Requests;
        return changed;
    }

    /// <summary>
    /// The notification the OS should announce, or null. The very first call only records a baseline
    /// — replaying everything unread on open would blast stale toasts. A new row that is never seen
    /// is announced once; a row already seen never is.
    /// </summary>
    public AppNotification? TakeNewNotification(AppNotification? latestUnread)
    {
        var firstCall = !_baseline;
        _baseline = true;
        if (latestUnread is null) return null;

        // Seen ids only grow, so a row that is older or repeated is recorded but never announced.
        if (firstCall || latestUnread.Id <= _newestSeenId)
        {
            _newestSeenId = Math.Max(_newestSeenId, latestUnread.Id);
            return null;
        }

        // Only the newest unread row is announced; any unread rows with lower ids are skipped.
        _newestSeenId = latestUnread.Id;
        return latestUnread;
    }

    /// <summary>Call whenever the user sees notifications, so they are never announced later.</summary>
    public void MarkSeen(int notificationId) => _newestSeenId = Math.Max(_newestSeenId, notificationId);

    /// <summary>
    /// Forget everything known about the previous user or server. The first cycle afterwards treats
    /// the current state as a baseline, so a fresh login never announces pre-existing unread rows.
    /// </summary>
    public void Reset()
    {
        _stamps = null;
        _baseline = false;
        _newestSeenId = 0;
    }

    /// <summary>
    /// The next cycle, from the server's interval — clamped to [MinSeconds, MaxSeconds] on BOTH
    /// sides, so even a bad value cannot hammer it — stretched for an inactive or hidden window.
    /// </summary>
    public static TimeSpan Interval(int serverSeconds, WindowActivity activity)
    {
        // Zero or negative means the server gave no interval, so use 45; other values are clamped,
        // for example 5 becomes 20 and 900 becomes 600.
        var seconds = serverSeconds <= 0 ? DefaultSeconds : Math.Clamp(serverSeconds, MinSeconds, MaxSeconds);
        return activity switch
        {
            WindowActivity.Active => TimeSpan.FromSeconds(seconds),
            WindowActivity.Background => TimeSpan.FromSeconds(Math.Min(seconds * 2, MaxSeconds)),
            _ => TimeSpan.FromSeconds(Math.Min(Math.Max(seconds * 4, 180), MaxSeconds)),
        };
    }

    // Only a stamp that was non-empty before and differs now counts: a newly appearing stamp is a
    // baseline being learned, not a change. An empty stamp on either side never counts as a change.
    private static bool Differs(string before, string after)
        => !string.IsNullOrEmpty(before) && !string.IsNullOrEmpty(after) && !string.Equals(before, after, StringComparison.Ordinal);
}

/// <summary>
/// A data load that keeps itself fresh: stale when the server says it is, and after a max age of
/// its own — so a change the server reported late cannot strand an open window. Loads never
/// overlap: a load requested while one is running is skipped.
/// </summary>
public sealed class Freshness
{
    /// <summary>
    /// Holds default until the first load, and HasLoaded relies on that.
    /// </summary>
    private DateTime _loadedAt;
    private bool _stale;
    private bool _running;

    public Freshness(TimeSpan maxAge)
    {
        MaxAge = maxAge;
    }

    public TimeSpan MaxAge { get; }

    /// <summary>True once the load has resolved; a never-loaded window is the window's own business.</summary>
    public bool HasLoaded => _loadedAt != default;

    /// <summary>Restart the age — call after every successful load.</summary>
    public void MarkLoaded(DateTime? now = null)
    {
        _loadedAt = now ?? DateTime.UtcNow;
        _stale = false;
    }

    /// <summary>The server changed the area; the next visiting cycle reloads.</summary>
    public void MarkStale() => _stale = true;

    /// <summary>Whether a visiting cycle should reload now.</summary>
    public bool IsDue(DateTime? now = null)
        => HasLoaded && !_running && (_stale || (now ?? DateTime.UtcNow) - _loadedAt >= MaxAge);

    /// <summary>
    /// Runs <paramref name="refresh"/> unless one is running. Caller-owned failure handling (the
    /// window shows its own error) must live inside the delegate, so one failure stops nothing in
    /// the sync loop; the delegate calls <see cref="MarkLoaded"/> itself when its load succeeds.
    /// </summary>
    public async Task RunAsync(Func<Task> refresh)
    {
        ArgumentNullException.ThrowIfNull(refresh);
        // This check is not thread-safe; it relies on callers being on one thread, which
        // ConfigureAwait(true) preserves.
        if (_running) return;

        _running = true;
        try
        {
            // A failed load, thrown or handled inside the delegate, leaves the area stale or old,
            // so it is tried again next cycle.
            await refresh().ConfigureAwait(true);
        }
        finally
        {
            _running = false;
        }
    }
}
