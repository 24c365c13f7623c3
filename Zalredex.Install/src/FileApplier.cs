/*
 * Moves staged files into a target tree. Each backup, created directory and write is recorded in
 * an InstallJournal, and the same journal is later replayed backwards to undo the install. Apply
 * copies any file it would overwrite to a backup with its SHA-256, records new directories and the
 * staged file's hash, and only then moves the file. An IO, access or cancellation error during
 * Apply triggers a rollback from the journal file. RollbackDetailed restores backups or deletes
 * added files, and it removes installer-made directories only when no file failed. IsSafeRelative
 * and IsInside screen journal-derived paths before files are restored, deleted or removed.
 */
namespace Zalredex.Install;

using System.Buffers;
using System.Security.Cryptography;

/// <summary>Hazırlanmış dosyaları hedefe yedek alarak ve geri alınabilir biçimde uygular.</summary>
public sealed class FileApplier
{
    /// <summary>
    /// Optional sink for a 0..1 completion fraction, reported once per moved file.
    /// </summary>
    private readonly IProgress<double>? _progress;
    public FileApplier(IProgress<double>? progress = null) { _progress = progress; }

    /// <summary>
    /// Hazırlanmış çevirileri yedek alarak <c>targetRoot</c>'a yazar.
    /// </summary>
    public ApplyResult Apply(string stagingRoot, string targetRoot, string backupRoot, InstallJournal journal,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(stagingRoot);
        ArgumentException.ThrowIfNullOrWhiteSpace(targetRoot);
        ArgumentNullException.ThrowIfNull(journal);

        // The list is built before any file is moved, so moving files out of staging cannot
        // disturb the enumeration. Its count is also the progress denominator.
        var files = Directory.EnumerateFiles(stagingRoot, "*", SearchOption.AllDirectories).ToList();
        int written = 0, backedUp = 0;
        try
        {
            Directory.CreateDirectory(backupRoot);
            for (int i = 0; i < files.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                string src = files[i];
                string rel = Path.GetRelativePath(stagingRoot, src);
                string dst = Path.Combine(targetRoot, rel);

                if (File.Exists(dst))                       // önce yedek
                {
                    // A fresh GUID name keeps backups of the same relative path from colliding.
                    // CopyDurably opens the backup with CreateNew, which fails on an existing
                    // name.
                    string backup = Path.Combine(backupRoot, Guid.NewGuid().ToString("N") + ".bak");
                    string backupHash = CopyDurably(dst, backup);
                    // The backup is recorded before the target is overwritten, so a rollback after
                    // a failed move can still restore the original.
                    journal.RecordBackup(rel, backup, backupHash);
                    backedUp++;
                }
                string? dir = Path.GetDirectoryName(dst);
                if (dir is not null && !Directory.Exists(dir))
                {
                    // The missing directories must be computed before CreateDirectory, because
                    // afterwards they all exist. Recording them lets CleanCreatedDirectories
                    // remove only folders the install created.
                    foreach (string created in MissingDirectories(targetRoot, dir))
                        journal.RecordDirectory(Path.GetRelativePath(targetRoot, created));
                    Directory.CreateDirectory(dir);
                }
                // The write is journaled with the staged file's hash before the move. A move that
                // fails midway therefore still has an entry to roll back, and uninstall can later
                // tell whether the file changed.
                journal.RecordWrite(rel, HashFile(src));
                File.Move(src, dst, overwrite: true);
                written++;
                // With 4 files this reports 0.25, 0.5, 0.75 and 1.0.
                _progress?.Report((i + 1) / (double)files.Count);
            }
            journal.Commit();
            return new ApplyResult { Success = true, FilesWritten = written, FilesBackedUp = backedUp };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            // No backupRoot and no onlyIfUnchanged are passed, so every recorded write is reverted
            // whatever its current hash. Exceptions of other types skip this handler and propagate
            // without a rollback.
            var failures = Rollback(journal.Path, targetRoot);
            return new ApplyResult
            {
                Success = false, FilesWritten = written, FilesBackedUp = backedUp,
                Error = ex is OperationCanceledException ? "Kurulum iptal edildi." : ex.Message,
                RolledBack = true, RollbackFailures = failures,
                Cancelled = ex is OperationCanceledException
            };
        }
    }

    /// <summary>Kayıttaki her yazma işlemini geri alır (başlangıçta yedek yoksa dosyayı siler).</summary>
    public static IReadOnlyList<string> Rollback(string journalPath, string targetRoot, string? backupRoot = null,
        bool onlyIfUnchanged = false) => RollbackDetailed(journalPath, targetRoot, backupRoot, onlyIfUnchanged).Failures;

    public static RollbackReport RollbackDetailed(string journalPath, string targetRoot, string? backupRoot = null,
        bool onlyIfUnchanged = false)
    {
        var entries = InstallJournal.Read(journalPath);
        var failures = new List<string>();
        // TryAdd keeps the first backup entry per path, matched case-insensitively. If a path was
        // backed up twice, the earliest copy, the pre-install state, is restored.
        var backups = new Dictionary<string, JournalEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in entries)
            if (entry.Operation == "backup" && entry.RelativePath is not null && entry.BackupPath is not null)
                backups.TryAdd(entry.RelativePath, entry);

        // Walking the entries backwards undoes the newest writes first.
        foreach (var entry in entries.Reverse())
        {
            if (entry.Operation != "write" || entry.RelativePath is null) continue;
            // A journal path that escapes the target is never touched and counts as a failure,
            // which also blocks directory cleanup.
            if (!IsSafeRelative(entry.RelativePath) || !IsInside(targetRoot, Path.Combine(targetRoot, entry.RelativePath)))
            { failures.Add(entry.RelativePath); continue; }
            string dst = Path.Combine(targetRoot, entry.RelativePath);
            try
            {
                backups.TryGetValue(entry.RelativePath, out var previous);
                var backup = previous?.BackupPath;
                // Backup containment is enforced only when the caller supplies backupRoot.
                if (backup is not null && backupRoot is not null && !IsInside(backupRoot, backup))
                { failures.Add(entry.RelativePath); continue; }
                // A file that is missing, or whose hash differs from the one written, is skipped
                // without counting as a failure. For example, a recorded hash abc against a
                // current hash def leaves the file as it is.
                if (onlyIfUnchanged && entry.Sha256 is not null)
                {
                    if (!File.Exists(dst)) continue;
                    if (!string.Equals(HashFile(dst), entry.Sha256, StringComparison.OrdinalIgnoreCase)) continue;
                }
                if (previous is not null && backup is not null)
                {
                    // A backup that is gone or no longer matches its recorded hash is not
                    // restored. The path is reported as a failure instead.
                    if (!File.Exists(backup) || (previous.BackupSha256 is not null && !string.Equals(HashFile(backup), previous.BackupSha256, StringComparison.OrdinalIgnoreCase)))
                    { failures.Add(entry.RelativePath); continue; }
                    string? dir = Path.GetDirectoryName(dst);
                    if (dir is not null) Directory.CreateDirectory(dir);
                    // Copy rather than move, so the backup survives for another attempt.
                    File.Copy(backup, dst, overwrite: true);
                }
                else if (File.Exists(dst))
                {
                    // No backup entry means the path did not exist before the install.
                    File.Delete(dst);   // kurulumdan önce yoktu → eklenmiş dosyayı kaldır
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                failures.Add(entry.RelativePath);   // oyun açıkken dosya kilitli olabilir
            }
        }

        // Dizin temizliği yalnızca her dosya geri alındığında çalışır: arkada bırakılan bir dosya
        // klasörün boşalmasını engeller.
        var leftovers = failures.Count == 0 ? CleanCreatedDirectories(entries, targetRoot) : new List<string>();
        return new RollbackReport(failures, leftovers);
    }

    /// <summary>
    /// Kaldırma sonrasında boş kalan ve kurulum tarafından açılan dizinleri siler. Derin yoldan sığ olana
    /// doğru gider; böylece iç içe açılmış dizinler tek geçişte temizlenir.
    /// </summary>
    private static List<string> CleanCreatedDirectories(IReadOnlyList<JournalEntry> entries, string targetRoot)
    {
        // Sorting by separator count puts deeper folders first: "a/b/c" (2) is handled before
        // "a/b" (1), which is handled before "a". A child's removal can then empty its parent.
        var created = entries.Where(e => e.Operation == "mkdir" && e.RelativePath is not null && IsSafeRelative(e.RelativePath))
            .Select(e => e.RelativePath!).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(r => r.Count(c => c is '/' or '\\')).ToList();
        if (created.Count == 0) return [];

        // Her dizin için kurulumun o dizine yazdığı dosya adları.
        var createdFiles = entries.Where(e => e.Operation == "write" && e.RelativePath is not null)
            .GroupBy(e => Path.GetDirectoryName(e.RelativePath!) ?? "", StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Select(e => Path.GetFileName(e.RelativePath!)).ToList(), StringComparer.OrdinalIgnoreCase);

        var remaining = new List<string>();
        foreach (string relative in created)
        {
            string path = Path.Combine(targetRoot, relative);
            if (!IsInside(targetRoot, path) || !Directory.Exists(path)) continue;
            try {
                // Yazılan bir dosyanın adıyla başlayıp "." ile devam eden yan dosyalar silinir;
                // diğer dosyalara dokunulmaz.
                if (createdFiles.TryGetValue(relative, out var names))
                    foreach (string file in Directory.EnumerateFiles(path).ToList())
                    {
                        string fileName = Path.GetFileName(file);
                        // If "data.pak" was written, "data.pak.tmp" is deleted. "data.pak" itself
                        // and "other.txt" are not matched.
                        if (names.Any(name => fileName.StartsWith(name + ".", StringComparison.OrdinalIgnoreCase)))
                            File.Delete(file);
                    }
                // A directory that still has content is reported rather than deleted.
                if (Directory.EnumerateFileSystemEntries(path).Any()) { remaining.Add(relative); continue; }
                Directory.Delete(path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { remaining.Add(relative); }
        }
        // Kalan bir dizinin altındaki kalan dizinler ayrıca listelenmez.
        return remaining.Where(r => !remaining.Any(o => !ReferenceEquals(o, r) && r.StartsWith(o.TrimEnd('\\', '/') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))).ToList();
    }

    /// <summary>
    /// Kaldırmadan sonra kalan dizinleri içerikleriyle birlikte siler. Güvenli olmayan ya da
    /// silinemeyen dizinler döndürülür.
    /// </summary>
    public static IReadOnlyList<string> DeleteLeftovers(string targetRoot, IEnumerable<string> relativeDirectories)
    {
        var failures = new List<string>();
        foreach (string relative in relativeDirectories)
        {
            string path = Path.Combine(targetRoot, relative);
            // Rejecting "." keeps the target root itself from being deleted recursively.
            if (!IsSafeRelative(relative) || relative == "." || !IsInside(targetRoot, path))
            { failures.Add(relative); continue; }
            try
            {
                if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { failures.Add(relative); }
        }
        return failures;
    }

    /// <summary><c>root</c> altında <c>directory</c>'ye kadar henüz var olmayan dizinler, kökten derine sıralı.</summary>
    internal static List<string> MissingDirectories(string root, string directory)
    {
        var folders = new List<string>();
        string stop = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string current = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // The loop walks upward from directory until it reaches root or an existing folder. With
        // root C:\G and only C:\G\a existing, C:\G\a\b\c yields C:\G\a\b\c and then C:\G\a\b, and
        // the walk stops at C:\G\a.
        while (current.Length > stop.Length && IsInside(stop, current) && !Directory.Exists(current))
        {
            folders.Add(current);
            current = Path.GetDirectoryName(current) ?? "";
            // GetDirectoryName returns null at a drive root, which ends the walk.
            if (current.Length == 0) break;
        }
        // Reversing gives shallow-first order, here C:\G\a\b and then C:\G\a\b\c, as full paths.
        folders.Reverse();
        return folders;
    }

    public static ApplyResult Uninstall(string journalPath, string targetRoot, string? backupRoot = null)
    {
        // Without a journal there is nothing to tell added files from the game's own, so nothing
        // is removed.
        if (!File.Exists(journalPath))
            return new ApplyResult { Success = false, FilesWritten = 0, FilesBackedUp = 0, Error = "Kurulum kaydı bulunamadı; hangi dosyaların kaldırılacağı bilinmiyor.", JournalUnavailable = true };
        if (InstallJournal.IsUnreadable(journalPath))
            return new ApplyResult { Success = false, FilesWritten = 0, FilesBackedUp = 0, Error = "Kurulum kaydı bu Windows hesabında okunamıyor (hesap ya da parola sıfırlanmış olabilir).", JournalUnavailable = true };
        // For a completed journal, files changed since the install are left in place. An
        // incomplete journal reverts every recorded write.
        var report = RollbackDetailed(journalPath, targetRoot, backupRoot, onlyIfUnchanged: InstallJournal.IsComplete(journalPath));
        var failures = report.Failures;
        // On any failure the journal is kept so a later retry can replay it.
        if (failures.Count > 0)
            return new ApplyResult
            {
                Success = false, FilesWritten = 0, FilesBackedUp = 0,
                Error = $"{failures.Count} dosya geri yüklenemedi. Kurulum kaydı korundu; " +
                        "oyunu kapatıp tekrar deneyebilirsiniz.",
                RollbackFailures = failures
            };
        // The journal is deleted only after a full rollback. A lock on it is ignored, and success
        // is still reported.
        try { File.Delete(journalPath); } catch (IOException) { /* oyun/antivirüs kilidi */ }
        return new ApplyResult { Success = true, FilesWritten = 0, FilesBackedUp = 0, LeftoverDirectories = report.LeftoverDirectories };
    }

    /// <summary>
    /// Dosyayı kopyalar ve SHA-256 özetini aynı okuma sırasında hesaplar.
    /// </summary>
    internal static string CopyDurably(string source, string destination)
    {
        string hash;
        // A single read pass feeds both the hash and the copy. The output's CreateNew fails if the
        // destination already exists.
        using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan))
        using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536))
        using (IncrementalHash digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
        {
            // The rented array may be larger than 65536, and all of it is used through
            // buffer.Length.
            byte[] buffer = ArrayPool<byte>.Shared.Rent(65536);
            try
            {
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    digest.AppendData(buffer, 0, read);
                    output.Write(buffer, 0, read);
                }
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(buffer);
            }
            // Flush(true) pushes the copy to disk before the hash is returned and journaled as a
            // backup.
            output.Flush(true);
            hash = Convert.ToHexStringLower(digest.GetHashAndReset());
        }
        // Kopya, kaynağın son değiştirilme zamanını korur.
        File.SetLastWriteTimeUtc(destination, File.GetLastWriteTimeUtc(source));
        return hash;
    }

    internal static string HashFile(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan);
        // Lowercase hex output. Every comparison uses OrdinalIgnoreCase, so journal hashes in
        // either case still match.
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    /// <summary>Göreli yol güvenli: boş/mutlak/`..` içermez (zip-slip koruması).</summary>
    internal static bool IsSafeRelative(string relative)
    {
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative)) return false;
        // Both separators split the path and only a whole ".." segment is rejected: "a/../b"
        // fails, while "a..b" passes.
        foreach (string part in relative.Split('/', '\\'))
            if (part == "..") return false;
        return true;
    }

    /// <summary>Tam yol verilen kökün altında mı.</summary>
    internal static bool IsInside(string root, string path)
    {
        try
        {
            // The trailing separator stops "C:\Game2" from counting as inside "C:\Game". A path
            // equal to the root itself returns false.
            string fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return false; }
    }
}
