/*
 * Tests UpdateService against the stub API server shared through ApiServerFixture. The tests cover
 * finding newer translation revisions, a manual app update check, the periodic loop surviving a
 * failed round, and asking nothing while signed out. Each test keeps its LocalDb and settings in
 * its own temporary folder.
 */
using System.Reflection;
using Zalredex.App.Services;
using Zalredex.Core;
using Zalredex.Updater;

namespace Zalredex.Tests.App;

/// <summary>
/// Tests in the "api" collection share one ApiServerFixture and run one after another.
/// </summary>
[Collection("api")]
public sealed class ServicesUpdateTests(ApiServerFixture server) : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("zx-updates-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public async Task TranslationUpdatesAreFoundForNewerRevisionsOfInstalledTranslations()
    {
        // Four local installs, each recorded at some revision. The stub server's data decides
        // which of them has a newer revision.
        var db = new LocalDb(_dir);
        db.UpsertInstall(new InstallRecord { SteamAppId = 1184370, TranslationId = 101, Revision = 2, GameName = "Wrath" });
        db.UpsertInstall(new InstallRecord { SteamAppId = 640820, TranslationId = 102, Revision = 2 });
        db.UpsertInstall(new InstallRecord { SteamAppId = 632470, TranslationId = 103, Revision = 0 });
        db.UpsertInstall(new InstallRecord { SteamAppId = 999, TranslationId = 555, Revision = 1 });
        var settings = new AppSettings(Path.Combine(_dir, "settings.json"));
        // A signed-in client is needed: the last test shows that without a session the search
        // returns nothing.
        using var api = await server.SignInAsync();
        using var updates = new UpdateService(server.Http, api, db, settings);

        var pending = await updates.FindTranslationUpdatesAsync();

        // Only 101 (revision 2 to 3) and 103 (revision 0 to 1) are newer. 101 keeps its locally
        // stored name, while 103 had no local name and gets one from the server's data. OrderBy
        // makes the check independent of the server's order.
        Assert.Equal([(101, 3, "Wrath"), (103, 1, "Disco Elysium")],
            pending.Select(p => (p.Translation.Id, p.Translation.Revision, p.GameName)).OrderBy(p => p.Id));
    }

    [Fact]
    public async Task ManualAppUpdateCheckOffersTheSignedNewerRelease()
    {
        // A signed-out client: the app update check does not need a session.
        using var api = new ApiClient(server.BaseAddress);
        using var updates = new UpdateService(server.Http, api, new LocalDb(_dir), new AppSettings(Path.Combine(_dir, "settings.json")));
        UpdateManifest? raised = null;
        updates.AppUpdateAvailable += (_, m) => raised = m;

        var manifest = await updates.CheckAppUpdateNowAsync(manual: true);

        Assert.Equal("1.1.0", manifest?.Version);
        // The event receives the same manifest object that the call returns.
        Assert.Same(manifest, raised);
        Assert.False(updates.LastCheckFailed);
    }

    [Fact]
    public async Task ARoundThatTimesOutDoesNotEndThePeriodicChecks()
    {
        using var stop = new CancellationTokenSource();
        var rounds = 0;
        // The first round's request times out, as HttpClient reports it; the second round ends the run.
        Func<CancellationToken, Task> round = _ =>
        {
            // The first round fails with a TaskCanceledException while the stop token is still
            // live, which is how an HttpClient timeout looks. The loop must keep going instead of
            // treating it as its own cancellation.
            if (++rounds == 1) return Task.FromException(new TaskCanceledException("zaman aşımı"));
            stop.Cancel();
            return Task.CompletedTask;
        };
        // RunLoopAsync is private and static, so it is called through reflection with a 10 ms
        // interval, the round delegate and the stop token. Renaming it or changing its parameters
        // breaks this test only at run time.
        var loop = (Task)typeof(UpdateService).GetMethod("RunLoopAsync", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, [TimeSpan.FromMilliseconds(10), round, stop.Token])!;

        // The 30 s bound keeps a loop that never ends from hanging the run. If the timeout had
        // ended the loop, rounds would be 1.
        await loop.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal(2, rounds);
    }

    [Fact]
    public async Task NothingIsAskedWithoutASession()
    {
        var db = new LocalDb(_dir);
        db.UpsertInstall(new InstallRecord { SteamAppId = 1184370, TranslationId = 101, Revision = 2 });
        // The client never signs in, and the search returns an empty list rather than throwing.
        using var api = new ApiClient(server.BaseAddress);
        using var updates = new UpdateService(server.Http, api, db, new AppSettings(Path.Combine(_dir, "settings.json")));
        Assert.Empty(await updates.FindTranslationUpdatesAsync());
    }
}
