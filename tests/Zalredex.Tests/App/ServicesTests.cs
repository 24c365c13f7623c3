/*
 * Tests the app's settings store, the automatic update scheduler, log cleanup and the rule that
 * separates lasting install failures from ones worth retrying. Each test gets its own temporary
 * folder, and the constructor points the shared AppLog at a logs folder inside it. The scheduler
 * tests build an AutoUpdateScheduler from two fakes. FakeSource always offers one pending
 * translation update, and FakeDispatcher counts install calls and returns a fixed outcome. Tests
 * then drive the scheduler with TickAsync and change settings between ticks to check when an
 * install is attempted.
 */
using Zalredex.App;
using Zalredex.App.Services;
using Zalredex.Core;
using Zalredex.Core.Models;
using Zalredex.Steam;

namespace Zalredex.Tests.App;

// AppLog's folder is shared: the classes that set it run one after another.
[Collection("logs")]
public sealed class ServicesTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for every test, so each test reads and writes its own settings
    /// file and logs.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("zx-services-").FullName;

    /// <summary>
    /// AppLog is static, so this redirect is process-wide; the "logs" collection keeps this class
    /// from running alongside SteamTests, which redirects it too.
    /// </summary>
    public ServicesTests() => AppLog.UseDirectoryForTests(Path.Combine(_dir, "logs"));

    /// <summary>
    /// Deletes recursively, which takes the settings file, logs and any game folder created by the
    /// test.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void SettingsAreKeptAcrossInstances()
    {
        var path = Path.Combine(_dir, "settings.json");
        var first = new AppSettings(path);
        // With no file on disk yet, AutoUpdateApp reads as its default, true.
        Assert.True(first.Get(AppSettings.Keys.AutoUpdateApp));
        first.Set(AppSettings.Keys.AutoUpdateApp, false);
        first.Set(AppSettings.Keys.UpdateIdleMinutes, 45);
        first.Set(AppSettings.Keys.SteamPath, @"D:\Steam");

        // A second instance on the same path sees all three values, so each Set must write the
        // file rather than only keep values in memory.
        var second = new AppSettings(path);
        Assert.False(second.Get(AppSettings.Keys.AutoUpdateApp));
        Assert.Equal(45, second.Get(AppSettings.Keys.UpdateIdleMinutes));
        Assert.Equal(@"D:\Steam", second.Get(AppSettings.Keys.SteamPath));
        // LightMode was never set, so it comes back as its default "auto".
        Assert.Equal("auto", second.Get(AppSettings.Keys.LightMode));
    }

    [Fact]
    public void DamagedSettingsFileAndWrongTypedValueReadAsDefaults()
    {
        var path = Path.Combine(_dir, "settings.json");
        // A file that is not valid JSON is read as all defaults: 10 idle minutes.
        File.WriteAllText(path, "{ not json");
        Assert.Equal(10, new AppSettings(path).Get(AppSettings.Keys.UpdateIdleMinutes));
        // Only the key whose value has the wrong type (a string where a number is expected) falls
        // back to 10; UiScale in the same file still reads as 125.
        File.WriteAllText(path, """{"UpdateIdleMinutes":"çok","UiScale":125}""");
        var settings = new AppSettings(path);
        Assert.Equal(10, settings.Get(AppSettings.Keys.UpdateIdleMinutes));
        Assert.Equal(125, settings.Get(AppSettings.Keys.UiScale));
    }

    [Fact]
    public async Task FailedAutoUpdateWaitsBeforeTheNextTryAndIsReportedOnce()
    {
        var settings = new AppSettings(Path.Combine(_dir, "settings.json"));
        // Every install attempt fails with this message, which IsPermanentFailure is not expected
        // to treat as lasting, so the scheduler should wait and retry later rather than give up.
        var dispatcher = new FakeDispatcher(new AutoInstallOutcome(false, "Ağ hatası"));
        using var scheduler = new AutoUpdateScheduler(new FakeSource(), dispatcher, settings,
            new PlaySessionMonitor(settings), _ => Task.FromResult<IReadOnlyList<string>>([]));
        var reports = new List<AutoInstallResult>();
        scheduler.AutoInstallCompleted += (_, r) => reports.Add(r);

        // Two ticks back to back: the second falls inside the wait that follows a failure. The
        // result is one dispatcher call and one failed report carrying the dispatcher's error
        // text.
        await scheduler.TickAsync(CancellationToken.None);
        await scheduler.TickAsync(CancellationToken.None);

        Assert.Equal(1, dispatcher.Calls);
        var report = Assert.Single(reports);
        Assert.False(report.Success);
        Assert.Equal("Ağ hatası", report.Error);
    }

    [Fact]
    public async Task AutoUpdateWaitsWhileAGameRunsAndStopsWhenSwitchedOff()
    {
        var settings = new AppSettings(Path.Combine(_dir, "settings.json"));
        var dispatcher = new FakeDispatcher(new AutoInstallOutcome(true, null));
        // A process started from the Game folder, which the scheduler below is told to watch, so
        // it counts as a game being played.
        using var game = SteamTests.StartProcessIn(Path.Combine(_dir, "Game"));
        using var scheduler = new AutoUpdateScheduler(new FakeSource(), dispatcher, settings,
            new PlaySessionMonitor(settings), _ => Task.FromResult<IReadOnlyList<string>>([Path.Combine(_dir, "Game")]));

        // With default settings, the running game holds the update back and nothing is dispatched.
        await scheduler.TickAsync(CancellationToken.None);
        Assert.Equal(0, dispatcher.Calls);

        // Allowing updates while games run is not enough on its own: with translation auto-update
        // switched off, the tick still dispatches nothing.
        settings.Set(AppSettings.Keys.UpdateOnlyWhenGamesClosed, false);
        settings.Set(AppSettings.Keys.AutoUpdateTranslations, false);
        await scheduler.TickAsync(CancellationToken.None);
        Assert.Equal(0, dispatcher.Calls);

        // With both settings allowing it, the same tick installs the one pending update.
        settings.Set(AppSettings.Keys.AutoUpdateTranslations, true);
        await scheduler.TickAsync(CancellationToken.None);
        Assert.Equal(1, dispatcher.Calls);
    }

    [Fact]
    public void LogsLastWrittenOverAWeekAgoAreDeleted()
    {
        // Both names carry old dates. Age is judged by last-write time, which is set below, not by
        // the date in the name.
        var old = Path.Combine(AppLog.Directory, "zalredex-20200101.log");
        var recent = Path.Combine(AppLog.Directory, "zalredex-20200102.log");
        File.WriteAllText(old, "");
        File.WriteAllText(recent, "");
        File.SetLastWriteTime(old, DateTime.Now.AddDays(-8));
        File.SetLastWriteTime(recent, DateTime.Now.AddDays(-6));

        // Cleanup deletes logs last written more than a week ago: the 8-day-old file goes and the
        // 6-day-old file stays.
        AppLog.Cleanup();

        Assert.False(File.Exists(old));
        Assert.True(File.Exists(recent));
    }

    /// <summary>
    /// A missing write permission on the game folder counts as lasting, while a connection timeout
    /// and a null error do not. The fourth case is the blocker produced when a newer app version is
    /// required.
    /// </summary>
    [Theory]
    [InlineData("Oyun klasörüne yazma izniniz yok.", true)]
    [InlineData("Bağlantı zaman aşımına uğradı.", false)]
    [InlineData(null, false)]
    [MemberData(nameof(NewerAppRequired))]
    public void OnlyLastingFailuresStopTheRetries(string? error, bool permanent)
        => Assert.Equal(permanent, AutoUpdateScheduler.IsPermanentFailure(error));

    /// <summary>
    /// The expected text is taken from Preflight.Check's Blocker instead of being written out, so
    /// this case keeps matching whatever wording the check produces for the version arguments
    /// "99.0" and "1.0.0".
    /// </summary>
    public static TheoryData<string?, bool> NewerAppRequired => new()
    {
        { Zalredex.Install.Preflight.Check(_any, _any, 0, "99.0", "1.0.0", _any).Blocker, true },
    };

    /// <summary>
    /// Any existing folder will do for the path arguments. The field initializer runs when the type
    /// is initialized, before xUnit reads NewerAppRequired, so it is set by the time that property
    /// is evaluated.
    /// </summary>
    private static readonly string _any = Path.GetTempPath();

    /// <summary>
    /// Reports a single update: translation 5 is installed at revision 1 for app 10, and revision 2
    /// is available.
    /// </summary>
    private sealed class FakeSource : ITranslationUpdateSource
    {
        public Task<IReadOnlyList<PendingTranslationUpdate>> FindTranslationUpdatesAsync(CancellationToken ct = default)
            => Task.FromResult<IReadOnlyList<PendingTranslationUpdate>>([new PendingTranslationUpdate
            {
                Install = new InstallRecord { SteamAppId = 10, TranslationId = 5, Revision = 1 },
                Translation = new TranslationSummary { Id = 5, Revision = 2, GameName = "Oyun" },
                GameName = "Oyun",
            }]);
    }

    /// <summary>
    /// Records how many installs were asked for and answers each one with the same outcome.
    /// </summary>
    private sealed class FakeDispatcher(AutoInstallOutcome outcome) : IInstallDispatcher
    {
        public int Calls;
        public bool HasActiveJobs => false;
        public Task<AutoInstallOutcome> InstallAutomaticallyAsync(PendingTranslationUpdate update, CancellationToken ct = default)
        {
            Calls++;
            return Task.FromResult(outcome);
        }
    }
}
