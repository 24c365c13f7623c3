/*
 * Uninstalls the app: it resolves the install folder, then, when it is running from inside that
 * folder, relaunches itself as a copy in the temp folder so the folder can be deleted. The copy
 * then confirms with the user, waits for the app to exit, and optionally deletes the user data. It
 * then removes the registration and deletes the folder, handing any leftovers to a delayed cmd
 * job. Run returns 0 on success or relaunch, 1 when the user cancels, 2 on a silent timeout and 3
 * when nothing is installed.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.CodeAnalysis;
using Microsoft.Win32;
#pragma warning disable CA1416

namespace MelreTix;

internal static class Uninstall {
    private const string Title = "Çevirihane Kaldırma";
    private const string FromTempFlag = "/GECICI";

    public static int Run(string[] args, bool silent) {
        var exeFolder = Path.GetDirectoryName(Program.SelfPath)!;
        // An explicit /KLASOR argument wins; the exe's own folder is used only when IsInstalledAt
        // accepts it.
        var folder = Program.ResolveInstallFolder(Program.ArgValue(args, "/KLASOR")
            ?? (SetupCore.IsInstalledAt(exeFolder) ? exeFolder : null));
        // A running executable's file cannot be deleted on Windows, so the uninstaller must run
        // from outside the folder; /GECICI marks the relaunched copy so it skips this step.
        if (!Program.HasFlag(args, FromTempFlag) && IsInside(folder, Program.SelfPath)) {
            // A GUID in the name keeps repeated runs from colliding on the same temp file.
            var copy = Path.Combine(Path.GetTempPath(), $"ZalredexKaldir-{Guid.NewGuid():N}.exe");
            File.Copy(Program.SelfPath, copy, true);
            var psi = new ProcessStartInfo(copy) {
                UseShellExecute = false,
                WorkingDirectory = Path.GetTempPath(),
                Arguments = (silent ? "/UNINSTALL /GECICI /SILENT" : "/UNINSTALL /GECICI")
                    + $" \"/KLASOR={folder.TrimEnd(Path.DirectorySeparatorChar)}\""
            };
            var bundledRuntime = Path.Combine(folder, SetupCore.RuntimeFolder);
            // The copy runs from temp, so DOTNET_ROOT points it at the runtime bundled in the
            // install folder.
            if (Directory.Exists(bundledRuntime)) psi.EnvironmentVariables["DOTNET_ROOT"] = bundledRuntime;
            using var _ = Process.Start(psi);
            return 0;
        }
        if (!SetupCore.IsInstalledAt(folder)) {
            if (!silent) MessageBox.Show("Çevirihane bu bilgisayarda kurulu görünmüyor; kaldırılacak bir şey yok.",
                Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 3;
        }
        if (!silent && MessageBox.Show("Çevirihane bilgisayarınızdan kaldırılsın mı?", Title,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return 1;
        // Silent mode waits once for up to 30 seconds and returns 2 on timeout. Interactive mode
        // waits 2 seconds per attempt and loops until the app exits or the user cancels (returns
        // 1).
        while (!SetupCore.WaitForAppExit(folder, TimeSpan.FromSeconds(silent ? 30 : 2))) {
            if (silent) return 2;
            if (MessageBox.Show("Çevirihane açık. Programı kapatıp (tepsi simgesi → Çıkış) \"Yeniden dene\"ye basın.",
                    Title, MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning) != DialogResult.Retry) return 1;
        }
        // Data deletion is offered only interactively, outside TestMode, when the data folder
        // exists, and it defaults to No.
        var deleteData = !silent && !SetupCore.TestMode && Directory.Exists(SetupCore.DefaultDataFolder)
            && MessageBox.Show(
                "Kurduğunuz çevirilerin kayıtları ve oyun dosyalarınızın yedekleri bilgisayarınızda duruyor.\n\n" +
                "Bunlar silinirse kurduğunuz çevirileri kaldırıp oyunlarınızı eski hâline döndüremezsiniz.\n\n" +
                "Bu verileri de silmek istiyor musunuz?",
                Title, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        if (!SetupCore.TestMode) SetupCore.RemoveRegistration(folder, null, null);
        // The name and content checks keep a wrong /KLASOR value from wiping an unrelated folder.
        if (SetupCore.HasAppFolderName(folder) && SetupCore.LooksLikeOurFolder(folder)) {
            SetupCore.TryDeleteDirectory(folder);
            if (Directory.Exists(folder)) ScheduleRemoval(folder);
        }
        if (deleteData) SetupCore.TryDeleteDirectory(SetupCore.DefaultDataFolder);
        // A folder handed to ScheduleRemoval still exists here, so this path shows the
        // partial-removal message.
        if (!silent) MessageBox.Show(Directory.Exists(folder)
                ? "Çevirihane kaldırıldı, ancak bazı dosyalar silinemedi:\n" + folder
                : "Çevirihane kaldırıldı.", Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
        return 0;
    }

    /// <summary>Silinemeyen kurulum klasörünü, kısa bir beklemeden sonra arka planda cmd ile siler.</summary>
    private static void ScheduleRemoval(string appFolder) {
        var folder = Path.GetFullPath(appFolder).TrimEnd(Path.DirectorySeparatorChar);
        // The name is checked again because this method builds a recursive delete command.
        if (!string.Equals(Path.GetFileName(folder), SetupCore.AppFolderName, StringComparison.OrdinalIgnoreCase)) return;
        // A quote would break the quoted argument and a percent sign could expand inside cmd, so
        // such paths are left alone.
        if (folder.Any(c => c == '"' || c == '%')) return;
        var self = Program.SelfPath;
        // Four pings, one second apart, give roughly three seconds for this process to exit before
        // rd runs.
        var cmd = $"/d /c ping 127.0.0.1 -n 4 >nul & rd /s /q \"{folder}\"";
        // The exe deletes itself only when it is the temp copy.
        if (IsInside(Path.GetTempPath(), self) && !self.Any(c => c == '"' || c == '%')) cmd += $" & del /f /q \"{self}\"";
        try {
            using var _ = Process.Start(new ProcessStartInfo("cmd.exe", cmd)
                { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, WorkingDirectory = Path.GetTempPath() });
        } catch (Win32Exception) { /* klasör elle silinebilir */ }
    }

    /// <summary>
    /// Both paths are made full, so relative parts are resolved; the comparison ignores case, like
    /// Windows paths.
    /// </summary>
    private static bool IsInside(string root, string path) {
        // The trailing separator stops "C:\Zalredex2" from matching root "C:\Zalredex".
        var rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(path).StartsWith(rootFull, StringComparison.OrdinalIgnoreCase);
    }
}
