/*
 * Installs and removes a per-user Windows desktop program, and finds an existing install.
 * InstallFiles checks the target folder name, unpacks the zip payload into a sibling staging
 * folder through Extract, and tests the payload's runtime needs with RuntimeSatisfies and
 * GlobalRuntimeAvailable. It then swaps staging into place, either as a whole folder or entry by
 * entry with Rollback on failure. Other helpers validate folders, measure free space and payload
 * size, and watch or start the program's processes. WriteUninstallEntry records the install under
 * the per-user uninstall key, and RemoveRegistration deletes only registry entries and shortcuts
 * whose values point into the given folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Globalization;
using Microsoft.Win32;

namespace MelreTix
{
    /// <summary>
    /// Kurucunun ve kaldırıcının ortak, Windows arayüzü olmadan test edilebilen çekirdeği.
    /// Dosyaları kurar, Windows ile tanıştırır ve kurulu sürümü bulur.
    ///
    /// Sürüm metnini bilmez: onu çağıran taraf verir.
    /// </summary>
    internal static class SetupCore
    {
        /// <summary>
        /// Executable name. Its presence marks a folder as an install in IsInstalledAt and
        /// LooksLikeOurFolder, and its name without the extension is the process name
        /// RunningInstances looks for.
        /// </summary>
        public const string AppExe = "Zalredex.exe";
        /// <summary>
        /// Uninstaller file name. WriteUninstallEntry builds the uninstall commands from it, and
        /// LooksLikeOurFolder accepts a folder that holds it.
        /// </summary>
        public const string UninstallerExe = "ZalredexKaldir.exe";
        /// <summary>
        /// Name of the bundled runtime subfolder. When a payload lacks it, InstallFiles may keep
        /// the installed one through SwapKeepingRuntime.
        /// </summary>
        public const string RuntimeFolder = "runtime";
        /// <summary>
        /// RequiredRuntimeVersion reads this file to find the desktop framework version the program
        /// needs.
        /// </summary>
        public const string RuntimeConfig = "Zalredex.runtimeconfig.json";
        /// <summary>
        /// Per-user uninstall key. WriteUninstallEntry writes it, and FindExistingInstall reads
        /// InstallLocation from it.
        /// </summary>
        public const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Zalredex";
        /// <summary>
        /// Uninstall key of an earlier installer. WriteUninstallEntry always deletes it;
        /// RemoveRegistration deletes it only when it points into the folder being removed.
        /// </summary>
        public const string LegacyInnoUninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{8F3A2B1C-4D5E-6F70-8192-A3B4C5D6E7F8}_is1";

        /// <summary>
        /// Required last segment of every install folder, compared without regard to letter case by
        /// HasAppFolderName and ResolveChosenFolder. It is also the value name checked under the
        /// Run key.
        /// </summary>
        public const string AppFolderName = "Zalredex";

        public static string TestFolder
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// In test mode FindExistingInstall skips the registry, and LaunchApp writes a marker file
        /// instead of starting the program.
        /// </summary>
        public static bool TestMode => TestFolder != null;

        /// <summary>Çalışan programın ve kaldırıcının kurulduğu yer. Test kipinde geçici bir klasördür.</summary>
        public static string DefaultAppFolder { get; } = TestFolder
           ?? Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Programs", AppFolderName);

        /// <summary>Zalredex'nin kendi verileri.</summary>
        public static string DefaultDataFolder { get; } = Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Zalredex");

        /// <summary>
        /// Eight hex characters from a new GUID. They give staging, backup and write-probe names a
        /// suffix that is unlikely to collide with leftovers from an earlier run.
        /// </summary>
        static string ShortId() => System.Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>
        /// Adds the \\?\ prefix so that Windows file calls accept long paths. Paths under 240
        /// characters are returned unchanged, as are paths that already start with two backslashes
        /// (UNC paths or already prefixed ones).
        /// </summary>
        internal static string LongPath(string path)
        {
            if (path.Length < 240 || path.StartsWith(@"\\", System.StringComparison.Ordinal))
            {
                return path;
            }

            // Only the absolute drive-letter form gets the prefix. Example: a 250-character C:\...
            // path becomes \\?\C:\..., while a 250-character D:foo path passes through as it is.
            if (path.Length < 3 || path[1] != ':' || path[2] != '\\')
            {
                return path;
            }

            return @"\\?\" + path;
        }

        // --------------------------- dosyaları kurma -----------------------------

        /// <summary>Gömülü zip içindeki programı klasöre çıkarır. İlerlemeyi yüzde olarak bildirir.</summary>
        public static void Extract(Stream zip, string destination, IProgress<int> progress = null)
        {
            // leaveOpen keeps the caller's stream open after extraction, so the same stream can
            // also be measured by PayloadInstalledBytes.
            using var archive = new ZipArchive(zip, ZipArchiveMode.Read, leaveOpen: true);
            // The trailing separator is trimmed and then added back once. This keeps the prefix
            // check from accepting a sibling such as C:\x\Zalredex2 when the destination is
            // C:\x\Zalredex.
            var destinationFull = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar);
            var destinationPrefix = destinationFull + Path.DirectorySeparatorChar;
            // The folder is created first, so an archive with no entries still leaves an existing,
            // empty destination.
            System.IO.Directory.CreateDirectory(destinationPrefix);
            var total = archive.Entries.Count;
            var done = 0;
            foreach (var entry in archive.Entries)
            {
                // Zip içindeki yolun klasörün dışına çıkmasını engelle (zip slip).
                var relative = entry.FullName.Replace('\\', '/');
                // Empty names, names rooted at a slash and names containing a colon (such as drive
                // letters) are rejected before any path is built.
                if (relative.Length == 0 || relative[0] == '/' || relative.Any(c => c == ':'))
                {
                    throw new InvalidDataException("Kurulum paketinde geçersiz yol: " + entry.FullName);
                }

                // Combining with the prefix and then normalizing collapses any .. segments. An
                // entry such as a/../../x therefore resolves outside the prefix and fails the
                // check below.
                var target = Path.GetFullPath(Path.Combine(destinationPrefix, relative));
                if (!target.StartsWith(destinationPrefix, System.StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("Kurulum paketinde klasör dışına çıkan yol: " + entry.FullName);
                }

                // A trailing slash marks a directory entry in a zip, so such an entry only creates
                // its folder.
                if (relative[relative.Length - 1] == '/')
                {
                    System.IO.Directory.CreateDirectory(LongPath(target));
                }
                else
                {
                    // The parent folder is created for every file, because an archive need not
                    // list its directories as separate entries. Existing files are overwritten.
                    System.IO.Directory.CreateDirectory(LongPath(Path.GetDirectoryName(target)));
                    entry.ExtractToFile(LongPath(target), overwrite: true);
                }

                done++;
                // Progress counts entries, not bytes. With 3 entries, integer division gives the
                // reports 33, 66 and 100.
                progress?.Report(total == 0 ? 100 : done * 100 / total);
            }
        }

        /// <summary>
        /// Dosyaları <paramref name="appFolder"/> içine kurar. Klasörün adı Zalredex olmalıdır.
        /// </summary>
        public static SetupResult InstallFiles(Stream zip, string appFolder, IProgress<int> progress = null)
        {
            // Kurulum klasörü her zaman adı Zalredex olan bir klasör olmalı.
            if (!HasAppFolderName(appFolder))
            {
                return SetupResult.Fail("Kurulum yalnız adı Zalredex olan bir klasöre yapılır: " + appFolder);
            }

            // The trimmed full path yields a parent and a name even when appFolder ends in a
            // separator. Staging and backup folders are siblings on that same parent, so each
            // Directory.Move stays on one volume.
            var trimmed = Path.GetFullPath(appFolder).TrimEnd(Path.DirectorySeparatorChar);
            var parent = Path.GetDirectoryName(trimmed);
            var name = Path.GetFileName(trimmed);

            System.IO.Directory.CreateDirectory(parent);
            // Leftover .yeni- and .eski- siblings from an interrupted run are removed before the
            // new ones are named.
            CleanupLeftovers(parent, name);
            var staging = Path.Combine(parent, name + ".yeni-" + ShortId());
            var old = Path.Combine(parent, name + ".eski-" + ShortId());

            try
            {
                // The payload is unpacked into staging, so a failed or partial unpack does not
                // touch the installed folder.
                Extract(zip, staging, progress);
                // A payload without the executable is rejected, and its staging copy is deleted
                // right away instead of waiting for the next CleanupLeftovers.
                if (!File.Exists(Path.Combine(staging, AppExe)))
                {
                    TryDeleteDirectory(staging);
                    return SetupResult.Fail("Kurulum paketi eksik: Zalredex.exe bulunamadı.");
                }
            }
            catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException
                                                  or System.IO.InvalidDataException or System.ArgumentException
                                                  or System.NotSupportedException)
            {
                TryDeleteDirectory(staging);
                return SetupResult.Fail("Dosyalar açılamadı: " + ex.Message);
            }

            // This check runs after extraction. A folder holding unrelated files is not moved or
            // overwritten, and the extracted staging copy is discarded.
            if (!LooksLikeOurFolder(appFolder))
            {
                TryDeleteDirectory(staging);
                return SetupResult.Fail("Kurulum klasörü başka dosyalar içeriyor, üzerine yazılmadı: " + appFolder);
            }

            // The payload may name a required desktop framework but ship no runtime folder. In
            // that case the installed runtime is kept if it meets the version; otherwise a
            // machine-wide runtime must meet it. Example: a payload needing 8.0.1 keeps an
            // installed runtime that holds 8.0.3 frameworks. A payload that bundles a runtime, or
            // names no version, is swapped in whole.
            var payloadRuntime = RequiredRuntimeVersion(staging);
            var keepRuntime = false;
            if (payloadRuntime != null && !System.IO.Directory.Exists(Path.Combine(staging, RuntimeFolder)))
            {
                if (RuntimeSatisfies(Path.Combine(appFolder, RuntimeFolder), payloadRuntime))
                {
                    keepRuntime = true;
                }
                else if (!GlobalRuntimeAvailable(payloadRuntime))
                {
                    TryDeleteDirectory(staging);
                    return SetupResult.Fail("Bu güncelleme paketi .NET çalışma zamanını içermiyor ve bilgisayarda uygun sürüm bulunamadı. " +
                        "Tam kurulum paketini translate-app.example/indir adresinden indirin.");
                }
            }

            // --------------------------------------------------- takas
            if (keepRuntime)
            {
                // Only this path keeps the installed runtime folder. The whole-folder swap below
                // would replace it with the payload, which has no runtime folder.
                return SwapKeepingRuntime(appFolder, staging, old);
            }

            // swapped records that the old tree was moved aside. It decides both the restore on
            // failure and the deletion of the backup on success.
            var swapped = false;
            try
            {
                if (System.IO.Directory.Exists(appFolder))
                {
                    System.IO.Directory.Move(appFolder, old);
                    swapped = true;
                }

                // If this move fails after the old tree was moved aside, appFolder no longer
                // exists, so the catch moves the backup back.
                System.IO.Directory.Move(staging, appFolder);
            }
            catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException)
            {
                // The restore is tried only when the new tree did not land. Errors during the
                // restore are ignored, so the original failure message still reaches the caller.
                if (swapped && !System.IO.Directory.Exists(appFolder))
                {
                    // Yarım kurulu bırakmasın diye eski ağaç geri taşınır.
                    try
                    {
                        System.IO.Directory.Move(old, appFolder);
                    }
                    catch (System.IO.IOException) { }
                    catch (System.UnauthorizedAccessException) { }
                }

                TryDeleteDirectory(staging);
                return SetupResult.Fail("Program dosyaları değiştirilemedi. Çevirihane açıksa kapatıp yeniden deneyin. (" + ex.Message + ")");
            }

            if (swapped)
            {
                // Deleting the backup is best effort. If it fails, the folder stays as a .eski-
                // sibling until the next install's CleanupLeftovers.
                TryDeleteDirectory(old);
            }

            return SetupResult.Ok;
        }

        /// <summary>
        /// Yeni dosyaları yerleştirirken kurulu klasördeki <c>runtime</c> klasörünü yerinde bırakır.
        /// Takas girdi girdi yapılır; bir adım başarısız olursa yapılan taşımalar geri alınır.
        /// </summary>
        private static SetupResult SwapKeepingRuntime(string appFolder, string staging, string old)
        {
            // restores lists installed entries parked in the backup folder, and placed lists
            // payload entries moved in. Each pair is (original location, new location), the form
            // Rollback undoes.
            var restores = new List<(string from, string to)>();
            var placed = new List<(string from, string to)>();
            try
            {
                // Every entry except the runtime folder is parked in the backup folder first, so
                // the new entries can take the same names without collisions.
                System.IO.Directory.CreateDirectory(old);
                foreach (var entry in System.IO.Directory.GetFileSystemEntries(appFolder))
                {
                    var name = Path.GetFileName(entry);
                    if (!string.Equals(name, RuntimeFolder, System.StringComparison.OrdinalIgnoreCase))
                    {
                        var parked = Path.Combine(old, name);
                        MoveEntry(entry, parked);
                        restores.Add((entry, parked));
                    }
                }

                // This path runs only when staging has no runtime folder, so no payload entry
                // collides with the kept runtime.
                foreach (var entry in System.IO.Directory.GetFileSystemEntries(staging))
                {
                    var target = Path.Combine(appFolder, Path.GetFileName(entry));
                    MoveEntry(entry, target);
                    placed.Add((entry, target));
                }
            }
            catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException)
            {
                // Yarım takas geri alınır; kurulum önceki sürümde kalır ve yeniden denenebilir.
                Rollback(placed);
                // Parked entries are restored only after the payload entries have been moved back
                // out, which frees the names they return to.
                Rollback(restores);
                TryDeleteDirectory(staging);
                TryDeleteDirectory(old);
                return SetupResult.Fail("Program dosyaları değiştirilemedi. Çevirihane açıksa kapatıp yeniden deneyin. (" + ex.Message + ")");
            }

            // On success, the emptied staging folder and the backup holding the old entries are
            // both removed, best effort.
            TryDeleteDirectory(staging);
            TryDeleteDirectory(old);
            return SetupResult.Ok;
        }

        /// <summary>
        /// Moves either a directory or a file, so the swap and Rollback can treat every folder
        /// entry the same way. A source that is not a directory goes to File.Move.
        /// </summary>
        private static void MoveEntry(string from, string to)
        {
            if (System.IO.Directory.Exists(from))
            {
                System.IO.Directory.Move(from, to);
            }
            else
            {
                File.Move(from, to);
            }
        }

        /// <summary>Klasör yoksa, boşsa ya da içinde programın (veya eski Inno kaldırıcısının) dosyası varsa bizimdir.</summary>
        public static bool LooksLikeOurFolder(string appFolder)
        {
            // A folder that does not exist yet can be created for the install.
            if (!System.IO.Directory.Exists(appFolder))
            {
                return true;
            }

            if (File.Exists(Path.Combine(appFolder, AppExe)) || File.Exists(Path.Combine(appFolder, UninstallerExe)))
            {
                return true;
            }

            // A folder holding the earlier installer's uninstaller also counts, so an older
            // installation can be replaced.
            if (File.Exists(Path.Combine(appFolder, "unins000.exe")))
            {
                return true;
            }

            // Otherwise only an empty folder qualifies. A single unrelated file or subfolder makes
            // the folder foreign.
            return !System.IO.Directory.EnumerateFileSystemEntries(appFolder).Any();
        }

        /// <summary>Yarıda kalmış önceki kurulumlardan kalan geçici klasörleri siler.</summary>
        internal static void CleanupLeftovers(string parent, string name)
        {
            if (!System.IO.Directory.Exists(parent))
            {
                return;
            }

            // The wildcard narrows the listing. The prefix test then leaves other dotted siblings,
            // such as a name.backup folder, untouched.
            foreach (var dir in System.IO.Directory.EnumerateDirectories(parent, name + ".*"))
            {
                var dirName = Path.GetFileName(dir);
                if (dirName.StartsWith(name + ".yeni-", System.StringComparison.OrdinalIgnoreCase)
                    || dirName.StartsWith(name + ".eski-", System.StringComparison.OrdinalIgnoreCase))
                {
                    TryDeleteDirectory(dir);
                }
            }
        }

        /// <summary>Klasörü silmeyi birkaç kez dener; silinemezse sessizce bırakır.</summary>
        public static void TryDeleteDirectory(string path)
        {
            // Up to three tries with a 300 ms pause after each failure, so about 0.9 s at most. A
            // missing folder or a successful delete ends the loop at once.
            for (var attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    if (System.IO.Directory.Exists(path))
                    {
                        // The recursive delete goes through LongPath so that deep trees can be
                        // removed.
                        System.IO.Directory.Delete(LongPath(path), true);
                    }
                }
                catch (System.IO.IOException)
                {
                    System.Threading.Thread.Sleep(300);
                    continue;
                }
                catch (System.UnauthorizedAccessException)
                {
                    System.Threading.Thread.Sleep(300);
                    continue;
                }

                break;
            }
        }

        /// <summary>Kurulu programın klasörünü bulur.</summary>
        /// <returns>Bulunamazsa null</returns>
        public static string FindExistingInstall()
        {
            if (!TestMode)
            {
                try
                {
                    // The key is opened read-only. A missing key gives a null location, which
                    // falls through to the default folder.
                    using var key = Registry.CurrentUser.OpenSubKey(UninstallKey);
                    var location = key?.GetValue("InstallLocation") as string;
                    // A registry location is used only if it still has the Zalredex name and
                    // contains the executable; a stale entry falls through to the default folder.
                    if (location != null && IsInstalledAt(location))
                    {
                        return location;
                    }
                }
                catch (System.Exception ex) when (ex is System.Security.SecurityException
                    or System.IO.IOException or System.UnauthorizedAccessException)
                {
                    // Kayıt defteri okunamıyorsa yalnız sabit yol denetimi kalır; en kötü durumda ilk kurulum sanılır.
                }
            }

            // Fallback: the per-user default folder counts only if it holds the executable.
            return IsInstalledAt(DefaultAppFolder) ? DefaultAppFolder : null;
        }

        /// <summary>
        /// Accepts only absolute paths whose last segment equals the app folder name in any letter
        /// case. Empty, whitespace, relative or malformed input yields false instead of an
        /// exception.
        /// </summary>
        public static bool HasAppFolderName(string folder)
        {
            if (string.IsNullOrWhiteSpace(folder)) return false;
            try
            {
                // Göreli yol o anki dizine göre çözülürdü; kabul edilmez.
                if (!Path.IsPathRooted(folder)) return false;

                // Both separator kinds are trimmed so C:\a\Zalredex\ and C:\a\Zalredex/ both yield
                // the name Zalredex.
                return string.Equals(
                    Path.GetFileName(Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)),
                    AppFolderName, System.StringComparison.OrdinalIgnoreCase);
            }
            catch (System.Exception ex) when (ex is System.ArgumentException or System.NotSupportedException or System.IO.PathTooLongException)
            {
                return false;
            }
        }

        /// <summary>
        /// An install is a correctly named folder that holds the executable. The name check also
        /// rules out relative paths before File.Exists runs.
        /// </summary>
        public static bool IsInstalledAt(string folder)
        {
            if (!HasAppFolderName(folder)) return false;
            try
            {
                return File.Exists(Path.Combine(folder, AppExe));
            }
            catch (System.ArgumentException)
            {
                return false;
            }
        }

        /// <summary>Seçilen klasörün adı Zalredex değilse kurulum onun içindeki Zalredex klasörüne yapılır.</summary>
        public static string ResolveChosenFolder(string chosen)
        {
            var full = Path.GetFullPath(chosen).TrimEnd(Path.DirectorySeparatorChar);
            // Trimming a drive root leaves "D:", which is drive-relative. The separator is
            // restored so the result is D:\Zalredex rather than D:Zalredex.
            if (full.Length == 2 && full[1] == ':') full += Path.DirectorySeparatorChar;

            // Examples: C:\Apps\Zalredex\ stays C:\Apps\Zalredex, and C:\Apps becomes
            // C:\Apps\Zalredex. The name comparison ignores letter case.
            return string.Equals(Path.GetFileName(full), AppFolderName, System.StringComparison.OrdinalIgnoreCase)
                ? full
                : Path.Combine(full, AppFolderName);
        }

        // --------------------------- kurulum denetimi -----------------------------

        /// <returns>Sorun yoksa boş, yoksa kullanıcıya gösterilecek Türkçe açıklama</returns>
        public static string ValidateInstallFolder(string folder, long requiredBytes)
        {
            // Checks run in order and the first failure is returned as a message for the user.
            // null means the folder passed every check.
            string full;
            try
            {
                full = Path.GetFullPath(folder);
            }
            catch (System.Exception ex) when (ex is System.ArgumentException or System.NotSupportedException or System.IO.PathTooLongException)
            {
                return "Bu klasör adı kullanılamıyor; başka bir klasör seçin.";
            }

            // Two leading backslashes after normalization mean a UNC share or a \\?\ path, and
            // both are refused.
            if (full.StartsWith(@"\\", System.StringComparison.Ordinal))
            {
                return "Ağ konumuna kurulamaz; bu bilgisayarda bir klasör seçin.";
            }

            if (!LooksLikeOurFolder(full))
            {
                return "Bu klasörde başka dosyalar var; boş bir klasör seçin.";
            }

            // The folder itself may not exist yet, so write access is tested on its nearest
            // existing ancestor. Example: for D:\new\Zalredex with only D:\ present, the probe
            // goes into D:\.
            var existing = full;
            while (!System.IO.Directory.Exists(existing))
            {
                var parent = Path.GetDirectoryName(existing);
                // Climbing past a root that does not exist makes GetDirectoryName return null,
                // which means the drive itself is missing.
                if (string.IsNullOrEmpty(parent))
                {
                    return "Bu sürücü bulunamadı.";
                }
                existing = parent;
            }

            // A uniquely named empty file is written and deleted at once. Any failure is read as
            // missing write permission.
            var probe = Path.Combine(existing, ".zalredex-yazma-" + ShortId());
            try
            {
                File.WriteAllText(probe, string.Empty);
                File.Delete(probe);
            }
            catch (System.Exception ex) when (ex is System.IO.IOException || ex is System.UnauthorizedAccessException || ex is System.Security.SecurityException)
            {
                return "Bu klasöre yazma izniniz yok; başka bir klasör seçin.";
            }

            var freeBytes = FreeBytes(full);
            // Keeps a 50 MiB margin on top of the payload size. Example: a 200 MiB payload needs
            // at least 262,144,000 free bytes (250 MiB). An unknown free amount (-1) or an unknown
            // payload size (0) skips the check.
            if (freeBytes >= 0 && requiredBytes > 0 && freeBytes < requiredBytes + 50L * 1024 * 1024) return "Bu sürücüde yeterli boş alan yok; başka bir sürücü seçin.";

            return null;
        }

        /// <summary>Klasörün bulunduğu sürücüdeki boş alan.</summary>
        /// <returns>Sağlanamıyorsa negatif</returns>
        public static long FreeBytes(string folder)
        {
            try
            {
                // -1 on failure tells ValidateInstallFolder to skip the space check instead of
                // failing.
                var root = Path.GetPathRoot(Path.GetFullPath(folder));
                return string.IsNullOrEmpty(root) ? -1 : new DriveInfo(root).AvailableFreeSpace;
            }
            catch (System.Exception ex) when (ex is System.ArgumentException or System.IO.IOException or System.UnauthorizedAccessException)
            {
                return -1;
            }
        }

        /// <summary>Paketteki dosyaların açıldıktan sonraki toplam boyutu.</summary>
        /// <returns>Okunamıyorsa 0</returns>
        public static long PayloadInstalledBytes(Stream zip)
        {
            try
            {
                // The stream is rewound before and after reading, so later readers start at the
                // beginning. A stream that cannot seek is left where reading ended.
                if (zip.CanSeek) zip.Position = 0;
                using var archive = new ZipArchive(zip, ZipArchiveMode.Read, leaveOpen: true);
                // Length is each entry's uncompressed size, so the total estimates disk use after
                // extraction, not the archive size.
                return archive.Entries.Sum(e => e.Length);
            }
            catch (System.Exception ex) when (ex is System.IO.IOException or System.IO.InvalidDataException or System.NotSupportedException)
            {
                // 0 makes ValidateInstallFolder skip the free-space check.
                return 0;
            }
            finally
            {
                if (zip.CanSeek) zip.Position = 0;
            }
        }

        // --------------------------- çalışma zamanı -----------------------------

        /// <summary>Programın runtimeconfig dosyasında istediği Microsoft.WindowsDesktop.App sürümü.</summary>
        /// <returns>Belirtilmiyorsa null</returns>
        internal static System.Version RequiredRuntimeVersion(string folder)
        {
            var config = Path.Combine(folder, RuntimeConfig);
            if (!File.Exists(config))
            {
                return null;
            }

            // The pattern needs the desktop framework name followed directly by its version
            // property, and takes only a three-part numeric version. A different property order
            // yields null. The one-second timeout bounds matching time. Example: "8.0.1" parses to
            // Version 8.0.1.
            var match = Regex.Match(File.ReadAllText(config),
                "\"name\"\\s*:\\s*\"Microsoft\\.WindowsDesktop\\.App\"\\s*,\\s*" +
                "\"version\"\\s*:\\s*\"(?<v>[0-9]+\\.[0-9]+\\.[0-9]+)",
                RegexOptions.CultureInvariant, System.TimeSpan.FromSeconds(1));
            return match.Success && System.Version.TryParse(match.Groups["v"].Value, out var version) ? version : null;
        }

        /// <summary><paramref name="dotnetRoot"/> altında <c>host\fxr</c> içinde bir <c>hostfxr.dll</c> ile
        /// <c>shared\Microsoft.NETCore.App</c> ve <c>shared\Microsoft.WindowsDesktop.App</c> altında
        /// istenen ana sürümden, istenenden eski olmayan birer çatı var mı.</summary>
        internal static bool RuntimeSatisfies(string dotnetRoot, System.Version required)
        {
            try
            {
                // A runtime root is usable only if some host\fxr subfolder holds hostfxr.dll and
                // both frameworks below pass the same version test.
                var hostFxr = Path.Combine(dotnetRoot, "host", "fxr");
                if (!System.IO.Directory.Exists(hostFxr) ||
                    !System.IO.Directory.EnumerateDirectories(hostFxr).Any(d => File.Exists(Path.Combine(d, "hostfxr.dll"))))
                {
                    return false;
                }

                return HasFramework(dotnetRoot, "Microsoft.NETCore.App", required)
                    && HasFramework(dotnetRoot, "Microsoft.WindowsDesktop.App", required);
            }
            catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>
        /// Checks version-named subfolders. Names that are not plain numeric versions, such as
        /// preview tags, are ignored. A match needs the same major version and a version no lower
        /// than required. Example: for 8.0.1, the folder 8.0.5 matches, 8.0.0 does not, and 9.0.0
        /// does not because the major version differs.
        /// </summary>
        static bool HasFramework(string dotnetRoot, string name, System.Version required)
        {
            var dir = Path.Combine(dotnetRoot, "shared", name);
            if (!System.IO.Directory.Exists(dir))
            {
                return false;
            }

            return System.IO.Directory.EnumerateDirectories(dir)
                .Select(Path.GetFileName)
                .Select(v => System.Version.TryParse(v, out var parsed) ? parsed : null)
                .Any(v => v != null && v.Major == required.Major && v >= required);
        }

        /// <summary>
        /// Settable check for a machine-wide runtime. InstallFiles calls it through this property,
        /// so assigning another function replaces the Program Files probe.
        /// </summary>
        internal static System.Func<System.Version, bool> GlobalRuntimeAvailable { get; set; }
            = DefaultGlobalRuntimeAvailable;

        private static bool DefaultGlobalRuntimeAvailable(System.Version required)
        {
            // ProgramW6432 gives the 64-bit Program Files folder even to a 32-bit process. When it
            // is absent, the process's own Program Files folder is used.
            var programFiles = System.Environment.GetEnvironmentVariable("ProgramW6432");
            if (string.IsNullOrEmpty(programFiles))
            {
                programFiles = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles);
            }
            return RuntimeSatisfies(Path.Combine(programFiles, "dotnet"), required);
        }

        // --------------------------- çalışan program -----------------------------

        /// <summary>Bu oturumda, bu klasörden çalışan program örnekleri. Yolu okunamayan örnekler de sayılır.</summary>
        public static IReadOnlyList<Process> RunningInstances(string appFolder)
        {
            // The trailing separator stops a process in a sibling folder like Zalredex2 from
            // matching.
            var prefix = Path.GetFullPath(appFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Each Process kept in the result is handed to the caller, who must dispose it. Each
            // rejected one is disposed here.
            var result = new List<Process>();
            int session;
            using (var current = Process.GetCurrentProcess())
            {
                // Only the current session counts, so instances run in other sessions are ignored.
                session = current.SessionId;
            }

            // Processes are found by executable name without the .exe extension.
            foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(AppExe)))
            {
                int processSession;
                try
                {
                    // A process that exits between listing and inspection throws here and is
                    // skipped.
                    processSession = process.SessionId;
                }
                catch (System.InvalidOperationException)
                {
                    process.Dispose();
                    continue;
                }

                if (processSession != session)
                {
                    process.Dispose();
                    continue;
                }

                string path = null;
                try
                {
                    // Reading the module path can fail with access or process errors, and the path
                    // then stays null.
                    path = process.MainModule?.FileName;
                }
                catch (System.Exception ex) when (ex is System.ComponentModel.Win32Exception or System.InvalidOperationException)
                {
                }

                // A process whose path cannot be read counts as running from this folder.
                if (path == null || path.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase))
                {
                    result.Add(process);
                }
                else
                {
                    process.Dispose();
                }
            }

            return result;
        }

        /// <returns>Program süre dolmadan kapandıysa true</returns>
        public static bool WaitForAppExit(string appFolder, System.TimeSpan timeout)
        {
            // Polls every 500 ms against a UTC deadline and checks at least once, even with a zero
            // timeout. Returns true as soon as a poll finds no instance, and false once the
            // deadline has passed with some still running. Example: a 2 s timeout allows about
            // five checks.
            var deadline = System.DateTime.UtcNow + timeout;
            while (true)
            {
                var running = RunningInstances(appFolder);
                var anyRunning = running.Count > 0;
                foreach (var process in running)
                {
                    // Only the count matters, so the handles are released at once.
                    process.Dispose();
                }

                if (!anyRunning)
                {
                    return true;
                }

                if (System.DateTime.UtcNow >= deadline)
                {
                    return false;
                }

                System.Threading.Thread.Sleep(500);
            }
        }

        /// <summary>Programın kendi kaydını (ve istenirse masaüstü kısayolunu) yapmasını sağlar.</summary>
        public static void RunAppRegistration(string appFolder, bool desktopShortcut)
        {
            // The program performs its own registration when given command-line switches; the
            // second switch also requests a desktop shortcut.
            var startInfo = new ProcessStartInfo(Path.Combine(appFolder, AppExe))
            {
                UseShellExecute = false,
                WorkingDirectory = appFolder,
            };
            startInfo.Arguments = desktopShortcut ? "--kayit --masaustu" : "--kayit";
            using (var process = Process.Start(startInfo))
            {
                // A null Process means no new process was started, so there is nothing to wait
                // for.
                if (process == null)
                {
                    return;
                }

                // Waits at most 20 seconds and returns afterwards whether or not the process
                // ended. Its exit code is not read.
                process.WaitForExit(20000);
            }
        }

        public static void LaunchApp(string appFolder, bool minimized = false)
        {
            // A missing executable makes the call a silent no-op.
            var exe = Path.Combine(appFolder, AppExe);
            if (!File.Exists(exe))
            {
                return;
            }

            if (TestMode)
            {
                // Test mode records the path it would have launched in a marker file instead of
                // starting a process.
                File.WriteAllText(Path.Combine(appFolder, "baslatilacakti.txt"), exe);
                return;
            }

            // Shell execution starts the program on its own. The using block only releases the
            // handle and does not wait.
            var startInfo = new ProcessStartInfo(exe)
            {
                UseShellExecute = true,
                WorkingDirectory = appFolder,
            };
            if (minimized)
            {
                startInfo.Arguments = "--minimized";
            }

            using (Process.Start(startInfo))
            {
            }
        }

        // --------------------------- Windows'a bildirme -----------------------------

        public static void WriteUninstallEntry(string appFolder, string version)
        {
            // Size is summed over all files under the folder and converted to KiB by integer
            // division; an IOException during the walk leaves it at 0. Example: 157,286,400 bytes
            // gives 153,600.
            var exe = Path.Combine(appFolder, AppExe);
            var uninstaller = Path.Combine(appFolder, UninstallerExe);
            long sizeKb = 0;
            try
            {
                sizeKb = new DirectoryInfo(appFolder).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length) / 1024;
            }
            catch (System.IO.IOException)
            {
            }

            // CreateSubKey opens the key if it already exists, so writing again after an update
            // overwrites the values in place.
            using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey))
            {
                key.SetValue("DisplayName", "Çevirihane");
                key.SetValue("DisplayVersion", version);
                key.SetValue("Publisher", "Çevirihane");
                key.SetValue("DisplayIcon", exe + ",0");
                key.SetValue("InstallLocation", appFolder);
                key.SetValue("URLInfoAbout", "https://translate-app.example");
                key.SetValue("HelpLink", "https://translate-app.example/indir");
                // The quotes keep a folder path with spaces as a single command. The quiet form
                // adds /SILENT.
                key.SetValue("UninstallString", "\"" + uninstaller + "\" /UNINSTALL");
                key.SetValue("QuietUninstallString", "\"" + uninstaller + "\" /UNINSTALL /SILENT");
                // EstimatedSize is a DWORD, so the KiB count is clamped to int.MaxValue before the
                // cast.
                key.SetValue("EstimatedSize", (int)System.Math.Min(sizeKb, int.MaxValue), RegistryValueKind.DWord);
                // NoModify and NoRepair set to 1 leave only the uninstall action in the Windows
                // program list.
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                // The earlier installer's key is removed so the program is not listed twice. false
                // makes a missing key a no-op.
                Registry.CurrentUser.DeleteSubKeyTree(LegacyInnoUninstallKey, false);
            }
        }

        /// <summary>Yalnız bu klasöre işaret eden kayıt defteri girdilerini ve kısayolları kaldırır.</summary>
        public static void RemoveRegistration(string appFolder, RegistryKey hive = null, string[] shortcutFolders = null)
        {
            // The hive and the shortcut folders can be passed in. By default the current user's
            // hive, the Start Menu Programs folder and the desktop are used.
            if (hive == null)
            {
                hive = Registry.CurrentUser;
            }

            // The trailing separator keeps C:\x\Zalredex from matching values that point into
            // C:\x\Zalredex2.
            var root = Path.GetFullPath(appFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

            // A value belongs here if it contains the folder root anywhere, ignoring case. A
            // quoted command such as "C:\x\Zalredex\app.exe" --arg therefore matches too.
            bool PointsHere(string value) => !string.IsNullOrEmpty(value)
                && CultureInfo.InvariantCulture.CompareInfo.IndexOf(value, root, CompareOptions.IgnoreCase) >= 0;

            // InstallLocation goes through FolderValue, which adds a separator, so a stored
            // C:\x\Zalredex without one still matches.
            DeleteKeyIf(hive, UninstallKey,
                key => PointsHere(FolderValue(key, "InstallLocation")) || PointsHere(key.GetValue("UninstallString") as string));
            DeleteKeyIf(hive, LegacyInnoUninstallKey,
                key => PointsHere(FolderValue(key, "InstallLocation")) || PointsHere(key.GetValue("UninstallString") as string));
            // The protocol key is judged by the default value of its open command.
            DeleteKeyIf(hive, @"Software\Classes\zalredex", key =>
            {
                using (var command = key.OpenSubKey(@"shell\open\command"))
                {
                    return PointsHere(command?.GetValue(string.Empty) as string);
                }
            });
            DeleteKeyIf(hive, @"Software\Classes\AppUserModelId\Zalredex.Desktop",
                key => PointsHere(key.GetValue("IconUri") as string));

            // The Run key is opened writable. Only the value named after the app folder is
            // removed, and only if it points here.
            using (var run = hive.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
            {
                if (PointsHere(run?.GetValue(AppFolderName) as string))
                {
                    run.DeleteValue(AppFolderName, false);
                }
            }

            if (shortcutFolders == null)
            {
                shortcutFolders = new[]
                {
                    Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.StartMenu), "Programs"),
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory),
                };
            }

            // Only shortcuts with this fixed file name are checked, and each is deleted only when
            // its target lies in this folder. A target that cannot be read leaves the shortcut in
            // place, and a failure on one shortcut does not stop the next.
            foreach (var shortcut in shortcutFolders.Select(folder => Path.Combine(folder, "Çevirihane.lnk")))
            {
                try
                {
                    if (File.Exists(shortcut) && PointsHere(ShortcutTarget(shortcut)))
                    {
                        File.Delete(shortcut);
                    }
                }
                catch (System.IO.IOException) { }
                catch (System.UnauthorizedAccessException) { }
            }
        }

        /// <summary>
        /// The key is read and closed before its tree is deleted. Access and I/O errors leave the
        /// key as it is.
        /// </summary>
        private static void DeleteKeyIf(RegistryKey hive, string path, System.Func<RegistryKey, bool> belongs)
        {
            try
            {
                bool matches;
                using (var key = hive.OpenSubKey(path))
                {
                    if (key == null)
                    {
                        return;
                    }

                    matches = belongs(key);
                }

                if (matches)
                {
                    hive.DeleteSubKeyTree(path, false);
                }
            }
            catch (System.Exception ex) when (ex is System.Security.SecurityException or System.UnauthorizedAccessException or System.IO.IOException)
            {
            }
        }

        /// <returns>Okunamıyorsa null</returns>
        internal static string ShortcutTarget(string shortcutPath)
        {
            try
            {
                // Reads the shortcut target through the WScript.Shell COM object by late binding:
                // CreateShortcut on an existing .lnk loads it, and TargetPath returns its target.
                // Returns null when the ProgID is not registered or a call fails.
                var shellType = System.Type.GetTypeFromProgID("WScript.Shell");
                if (shellType == null)
                {
                    return null;
                }

                var shell = System.Activator.CreateInstance(shellType);
                try
                {
                    var shortcut = shellType.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod,
                        null, shell, new object[] { shortcutPath }, CultureInfo.InvariantCulture);
                    return shortcut?.GetType().InvokeMember("TargetPath", System.Reflection.BindingFlags.GetProperty,
                        null, shortcut, null, CultureInfo.InvariantCulture) as string;
                }
                finally
                {
                    // The shell object is released explicitly, so the COM reference is freed even
                    // when a call throws.
                    if (shell != null && System.Runtime.InteropServices.Marshal.IsComObject(shell))
                    {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(shell);
                    }
                }
            }
            catch (System.Exception ex) when (ex is System.Runtime.InteropServices.COMException
                or System.Reflection.TargetInvocationException or System.MissingMethodException
                or System.UnauthorizedAccessException)
            {
                return null;
            }
        }

        /// <summary>Kayıt defterindeki klasör değerini sonunda tek bir ayraçla döndürür.</summary>
        internal static string FolderValue(RegistryKey key, string name)
        {
            // Example: C:\x\Zalredex and C:\x\Zalredex\ both become C:\x\Zalredex\. A missing or
            // non-string value yields a lone separator, which contains no folder root.
            return (key.GetValue(name) as string ?? string.Empty).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        }

        internal static void Rollback(List<(string from, string to)> moves)
        {
            // Moves are undone last to first, each from its new location back to its original one.
            // A failing move is skipped so the rest are still tried.
            for (var i = moves.Count - 1; i >= 0; i--)
            {
                try
                {
                    MoveEntry(moves[i].to, moves[i].from);
                }
                catch (System.IO.IOException) { }
                catch (System.UnauthorizedAccessException) { }
            }
        }
    }
}
