/*
 * Unit tests for app services that need no UI: placeholder extraction in translation text, crash
 * and log throttling, and change detection for live polling. They also cover refresh gating,
 * download progress text and cancellation of superseded work. Each time-dependent type gets its
 * time passed in, so each case steps a clock by exact amounts.
 */
using System.Text;
using Zalredex.App;
using Zalredex.App.Services;
using Zalredex.App.Views;
using Zalredex.Core.Models;

namespace Zalredex.Tests.App;

public class LogicServiceTests
{
    [Fact]
    public void SourceTokensFindParametersAndReportDroppedOnes()
    {
        // Five kinds of token appear: {0}, HTML tags, %s, [bracketed] names and $dollar$ names;
        // {0} occurs twice.
        const string source = "Merhaba {0}, <b>%s</b> [player_name] $gold$ altın {0}";
        var tokens = SourceTokens.Extract(source);
        // Tokens come back in order of first appearance, with the duplicate {0} listed once.
        Assert.Equal(["{0}", "<b>", "%s", "</b>", "[player_name]", "$gold$"], tokens);
        // Missing keeps that order and lists only the tokens absent from the translation.
        Assert.Equal(["%s", "$gold$"], SourceTokens.Missing(tokens, "Selam {0}, <b></b> [player_name] altın"));
        // Tokens are not counted as words, which leaves the two plain words.
        Assert.Equal(2, SourceTokens.WordCount(source));
    }

    [Fact]
    public void SourceTokensKeepEmbeddedParametersAndCapTheList()
    {
        const string text = "<span data-w=\"{4:distanceUnits}\">metin</span>";
        // Spans finds two, the opening and closing tags. Extract also lists the {4:...} parameter
        // inside the tag's attribute.
        Assert.Equal(2, SourceTokens.Spans(text).Count);
        Assert.Equal(["<span data-w=\"{4:distanceUnits}\">", "{4:distanceUnits}", "</span>"], SourceTokens.Extract(text));
        Assert.Equal(1, SourceTokens.WordCount(text));
        // Thirty distinct placeholders are cut to the first 24.
        Assert.Equal(24, SourceTokens.Extract(string.Concat(Enumerable.Range(0, 30).Select(i => $"{{{i}}} "))).Count);
        // Null text gives an empty list, and blank text gives zero words.
        Assert.Empty(SourceTokens.Extract(null));
        Assert.Equal(0, SourceTokens.WordCount(" "));
    }

    [Fact]
    public void CrashThrottleLogsFirstThreeThenMilestonesAndQuietsTheDialog()
    {
        var throttle = new CrashThrottle();
        var t0 = new DateTime(2025, 3, 1, 12, 0, 0, DateTimeKind.Utc);
        Exception Crash() => new InvalidOperationException("bozuk");

        // The first crash shows the dialog. A repeat five minutes later does not. One ten minutes
        // after the first shows it again.
        Assert.True(throttle.Record(Crash(), t0).ShowDialog);
        Assert.False(throttle.Record(Crash(), t0.AddMinutes(5)).ShowDialog);
        Assert.True(throttle.Record(Crash(), t0.AddMinutes(10)).ShowDialog);
        // 97 more records of the same failure take the count from 4 to 100.
        var later = Enumerable.Range(4, 97).Select(_ => throttle.Record(Crash(), t0.AddMinutes(11))).ToList();
        // From the fourth occurrence on nothing is logged or shown; only counts 10 and 100 produce
        // a repeat note.
        Assert.Equal(new CrashThrottle.Decision(false, false, 4, false), later[0]);
        Assert.Equal(new long[] { 10, 100 }, later.Where(d => d.Repeat).Select(d => d.Count));
        Assert.DoesNotContain(later, d => d.Log);

        // Wrapped copies of one failure share the entry; another failure starts its own.
        Assert.Equal(CrashThrottle.Signature(new IOException("disk")),
            CrashThrottle.Signature(new InvalidOperationException("dış", new IOException("disk"))));
        // A different failure starts its own count at 1 and is logged.
        Assert.Equal(new CrashThrottle.Decision(true, false, 1, true), throttle.Record(new IOException("disk"), t0.AddMinutes(11)));
    }

    [Fact]
    public void LogWriterFoldsRepeatsWithinTheWindow()
    {
        using var dir = new TempDir();
        var now = new DateTimeOffset(2025, 3, 1, 10, 0, 0, TimeSpan.Zero);
        // A 1 MB daily cap, a one-minute fold window and a clock the test moves by hand.
        var writer = new LogWriter(() => dir.Path, 1024 * 1024, TimeSpan.FromMinutes(1), () => now);

        writer.Write("INFO", "a");
        now = now.AddSeconds(1);
        writer.Write("INFO", "a");
        now = now.AddSeconds(1);
        writer.Write("INFO", "a");
        now = now.AddSeconds(1);
        writer.Write("INFO", "b");
        now = now.AddSeconds(61);
        writer.Write("INFO", "b");

        // The two later 'a' lines fold into one summary, written when 'b' arrives and stamped with
        // b's time. The second 'b' comes 61 seconds later, outside the window, and is written as a
        // line of its own.
        Assert.Equal(
        [
            "2025-03-01 10:00:00.000 [INFO] a",
            "2025-03-01 10:00:03.000 [BILGI] Önceki satır 2 kez daha tekrarlandı.",
            "2025-03-01 10:00:03.000 [INFO] b",
            "2025-03-01 10:01:04.000 [INFO] b",
        ], File.ReadAllLines(System.IO.Path.Combine(dir.Path, "zalredex-2025-03-01.log"), Encoding.UTF8));
    }

    [Fact]
    public void LogWriterStopsAtTheDailyCapWithOneNoticeAndStartsAfreshNextDay()
    {
        using var dir = new TempDir();
        var now = new DateTimeOffset(2025, 3, 1, 10, 0, 0, TimeSpan.Zero);
        // A 100-byte daily cap, so the file fills after a few lines.
        var writer = new LogWriter(() => dir.Path, 100, TimeSpan.FromMinutes(1), () => now);

        for (var i = 1; i <= 6; i++) writer.Write("INFO", "satır " + i);
        now = now.AddDays(1);
        writer.Write("INFO", "yeni gün");

        var first = File.ReadAllLines(System.IO.Path.Combine(dir.Path, "zalredex-2025-03-01.log"), Encoding.UTF8);
        // Three of six lines fit, then one warning line closes the day's file. The next day's file
        // holds only its own line.
        Assert.Equal(3, first.Count(l => l.Contains("[INFO]", StringComparison.Ordinal)));
        Assert.Contains("[UYARI] Günlük sınırı", first[^1], StringComparison.Ordinal);
        Assert.Single(File.ReadAllLines(System.IO.Path.Combine(dir.Path, "zalredex-2025-03-02.log")));
    }

    [Fact]
    public void LiveSyncReportsChangedAreasAfterABaseline()
    {
        var sync = new LiveSync();
        LiveStamps Stamps(string catalog, string news, string requests) => new() { Catalog = catalog, News = news, Requests = requests };

        // The first Apply only records a baseline. An empty stamp counts as unknown, so requests
        // going from empty to r1 is not reported. Catalog turning empty on the fourth call reports
        // nothing either.
        Assert.Equal(LiveArea.None, sync.Apply(Stamps("c1", "n1", "")));
        Assert.Equal(LiveArea.News, sync.Apply(Stamps("c1", "n2", "r1")));
        Assert.Equal(LiveArea.Catalog | LiveArea.Requests, sync.Apply(Stamps("c2", "n2", "r2")));
        Assert.Equal(LiveArea.None, sync.Apply(Stamps("", "n2", "r2")));
        // After Reset the next Apply is a baseline again.
        sync.Reset();
        Assert.Equal(LiveArea.None, sync.Apply(Stamps("c9", "n9", "r9")));
    }

    [Fact]
    public void LiveSyncAnnouncesEachNewNotificationOnce()
    {
        var sync = new LiveSync();
        AppNotification N(int id) => new() { Id = id };

        // The first notification seen sets the baseline and is not announced. A higher id is
        // returned once; the same id again is not.
        Assert.Null(sync.TakeNewNotification(N(5)));
        var fresh = N(6);
        Assert.Same(fresh, sync.TakeNewNotification(fresh));
        Assert.Null(sync.TakeNewNotification(N(6)));
        // MarkSeen raises the mark to 9, so 8 counts as old and 10 as new.
        sync.MarkSeen(9);
        Assert.Null(sync.TakeNewNotification(N(8)));
        Assert.NotNull(sync.TakeNewNotification(N(10)));
        // Reset also clears the notification baseline.
        sync.Reset();
        Assert.Null(sync.TakeNewNotification(N(11)));
    }

    /// <summary>
    /// Active: 0 means 45, 5 is raised to 20 and 900 is capped at 600. Background turns 100 into
    /// 200 and 400 into 600. Hidden turns 30 into 180 and 100 into 400.
    /// </summary>
    [Theory]
    [InlineData(0, WindowActivity.Active, 45)]
    [InlineData(5, WindowActivity.Active, 20)]
    [InlineData(900, WindowActivity.Active, 600)]
    [InlineData(100, WindowActivity.Background, 200)]
    [InlineData(400, WindowActivity.Background, 600)]
    [InlineData(30, WindowActivity.Hidden, 180)]
    [InlineData(100, WindowActivity.Hidden, 400)]
    public void LiveSyncIntervalIsClampedAndStretchedWhenInactive(int server, WindowActivity activity, int seconds)
        => Assert.Equal(TimeSpan.FromSeconds(seconds), LiveSync.Interval(server, activity));

    [Fact]
    public async Task FreshnessIsDueWhenStaleOrOldAndNeverOverlaps()
    {
        // An area is due when it is marked stale or was loaded at least two minutes ago; an area
        // never loaded is not due.
        var fresh = new Freshness(TimeSpan.FromMinutes(2));
        var t0 = DateTime.UtcNow;
        Assert.False(fresh.IsDue(t0));
        fresh.MarkLoaded(t0);
        Assert.False(fresh.IsDue(t0.AddMinutes(1)));
        Assert.True(fresh.IsDue(t0.AddMinutes(2)));
        fresh.MarkStale();
        Assert.True(fresh.IsDue(t0));

        var gate = new TaskCompletionSource();
        var runs = 0;
        // The first run blocks on gate. While it runs, the area is not due and a second RunAsync
        // skips its action, so runs stays 1.
        var first = fresh.RunAsync(async () => { runs++; await gate.Task; fresh.MarkLoaded(); });
        Assert.False(fresh.IsDue(t0));
        await fresh.RunAsync(() => { runs++; return Task.CompletedTask; });
        gate.SetResult();
        await first;
        Assert.Equal(1, runs);
        Assert.False(fresh.IsDue());

        // A view's refresh handles its own failure and marks only a successful load: the area stays due.
        fresh.MarkStale();
        // A run that does not call MarkLoaded leaves the area due. An exception reaches the caller
        // without clearing the stale mark.
        await fresh.RunAsync(() => Task.CompletedTask);
        Assert.True(fresh.IsDue());
        await Assert.ThrowsAsync<InvalidOperationException>(() => fresh.RunAsync(() => throw new InvalidOperationException()));
        Assert.True(fresh.IsDue());
    }

    [Theory]
    [InlineData(4404019L, 19503513L, 2202010d, "4,2 / 18,6 MB · 2,1 MB/sn · ~7 sn kaldı")]
    [InlineData(4404019L, null, 2202010d, "4,2 MB · 2,1 MB/sn")]
    [InlineData(4404019L, 19503513L, 1d, "4,2 / 18,6 MB")]
    [InlineData(19503513L, 19503513L, 2202010d, "18,6 / 18,6 MB · 2,1 MB/sn")]
    public void UpdateProgressDetailShowsOnlyWhatIsKnown(long received, long? total, double speed, string expected)
        => Assert.Equal(expected, UpdateProgressFormat.Detail(received, total, speed));

    /// <summary>
    /// Anything below one second becomes 1. Exact minutes drop the seconds, and from ten minutes on
    /// seconds are not shown: 605 gives 10 minutes.
    /// </summary>
    [Theory]
    [InlineData(-5, "1 sn")]
    [InlineData(125, "2 dk 5 sn")]
    [InlineData(120, "2 dk")]
    [InlineData(605, "10 dk")]
    public void UpdateProgressRemainingPicksItsUnit(double seconds, string expected)
        => Assert.Equal(expected, UpdateProgressFormat.Remaining(seconds));

    [Fact]
    public void RestartableOperationCancelsTheSupersededScope()
    {
        // Each Begin cancels the scope before it.
        var operation = new RestartableOperation();
        var first = operation.Begin();
        var second = operation.Begin();
        Assert.True(first.Token.IsCancellationRequested);
        Assert.False(second.Token.IsCancellationRequested);

        // Finishing the stale scope must not forget the current one.
        first.Dispose();
        operation.CancelCurrent();
        Assert.True(second.Token.IsCancellationRequested);

        second.Dispose();
        operation.Dispose();
        // After Dispose, Begin hands back a scope that is already cancelled.
        Assert.True(operation.Begin().Token.IsCancellationRequested);
    }

    private sealed class TempDir : IDisposable
    {
        /// <summary>
        /// A unique folder per test for LogWriter's daily files, deleted recursively on dispose.
        /// </summary>
        public string Path { get; } = Directory.CreateDirectory(
            System.IO.Path.Combine(System.IO.Path.GetTempPath(), "zalredex-log-" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose() => Directory.Delete(Path, recursive: true);
    }
}
