/*
 * Tests Steam library discovery, how a picked folder is turned into a library root, and
 * PlaySessionMonitor's check for a game running from its folder. StartProcessIn is also used by
 * ServicesTests to fake a running game. It copies /bin/sleep into a folder and starts it so that
 * the process's executable path lies inside that folder. Like ServicesTests, the class redirects
 * the shared AppLog, hence the "logs" collection.
 */
using System.Diagnostics;
using Zalredex.App;
using Zalredex.App.Services;
using Zalredex.Steam;

namespace Zalredex.Tests.App;

[Collection("logs")]
public sealed class SteamTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("zx-steam-").FullName;

    public SteamTests() => AppLog.UseDirectoryForTests(Path.Combine(_dir, "logs"));

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>Starts a copy of sleep from <paramref name="folder"/>; disposing kills it.</summary>
    internal static RunningCopy StartProcessIn(string folder)
    {
        // The copy is named "oyun", so the process's main module path is that folder plus this
        // name. This relies on /bin/sleep and Unix file modes, so it needs a Unix-like system.
        Directory.CreateDirectory(folder);
        var exe = Path.Combine(folder, "oyun");
        File.Copy("/bin/sleep", exe, true);
        // Owner read, write and execute, so the copy can be started.
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // Sleeps for 60 seconds, longer than any test needs; disposing the returned RunningCopy
        // ends it sooner.
        var process = Process.Start(exe, "60");
        // MainModule is read from /proc, so wait until the new program has replaced the fork.
        for (var i = 0; i < 50 && !IsLoaded(process, exe); i++) Thread.Sleep(20);
        return new RunningCopy(process);
    }

    private static bool IsLoaded(Process process, string exe)
    {
        // MainModule can throw while the process is starting, exiting or not readable; any failure
        // counts as not loaded yet.
        try { process.Refresh(); return process.MainModule?.FileName == exe; }
        catch (Exception) { return false; }
    }

    internal sealed class RunningCopy(Process process) : IDisposable
    {
        public void Dispose()
        {
            // Waiting for exit after Kill ensures the process is gone before the handle is
            // released and the test folder is deleted.
            process.Kill();
            process.WaitForExit();
            process.Dispose();
        }
    }

    [Fact]
    public void GameFoldersAreFoundThroughLibrariesAndManifests()
    {
        var steam = Path.Combine(_dir, "Steam");
        var library = Path.Combine(_dir, "SteamLibrary");
        Directory.CreateDirectory(Path.Combine(steam, "steamapps", "common", "Game A"));
        Directory.CreateDirectory(Path.Combine(library, "steamapps", "common", "Game B"));
        // Lists three libraries: Steam's own folder, a second library, and a path that does not
        // exist. The $$ raw string keeps single braces literal while {{ }} interpolates the paths.
        File.WriteAllText(Path.Combine(steam, "steamapps", "libraryfolders.vdf"), $$"""
            "libraryfolders"
            {
                "0" { "path" "{{steam}}" "apps" { "10" "1" } }
                "1" { "path" "{{library}}" "apps" { "20" "1" } }
                "2" { "path" "{{Path.Combine(_dir, "Gone")}}" }
            }
            """);
        WriteManifest(steam, 10, "Game A");
        WriteManifest(library, 20, "Game B");
        // App 30 has a manifest in the second library but no folder under common and no entry in
        // that library's apps list.
        WriteManifest(library, 30, "Uninstalled");

        // The missing "Gone" path is dropped, and the other two keep the order of the file.
        Assert.Equal([steam, library], SteamLibraryScanner.FindLibraries(steam));
        Assert.Equal(Path.Combine(steam, "steamapps", "common", "Game A"), SteamLibraryScanner.FindGameFolder(steam, 10));
        Assert.Equal(Path.Combine(library, "steamapps", "common", "Game B"), SteamLibraryScanner.FindGameFolder(steam, 20));
        Assert.Null(SteamLibraryScanner.FindGameFolder(steam, 30));
        // App 40 has no manifest anywhere, so it is not found.
        Assert.Null(SteamLibraryScanner.FindGameFolder(steam, 40));
    }

    [Fact]
    public void PickedFolderIsNormalisedToItsLibraryRoot()
    {
        var library = Path.Combine(_dir, "SteamLibrary");
        Directory.CreateDirectory(Path.Combine(library, "steamapps", "common"));
        // A trailing separator, the steamapps folder and steamapps/common all map back to the
        // library root. A folder with no steamapps inside gives null.
        Assert.Equal(library, SteamLibraryScanner.NormalizePickedFolder(library + Path.DirectorySeparatorChar));
        Assert.Equal(library, SteamLibraryScanner.NormalizePickedFolder(Path.Combine(library, "steamapps")));
        Assert.Equal(library, SteamLibraryScanner.NormalizePickedFolder(Path.Combine(library, "steamapps", "common")));
        Assert.Null(SteamLibraryScanner.NormalizePickedFolder(Directory.CreateDirectory(Path.Combine(_dir, "Other")).FullName));
    }

    [Fact]
    public void AGameRunningFromItsFolderMakesUpdatingUnavailable()
    {
        var settings = new AppSettings(Path.Combine(_dir, "settings.json"));
        var monitor = new PlaySessionMonitor(settings);
        var game = Path.Combine(_dir, "Game");
        using var running = StartProcessIn(game);

        // The game process runs from the watched folder, so updating is unavailable with the
        // reason text "oyun çalışıyor".
        var status = monitor.Evaluate([game], false, TimeSpan.Zero);
        Assert.False(status.IsAvailable);
        Assert.Equal("oyun çalışıyor", status.Reason);
        // A sibling folder whose name only starts the same is another game.
        Assert.True(monitor.Evaluate([game[..^1]], false, TimeSpan.Zero).IsAvailable);
    }

    /// <summary>
    /// Writes a minimal appmanifest_&lt;id&gt;.acf holding the app id and installdir, the folder
    /// name looked for under steamapps/common.
    /// </summary>
    private static void WriteManifest(string library, int appId, string installDir)
        => File.WriteAllText(Path.Combine(library, "steamapps", $"appmanifest_{appId}.acf"), $$"""
            "AppState"
            {
                "appid" "{{appId}}"
                "installdir" "{{installDir}}"
            }
            """);
}
