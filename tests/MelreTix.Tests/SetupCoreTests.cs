/*
 * Drives SetupCore and Uninstall against real files under a private temp folder. In-memory zip
 * payloads are installed into a folder named Zalredex. The tests check extraction, progress,
 * replacement of an earlier tree, refusal of path-escaping entries, foreign folders and missing
 * executables, runtime carry-over, folder validation and registry cleanup. xUnit makes a new
 * instance for each test, so the constructor creates a fresh root and Dispose deletes it with
 * everything inside. Siblings checks that only the Zalredex folder remains beside the install,
 * whatever the outcome.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Microsoft.Win32;
using MelreTix;
using Xunit;

namespace MelreTix.Tests
{
    public sealed class SetupCoreTests : IDisposable
    {
        /// <summary>
        /// A new GUID for each instance, so tests never see each other's files.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "melretix-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// The install target; a folder with any other name is refused, as the wrong-name case
        /// shows.
        /// </summary>
        private string App => Path.Combine(_root, "Zalredex");

        public SetupCoreTests() => Directory.CreateDirectory(_root);

        public void Dispose() => Directory.Delete(_root, true);

        /// <summary>
        /// Builds a zip in memory from name/text pairs. Entry names are written exactly as given,
        /// so a backslash, a drive prefix or '..' reaches SetupCore unchanged.
        /// </summary>
        private static MemoryStream Zip(params (string name, string text)[] entries)
        {
            var stream = new MemoryStream();
            // leaveOpen is true, so disposing the archive writes its central directory but leaves
            // the stream usable.
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
            {
                foreach (var (name, text) in entries)
                {
                    using (var writer = new StreamWriter(archive.CreateEntry(name).Open()))
                    {
                        writer.Write(text);
                    }
                }
            }

            // Rewound so the installer reads the archive from its start.
            stream.Position = 0;
            return stream;
        }

        /// <summary>
        /// Creates the parent folders first, so one call can lay down a file of an existing install
        /// tree.
        /// </summary>
        private static void Touch(string path, string text = "")
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        private string[] Siblings() => Directory.GetDirectories(_root).Select(Path.GetFileName).ToArray();

        [Fact]
        public void InstallFiles_FirstInstall_ExtractsAndReportsProgress()
        {
            var reported = new System.Collections.Generic.List<int>();
            // The backslash entry name is expected to land in a lib subfolder. SyncProgress is
            // used instead of Progress<T>, which posts reports through a synchronization context
            // or the thread pool and could fill the list after the asserts run.
            var result = SetupCore.InstallFiles(Zip(("Zalredex.exe", "v1"), (@"lib\a.dll", "a")), App, new SyncProgress(reported.Add));

            Assert.True(result.Success, result.Message);
            Assert.Equal("v1", File.ReadAllText(Path.Combine(App, "Zalredex.exe")));
            Assert.True(File.Exists(Path.Combine(App, "lib", "a.dll")));
            // With two entries the expected reports are 50 and 100, one percentage per extracted
            // entry.
            Assert.Equal(new[] { 50, 100 }, reported);
            Assert.Equal(new[] { "Zalredex" }, Siblings());
        }

        [Fact]
        public void InstallFiles_Update_ReplacesOldTreeAndCleansUp()
        {
            Touch(Path.Combine(App, "Zalredex.exe"), "v1");
            Touch(Path.Combine(App, "old.dll"));
            // A stray sibling folder whose name starts with 'Zalredex.'; the install must remove
            // it, since Siblings expects only Zalredex afterwards.
            Directory.CreateDirectory(Path.Combine(_root, "Zalredex.yeni-dead0000"));

            var result = SetupCore.InstallFiles(Zip(("Zalredex.exe", "v2")), App);

            Assert.True(result.Success, result.Message);
            Assert.Equal("v2", File.ReadAllText(Path.Combine(App, "Zalredex.exe")));
            // The old tree is replaced as a whole, not merged: a file absent from the new payload
            // disappears.
            Assert.False(File.Exists(Path.Combine(App, "old.dll")));
            Assert.Equal(new[] { "Zalredex" }, Siblings());
        }

        /// <summary>
        /// One entry climbs out through '..' and the other is drive-relative; either one must fail
        /// the whole install.
        /// </summary>
        [Theory]
        [InlineData("a/../../evil.txt")]
        [InlineData("C:evil.txt")]
        public void InstallFiles_ZipSlip_IsRefusedAndLeavesNothing(string entry)
        {
            var result = SetupCore.InstallFiles(Zip(("Zalredex.exe", "v1"), (entry, "x")), App);

            Assert.False(result.Success);
            Assert.StartsWith("Dosyalar açılamadı", result.Message);
            // Nothing at all is left in the root, not even an empty Zalredex folder, so the valid
            // first entry is not kept either.
            Assert.Empty(Directory.GetFileSystemEntries(_root));
        }

        [Fact]
        public void InstallFiles_PayloadWithoutExe_IsRefusedAndKeepsInstall()
        {
            // An existing v1 install must survive a payload that lacks the executable.
            Touch(Path.Combine(App, "Zalredex.exe"), "v1");

            var result = SetupCore.InstallFiles(Zip(("readme.txt", "x")), App);

            Assert.False(result.Success);
            Assert.Contains("Zalredex.exe bulunamadı", result.Message);
            Assert.Equal("v1", File.ReadAllText(Path.Combine(App, "Zalredex.exe")));
            // No partial copy or extra folder remains beside the install.
            Assert.Equal(new[] { "Zalredex" }, Siblings());
        }

        [Fact]
        public void InstallFiles_ForeignFolderOrWrongName_IsRefused()
        {
            // A non-empty folder that holds something other than an install.
            Touch(Path.Combine(App, "notes.txt"));

            Assert.Contains("başka dosyalar", SetupCore.InstallFiles(Zip(("Zalredex.exe", "v1")), App).Message);
            // The second call targets a folder named Other and is refused for its name alone.
            Assert.Contains("adı Zalredex", SetupCore.InstallFiles(Zip(("Zalredex.exe", "v1")), Path.Combine(_root, "Other")).Message);
            // Both refusals leave the foreign file in place.
            Assert.True(File.Exists(Path.Combine(App, "notes.txt")));
        }

        /// <summary>
        /// A runtimeconfig that asks for Microsoft.WindowsDesktop.App 10.0.2; the payload ships no
        /// runtime folder, so the install must find a runtime that satisfies it.
        /// </summary>
        private static readonly (string, string) NeedsRuntime = ("Zalredex.runtimeconfig.json",
            "{\"runtimeOptions\":{\"frameworks\":[{\"name\":\"Microsoft.WindowsDesktop.App\",\"version\":\"10.0.2\"}]}}");

        /// <summary>
        /// Lays out the folders of a .NET install root under root: hostfxr under
        /// host/fxr/&lt;version&gt;, plus the NETCore and WindowsDesktop shared frameworks at the
        /// same version.
        /// </summary>
        private static void FakeRuntime(string root, string version)
        {
            Touch(Path.Combine(root, "host", "fxr", version, "hostfxr.dll"));
            Directory.CreateDirectory(Path.Combine(root, "shared", "Microsoft.NETCore.App", version));
            Directory.CreateDirectory(Path.Combine(root, "shared", "Microsoft.WindowsDesktop.App", version));
        }

        [Fact]
        public void InstallFiles_UpdateWithoutRuntime_KeepsInstalledRuntime()
        {
            Touch(Path.Combine(App, "Zalredex.exe"), "v1");
            Touch(Path.Combine(App, "old.dll"));
            // An app-local runtime at 10.0.5, newer than the 10.0.2 the payload asks for.
            FakeRuntime(Path.Combine(App, "runtime"), "10.0.5");

            var result = SetupCore.InstallFiles(Zip(("Zalredex.exe", "v2"), NeedsRuntime), App);

            Assert.True(result.Success, result.Message);
            Assert.Equal("v2", File.ReadAllText(Path.Combine(App, "Zalredex.exe")));
            Assert.False(File.Exists(Path.Combine(App, "old.dll")));
            // The runtime folder is carried into the new tree even though the other old files are
            // dropped.
            Assert.True(File.Exists(Path.Combine(App, "runtime", "host", "fxr", "10.0.5", "hostfxr.dll")));
            Assert.Equal(new[] { "Zalredex" }, Siblings());
        }

        /// <summary>
        /// 10.0.1 is below 10.0.2 and no machine-wide runtime is reported, so the update fails and
        /// v1 stays. 9.0.9 is also too old, but the stubbed global check reports a runtime, so the
        /// update goes ahead.
        /// </summary>
        [Theory]
        [InlineData("10.0.1", false, false)]
        [InlineData("9.0.9", true, true)]
        public void InstallFiles_UpdateWithoutRuntime_NeedsNewEnoughRuntime(string installed, bool global, bool ok)
        {
            Touch(Path.Combine(App, "Zalredex.exe"), "v1");
            FakeRuntime(Path.Combine(App, "runtime"), installed);
            // GlobalRuntimeAvailable is static and settable, so it is swapped for a stub and
            // restored in finally to keep the stub from leaking into other tests.
            var saved = SetupCore.GlobalRuntimeAvailable;
            SetupCore.GlobalRuntimeAvailable = _ => global;
            try
            {
                var result = SetupCore.InstallFiles(Zip(("Zalredex.exe", "v2"), NeedsRuntime), App);

                Assert.Equal(ok, result.Success);
                Assert.Equal(ok ? "v2" : "v1", File.ReadAllText(Path.Combine(App, "Zalredex.exe")));
            }
            finally
            {
                SetupCore.GlobalRuntimeAvailable = saved;
            }
        }

        [Fact]
        public void ValidateInstallFolder_AcceptsNewFolder_RefusesForeignContentAndLowSpace()
        {
            // The folder does not exist yet and 1024 bytes are required, which passes: null means
            // no objection.
            Assert.Null(SetupCore.ValidateInstallFolder(App, 1024));
            // long.MaxValue / 2 bytes exceeds any real disk, which forces the free-space message.
            Assert.Contains("yeterli boş alan", SetupCore.ValidateInstallFolder(App, long.MaxValue / 2));
            Touch(Path.Combine(App, "notes.txt"));
            Assert.Contains("başka dosyalar", SetupCore.ValidateInstallFolder(App, 1024));
            // Validation only reports; the folder's contents stay as they were.
            Assert.Equal(new[] { "notes.txt" }, Directory.GetFileSystemEntries(App).Select(Path.GetFileName));
        }

        /// <summary>
        /// A chosen parent gets Zalredex appended. A path that already ends in Zalredex is kept,
        /// with its trailing separator dropped.
        /// </summary>
        [Theory]
        [InlineData("games", "games/Zalredex")]
        [InlineData("games/Zalredex/", "games/Zalredex")]
        public void ResolveChosenFolder_AppendsZalredexUnlessNamedSo(string chosen, string expected)
        {
            Assert.Equal(Path.Combine(_root, expected.Replace('/', Path.DirectorySeparatorChar)),
                SetupCore.ResolveChosenFolder(Path.Combine(_root, chosen)));
        }

        [Fact]
        public void RemoveRegistration_DeletesOnlyEntriesPointingIntoFolder()
        {
            // RemoveRegistration takes the hive as a parameter. A scratch key with a random name
            // under HKEY_CURRENT_USER is passed, so only this subtree changes.
            var hivePath = @"Software\MelreTixTest-" + Guid.NewGuid().ToString("N");
            // A second install location whose entries must survive.
            var other = Path.Combine(_root, "Other", "Zalredex");
            using (var hive = Registry.CurrentUser.CreateSubKey(hivePath))
            {
                try
                {
                    // Four registrations are seeded: three point into App, and one, the zalredex
                    // protocol command, points into Other.
                    using (var key = hive.CreateSubKey(SetupCore.UninstallKey)) key.SetValue("InstallLocation", App);
                    using (var key = hive.CreateSubKey(@"Software\Classes\zalredex\shell\open\command"))
                        key.SetValue("", "\"" + Path.Combine(other, "Zalredex.exe") + "\" \"%1\"");
                    using (var key = hive.CreateSubKey(@"Software\Classes\AppUserModelId\Zalredex.Desktop"))
                        key.SetValue("IconUri", Path.Combine(App, "Zalredex.exe"));
                    using (var key = hive.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                        key.SetValue("Zalredex", "\"" + Path.Combine(App, "Zalredex.exe") + "\" --minimized");

                    SetupCore.RemoveRegistration(App, hive, new string[0]);

                    // Entries pointing into App go, whether a whole key or a single value. The
                    // protocol key pointing elsewhere stays. The Run key itself remains, since
                    // GetValue is called on it, and only its Zalredex value is gone.
                    Assert.Null(hive.OpenSubKey(SetupCore.UninstallKey));
                    Assert.Null(hive.OpenSubKey(@"Software\Classes\AppUserModelId\Zalredex.Desktop"));
                    Assert.NotNull(hive.OpenSubKey(@"Software\Classes\zalredex"));
                    using (var run = hive.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                        Assert.Null(run.GetValue("Zalredex"));
                }
                finally
                {
                    // Deletes the scratch tree even when an assert fails; false avoids an
                    // exception if it is already gone.
                    Registry.CurrentUser.DeleteSubKeyTree(hivePath, false);
                }
            }
        }

        [Fact]
        public void Uninstall_Silent_RemovesInstallFolder_OrReportsNothingInstalled()
        {
            Touch(Path.Combine(App, "Zalredex.exe"));
            var args = new[] { "/UNINSTALL", "/KLASOR=" + App };

            // In silent mode a present install gives exit code 0, and its folder is removed.
            Assert.Equal(0, Uninstall.Run(args, true));
            Assert.False(Directory.Exists(App));
            // Running again on the removed folder returns 3, the nothing-installed result.
            Assert.Equal(3, Uninstall.Run(args, true));
        }

        /// <summary>
        /// Calls the callback on the reporting thread, so reports are in the list, in order, when
        /// InstallFiles returns.
        /// </summary>
        private sealed class SyncProgress : IProgress<int>
        {
            private readonly Action<int> _report;

            public SyncProgress(Action<int> report) => _report = report;

            public void Report(int value) => _report(value);
        }
    }
}
