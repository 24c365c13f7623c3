using System.Threading;
using System.IO.Compression;
using System.Globalization;
using System.Net.Http;
using System.Net.Sockets;
using Zalredex.Core;
using Zalredex.Core.Models;
using Zalredex.Install.Personal;

namespace Zalredex.Install;

/// <summary>
/// Sunucudan indirme izni alır, arşivin imzasını ve içeriğini denetler, oyuna açar ve uygular;
/// aynı oyunda önceki kurulum varsa yenisini uygulamadan önce onu geri alır. Artık yedekler ve
/// arşivler <see cref="InstallEngine.PruneStorage"/> ile silinir. Sıra: hazırla →
/// indir (izin + imza) → denetle → aç → (önceki kurulum varsa geri al) → uygula.
/// </summary>
public sealed class InstallEngine
{
  /// <summary>
  /// Two gibibytes is the limit for any single extracted entry.
  /// </summary>
  private const long MaxEntryBytes = 2L * 1024 * 1024 * 1024;
  private const long MaxTotalBytes = 4L * 1024 * 1024 * 1024;
  /// <summary>
  /// Upper bound on how many parent folders DeleteEmptyParents may remove above the starting
  /// folder.
  /// </summary>
  private const int MaxParentLevels = 6;

  private readonly ApiClient _api;
  private readonly ArchiveDownloader _downloader;
  private readonly string _stagingRoot;
  private readonly string _backupRoot;
  private readonly string _journalRoot;

  public InstallEngine(ApiClient api, string? dataDirectory = null)
  {
    _api = api ?? throw new ArgumentNullException(nameof(api));
    var root = dataDirectory ?? AppConfig.AppDataDirectory;
    _downloader = new ArchiveDownloader(api, Path.Combine(root, "cache"));
    // Completed archives are dropped at startup. Partial downloads are kept so they can resume.
    _downloader.PurgeArchives();    // açılmış arşivleri tutma; yarım indirmeler durur
    _stagingRoot = Path.Combine(root, "staging");
    _backupRoot = Path.Combine(root, "backups");
    _journalRoot = Path.Combine(root, "journals");
  }

  /// <summary>
  /// <paramref name="previousJournals"/> verilirse, bunlar ve günlük klasöründe aynı oyuna ait
  /// bulunan önceki kurulumlar yeni kurulumdan önce günlüklerine göre geri alınır. Geri alma
  /// başarısız olursa yeni kurulum başlamaz.
  /// </summary>
  public async Task<InstallOutcome> InstallAsync(TranslationSummary translation,
      int steamAppId, string gamePath, bool acceptWarnings = false,
      IProgress<InstallStatus>? progress = null,
      IReadOnlyList<string>? previousJournals = null,
      CancellationToken ct = default)
  {
    ArgumentNullException.ThrowIfNull(translation);
    var targetRoot = ResolveTargetRoot(gamePath, translation);

    // 1) Ön kontroller (disk, yazma izni). Başarısızsa hiçbir şeye dokunmadan dur.
    progress?.Report(new InstallStatus { Stage = InstallStage.Preparing, Message = "Kontrol ediliyor…" });
    if (!translation.FileAvailable)
      return Fail("Bu çeviri için henüz indirilebilir bir dosya yok.");
    var preflight = Preflight.Check(gamePath, targetRoot, translation.ArchiveSize ?? 0,
        translation.MinAppVersion, AppConfig.AppVersion, _stagingRoot);
    if (!preflight.CanProceed) return Fail(preflight.Blocker ?? "Kurulum ön kontrolleri başarısız.");
    if (preflight.RequiresElevation)
    {
      return new InstallOutcome
      {
        Success = false,
        RequiresElevation = true,
        Error = $"“{targetRoot}” klasörüne yazma izniniz yok. Oyun korumalı bir konumda kurulu. Çeviriyi elle kurmanız veya oyunu korumasız bir Steam kütüphanesine taşımanız gerekiyor.",
      };
    }

    // 2) İndir: önce kurulumda kullanılacak indirme iznini al.
    DownloadGrant grant;
    try
    {
      grant = await _api.RequestDownloadAsync(translation.Id, ct).ConfigureAwait(false);
    }
    catch (ApiException ex)
    {
      return Fail(ex.Message);
    }
    catch (OperationCanceledException)
    {
      return Cancel("Kurulum iptal edildi; oyununuz değişmedi.");
    }
    // The hash in the download grant takes precedence. The summary's hash is used only when the
    // grant carries none.
    var archiveSha256 = string.IsNullOrWhiteSpace(grant.ArchiveSha256)
        ? translation.ArchiveSha256 : grant.ArchiveSha256;
    if (string.IsNullOrWhiteSpace(archiveSha256))
      return Fail("Bu dosyanın bütünlük özeti yok; doğrulanamayan bir arşiv kurulamaz.");
    if (!ArchiveDownloader.IsValidSha256(archiveSha256))
      return Fail("Sunucu geçersiz bir bütünlük özeti gönderdi; kurulum yapılmadı.");

    // İmzasız ya da imzası doğrulanamayan arşiv kurulamaz.
    var archiveSize = grant.ArchiveSize ?? translation.ArchiveSize;
    if (string.IsNullOrWhiteSpace(grant.ArchiveSignature))
      return Fail("Bu çevirinin dosyası henüz yayıncı tarafından imzalanmadı. İmzalandığında kurabilirsiniz; biraz sonra tekrar deneyin.");
    // The signature covers the translation id, the hash and the size together. Changing any one of
    // the three after this point makes the signature check meaningless.
    if (!ArchiveSignature.Verify(translation.Id, archiveSha256, archiveSize, grant.ArchiveSignature!))
      return Fail("Dosyanın imzası doğrulanamadı; dosya değiştirilmiş olabilir. Güvenliğiniz için kurulum yapılmadı.");

    string archivePath;
    try
    {
      archivePath = await _downloader.DownloadAsync(
          grant.DownloadToken!, archiveSha256, archiveSize,
          new Progress<DownloadProgress>(p => progress?.Report(
              new InstallStatus { Stage = InstallStage.Downloading, Download = p })),
          ct).ConfigureAwait(false);
    }
    catch (InvalidDataException ex)
    {
      // Bozuk indirilen arşiv silinir.
      _downloader.ClearCache(archiveSha256!);
      return Fail(ex.Message);
    }
    catch (ApiException ex)
    {
      return Fail(ex.Message);
    }
    catch (OperationCanceledException)
    {
      return Cancel("İndirme iptal edildi. Tekrar denerseniz kaldığı yerden devam eder.");
    }
    catch (Exception ex) when (ex is HttpRequestException or IOException or SocketException)
    {
      // İndirme kaldığı yerden sürdürülebildiği için tekrar denemesi söylenir.
      return Fail($"İndirme kesildi: {ex.Message}\nTekrar denediğinizde kaldığı yerden devam eder.");
    }

    // 3) Arşivi açmadan denetle.
    progress?.Report(new InstallStatus { Stage = InstallStage.Verifying, Message = "Arşiv denetleniyor…" });
    ArchiveInspection inspection;
    try { inspection = ArchiveValidator.Inspect(archivePath); }
    catch (InvalidDataException)
    {
      _downloader.ClearCache(archiveSha256!);
      return Fail("Dosya geçerli bir arşiv değil.");
    }
    if (!inspection.IsSafe)
    {
      _downloader.ClearCache(archiveSha256!);
      return Fail("Arşiv güvenlik denetiminden geçemedi:\n• " + string.Join("\n• ", inspection.Blockers));
    }
    // Warnings alone return without an error message. The caller is expected to show them and call
    // again with acceptWarnings set.
    if (inspection.Warnings.Count > 0 && !acceptWarnings)
      return new InstallOutcome { Success = false, Warnings = inspection.Warnings };

    var staging = Path.Combine(_stagingRoot, translation.Id.ToString(CultureInfo.InvariantCulture));
    var targetBackup = Path.Combine(_backupRoot,
        steamAppId.ToString(CultureInfo.InvariantCulture),
        translation.Id.ToString(CultureInfo.InvariantCulture),
        DateTimeOffset.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture));
    var journalPath = NewJournalPath(_journalRoot, steamAppId, translation.Id);
    var replacedPrevious = false;
    try
    {
      // Leftovers from an earlier attempt for the same translation id are removed before
      // extraction.
      CleanDirectory(staging);
      Directory.CreateDirectory(staging);

      // 4) Aç
      progress?.Report(new InstallStatus { Stage = InstallStage.Applying, Message = "Arşiv açılıyor…" });
      ExtractWithCancellation(archivePath, staging, ct);

      // Arşiv açılırken oyun başlatılmış olabilir.
      var runningLate = Preflight.FindRunningProcess(gamePath);
      if (runningLate != null)
        return Fail($"“{runningLate}” çalışıyor. Oyunu kapatıp tekrar deneyin; oyun dosyalarına dokunulmadı.");

      // 5) Önceki kurulum varsa geri al.
      // This list includes journals the caller passed plus journals in the journal folder whose
      // "begin" entry names this Steam app id.
      var previousJournalPaths = JournalsFor(_journalRoot, steamAppId, previousJournals);
      if (previousJournalPaths.Count > 0)
      {
        progress?.Report(new InstallStatus
        {
          Stage = InstallStage.Applying,
          Message = "Önceki kurulum geri alınıyor…",
        });

        // Any rollback failure stops the install before a new journal is created. The old
        // installation's journals stay in place.
        var rollbackFailures = RollbackPrevious(previousJournalPaths, _backupRoot);
        if (rollbackFailures.Count > 0)
          return Fail(
              "Önceki kurulum geri alınamadı; yeni kurulum başlatılmadı. " +
              $"Geri alınamayan {rollbackFailures.Count} dosya: " +
              $"{string.Join(", ", rollbackFailures.Take(5))}\n" +
              "Oyunu kapatıp tekrar deneyin. Sürerse Steam'de oyunun " +
              "Özellikler → Yüklü Dosyalar → \"Oyun dosyalarının bütünlüğünü doğrula\" onarır.");
        // Set whenever a previous install was rolled back, whether the caller passed its journal or
        // it was found in the journal folder. It decides whether failure messages report that the
        // previous translation was removed.
        replacedPrevious = true;
      }

      // This is the last cancellation point before the new journal exists on disk.
      ct.ThrowIfCancellationRequested();
      var journal = InstallJournal.Create(journalPath, translation.Id, steamAppId, targetRoot,
          translation.Revision);
      try
      {
        var applier = new FileApplier(new Progress<double>(
            p => progress?.Report(new InstallStatus { Stage = InstallStage.Applying, ApplyProgress = p })));
        var applied = applier.Apply(staging, targetRoot, targetBackup, journal, ct);

        if (!applied.Success)
        {
          // Geri alınmışsa günlük de geçersiz; bir adım başarısız oldu diye kurulmuş görünmesin.
          if (applied.RolledBack && applied.RollbackFailures.Count == 0)
          {
            journal.Dispose();
            DeleteBackupsOf(journal.Entries, _backupRoot);
            try { File.Delete(journalPath); } catch (IOException) { } catch (UnauthorizedAccessException) { }
          }
          if (applied.Cancelled && applied.RollbackFailures.Count == 0)
            return replacedPrevious
                ? new InstallOutcome
                {
                  Success = false,
                  Cancelled = true,
                  PreviousRemoved = true,
                  Error = PreviousRemovedMessage("iptal edildi"),
                }
                : Cancel("Kurulum iptal edildi; oyununuz değişmedi.");

          // The game counts as unchanged only when every file was restored.
          var message = !applied.RolledBack || applied.RollbackFailures.Count > 0
              ? applied.Error ?? "Kurulum başarısız."
              : $"Kurulum geri alındı, oyununuz değişmedi. Sebep: {applied.Error}";
          if (applied.RollbackFailures.Count > 0)
            message += $"\n\nGeri alınamayan {applied.RollbackFailures.Count} dosya var: " +
                       string.Join(", ", applied.RollbackFailures.Take(5));
          // When the previous installation was already removed and this one was rolled back in
          // full, this message replaces the rollback details: the game is back to its original
          // state. Otherwise the details, with the files not restored, stay.
          if (replacedPrevious && applied.RolledBack && applied.RollbackFailures.Count == 0)
            message = PreviousRemovedMessage(applied.Error);
          return new InstallOutcome
          {
            Success = false,
            Error = message,
            RolledBack = applied.RolledBack,
            PreviousRemoved = replacedPrevious,
          };
        }

        progress?.Report(new InstallStatus { Stage = InstallStage.Finishing, Message = "Tamamlanıyor…" });
        WriteMarkerFile(targetRoot, translation);

        var record = new InstallRecord
        {
          SteamAppId = steamAppId,
          TranslationId = translation.Id,
          Revision = translation.Revision,
          ArchiveSha256 = archiveSha256,
          InstalledAt = DateTimeOffset.UtcNow,
          GamePath = gamePath,
          JournalPath = journalPath,
          GameName = translation.GameName,
        };

        // The archive is cleared from the cache only after a successful install.
        _downloader.ClearCache(archiveSha256);    // kuruldu; arşiv artık gerekmez

        progress?.Report(new InstallStatus { Stage = InstallStage.Done, Message = "Kuruldu" });
        return new InstallOutcome { Success = true, Record = record, Warnings = inspection.Warnings };
      }
      finally { journal.Dispose(); }
    }
    catch (OperationCanceledException)
    {
      return replacedPrevious
          ? new InstallOutcome
          {
            Success = false,
            Cancelled = true,
            PreviousRemoved = true,
            Error = PreviousRemovedMessage("iptal edildi"),
          }
          : Cancel("Kurulum iptal edildi; oyununuz değişmedi.");
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
    {
      return replacedPrevious
          ? new InstallOutcome
          {
            Success = false,
            PreviousRemoved = true,
            Error = PreviousRemovedMessage(ex.Message),
          }
          : Fail($"Kurulum sırasında hata: {ex.Message}");
    }
    finally
    {
      // Staging is deleted on every exit path: success, failure, cancellation or exception.
      CleanDirectory(staging);
    }
  }

  internal static void ExtractWithCancellation(string archivePath, string staging, CancellationToken ct)
  {
    // Yol denetimi tek başına diski dolduran bir arşivi durdurmaz; yazılan bayt da sayılır.
    var prefix = Path.GetFullPath(staging + Path.DirectorySeparatorChar);
    using var zip = ZipFile.OpenRead(archivePath);
    var written = 0L;
    foreach (var entry in zip.Entries)
    {
      // Her girdide iptal denetlenir.
      ct.ThrowIfCancellationRequested();
      var dest = Path.GetFullPath(Path.Combine(staging, entry.FullName));
      // The prefix ends with a separator. Without it, an entry resolving to a sibling folder such
      // as "…\staging\12x" would still pass for "…\staging\12".
      if (!dest.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        throw new InvalidDataException($"Arşivde hazırlık dizini dışına çıkan yol: {entry.FullName}");

      if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\'))
        Directory.CreateDirectory(dest);
      else
      {
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        // The running total is passed in so the 4 GiB limit covers all entries. The first entry's
        // count starts the sum for the second, and so on.
        written += ExtractCounted(entry, dest, written, ct);
      }
    }
  }

  /// <summary>Girdiyi diske yazarken gerçekte yazılan baytı sayar ve yazılan bayt sayısını döndürür.</summary>
  private static long ExtractCounted(System.IO.Compression.ZipArchiveEntry entry, string destination,
      long alreadyWritten, CancellationToken ct)
  {
    using var input = entry.Open();
    using var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None);
    var buffer = new byte[81920];
    var entryWritten = 0L;
    int read;
    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
    {
      ct.ThrowIfCancellationRequested();
      entryWritten += read;
      // Girdinin beyan ettiği boyut ya da girdi/toplam üst sınırları aşılırsa durulur.
      if (entryWritten > entry.Length || entryWritten > MaxEntryBytes
          || alreadyWritten + entryWritten > MaxTotalBytes)
        throw new InvalidDataException($"Arşiv beyan ettiğinden büyük açılıyor: {entry.FullName}");
      output.Write(buffer, 0, read);
    }
    return entryWritten;
  }

  /// <summary>Program verisindeki varsayılan yedek kökü.</summary>
  internal static string DefaultBackupRoot => Path.Combine(AppConfig.AppDataDirectory, "backups");

  /// <summary>Çağıranın bildirdiği günlükler ile günlük klasöründe bu oyuna ait bulunan
  /// günlükleri, var olanlarıyla ve yinelemesiz olarak döndürür.</summary>
  internal static List<string> JournalsFor(string journalRoot, int steamAppId,
      IReadOnlyList<string>? known)
  {
    var result = new List<string>();
    var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    void Add(string path)
    {
      string full;
      try { full = Path.GetFullPath(path); }
      catch (Exception ex) when (ex is ArgumentException or NotSupportedException
          or PathTooLongException) { return; }
      // Paths are compared case-insensitively after full resolution. A path given twice in
      // different forms is added once, and missing files are skipped.
      if (File.Exists(full) && seen.Add(full)) result.Add(full);
    }
    // Aynı dosya iki kez eklenmez.
    foreach (var path in known ?? [])
      if (!string.IsNullOrWhiteSpace(path)) Add(path);

    // Kayıtta olmayan günlükler de klasörden bulunur.
    try
    {
      // A journal is linked to a game only through the SteamAppId of its "begin" entry. The file
      // name plays no part.
      if (Directory.Exists(journalRoot))
        foreach (var path in Directory.EnumerateFiles(journalRoot, "*.jsonl"))
          if (InstallJournal.Read(path).FirstOrDefault(e => e.Operation == "begin")
              is { SteamAppId: { } sid } && sid == steamAppId)
            Add(path);
    }
    catch (IOException) { }
    catch (UnauthorizedAccessException) { }
    return result;
  }

  internal static string NewJournalPath(string journalRoot, int steamAppId, int translationId)
  {
    var stamp = DateTimeOffset.UtcNow.ToString("yyyyMMdd-HHmmssfff",
        CultureInfo.InvariantCulture);
    var name = string.Create(CultureInfo.InvariantCulture, $"{steamAppId}-{translationId}-{stamp}");
    var path = Path.Combine(journalRoot, name + ".jsonl");
    var sequence = 1;
    // On a name clash a counter is appended, for example "730-15-20240102-030405123-1.jsonl", then
    // "-2", until the name is free.
    while (File.Exists(path))
      path = Path.Combine(journalRoot, string.Create(CultureInfo.InvariantCulture, $"{name}-{sequence++}.jsonl"));
    return path;
  }

  internal static IReadOnlyList<string> RollbackPrevious(
      IReadOnlyList<string> journalPaths, string? backupRoot = null)
  {
    var failures = new List<string>();
    foreach (var path in journalPaths)
    {
      if (!File.Exists(path))
        continue;

      var entries = InstallJournal.Read(path);
      var targetRoot = entries
          .FirstOrDefault(e => e.Operation == "begin")?.TargetRoot;
      if (targetRoot is null)
        continue;

      // Personal patches are reverted before the file rollback. If that revert fails, the file
      // rollback for that journal is skipped and the journal is kept.
      var personalResult = new PersonalPatchEngine(
          PersonalPatchEngine.RootBesideBackups(backupRoot)).Revert(path);
      if (!personalResult.Success)
      {
        failures.Add(personalResult.Error ?? Path.GetFileName(path));
        continue;
      }

      // Whether the journal reached completion is passed through. This lets rollback treat a
      // journal from an interrupted install differently from a finished one.
      var results = FileApplier.Rollback(path, targetRoot, backupRoot, InstallJournal.IsComplete(path));
      failures.AddRange(results);
      // The marker, the backups and the journal are deleted only when this journal rolled back
      // with no failures. Otherwise they remain for another attempt.
      if (results.Count == 0)
      {
        TryDeleteMarker(targetRoot);
        DeleteBackupsOf(entries, backupRoot);
        try { File.Delete(path); } catch (IOException) { }
      }
    }

    return failures;
  }

  /// <summary>
  /// Kayıtlı kurulumu günlüğüne göre geri alır: kişisel yamaları ve kurulan dosyaları geri
  /// alır, başarılıysa işaret dosyasını ve yedekleri siler. Oyun çalışıyorsa hiçbir şeye
  /// dokunulmaz.
  /// </summary>
  public static InstallOutcome Uninstall(InstallRecord record)
  {
    ArgumentNullException.ThrowIfNull(record);

    var entries = InstallJournal.Read(record.JournalPath);
    // If the journal has no "begin" entry, the recorded game path is used as the target root.
    var targetRoot = entries.FirstOrDefault(e => e.Operation == "begin")?.TargetRoot
        ?? record.GamePath;
    // The running-game check is done only when the game folder still exists. A deleted game folder
    // does not block uninstall.
    if (Directory.Exists(record.GamePath))
    {
      // Oyun çalışırken dosyaları kilitli olabilir.
      var running = Preflight.FindRunningProcess(record.GamePath);
      if (running != null)
        return new InstallOutcome
        {
          Success = false,
          Error = $"“{running}” çalışıyor. Çeviriyi kaldırmadan önce oyunu kapatın.",
        };
    }

    // Önce kişisel yamalar geri alınır.
    var personalResult = new PersonalPatchEngine(null).Revert(record.JournalPath);
    if (!personalResult.Success)
      return new InstallOutcome { Success = false, Error = personalResult.Error };

    var result = FileApplier.Uninstall(record.JournalPath, targetRoot, DefaultBackupRoot);
    // The marker and backups are removed only after a successful uninstall. Leftover folders are
    // still reported either way.
    if (result.Success)
    {
      TryDeleteMarker(targetRoot);
      DeleteBackupsOf(entries, DefaultBackupRoot);
    }
    return new InstallOutcome
    {
      Success = result.Success,
      Error = result.Error,
      JournalUnavailable = result.JournalUnavailable,
      LeftoverDirectories = result.LeftoverDirectories
          .Select(r => Path.Combine(targetRoot, r))
          .ToList(),
    };
  }

  /// <summary>Kullanıcı onayından sonra çağrılır: verilen artık klasörleri oyun klasörüne göre
  /// siler ve sonucu tam yollarla döndürür.</summary>
  public static IReadOnlyList<string> DeleteLeftovers(string gamePath,
      IEnumerable<string> directories)
  {
    ArgumentNullException.ThrowIfNull(directories);
    // FileApplier works with paths relative to the game folder. Full paths are converted here and
    // converted back on return.
    var relative = directories.Select(d => Path.GetRelativePath(gamePath, d)).ToList();
    return FileApplier.DeleteLeftovers(gamePath, relative)
        .Select(r => Path.Combine(gamePath, r))
        .ToList();
  }

  /// <summary>Kurulum günlüğünde geçen tüm yedekleri ve boşalan klasörlerini siler.</summary>
  internal static void DeleteBackupsOf(IReadOnlyList<JournalEntry> entries, string? backupRoot = null)
  {
    // Günlük imzalanmıyor: yedek kökü dışındaki yollar silinmez.
    var directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    foreach (var entry in entries)
    {
      if (entry.Operation != "backup" || entry.BackupPath is null)
        continue;
      // With a backup root given, journal paths outside it are never deleted. With null, no
      // containment check applies.
      if (backupRoot is not null && !FileApplier.IsInside(backupRoot, entry.BackupPath))
        continue;
      try
      {
        if (File.Exists(entry.BackupPath)) File.Delete(entry.BackupPath);
        if (Path.GetDirectoryName(entry.BackupPath) is { } dir) directories.Add(dir);
      }
      catch (IOException) { }
      catch (UnauthorizedAccessException) { }
    }
    // En derin klasörden başlanır.
    foreach (var dir in directories.OrderByDescending(d => d.Length))
      DeleteEmptyParents(dir);
  }

  /// <summary>Boş klasörü ve boşalan üst klasörlerini en çok altı düzey yukarıya kadar siler;
  /// boş olmayan ya da silinemeyen klasörde durur.</summary>
  private static void DeleteEmptyParents(string? directory)
  {
    var current = directory;
    // The climb stops after six levels, at the first folder that is missing or not empty, or at
    // the first folder that cannot be deleted.
    for (var level = 0; level < MaxParentLevels && current is not null;
         current = Path.GetDirectoryName(current), level++)
    {
      try
      {
        if (!Directory.Exists(current)) break;
        if (Directory.EnumerateFileSystemEntries(current).Any()) break;
        Directory.Delete(current);
      }
      catch (IOException) { break; }
      catch (UnauthorizedAccessException) { break; }
    }
  }

  /// <summary>Hiçbir günlükte geçmeyen yedekleri (<see cref="PruneOrphanedBackups()"/>) ve
  /// tutulmayacak arşivleri (<see cref="ArchiveDownloader.Prune"/>) siler.</summary>
  public void PruneStorage(IEnumerable<string> keepArchiveSha256)
  {
    PruneOrphanedBackups();
    _downloader.Prune(keepArchiveSha256);
  }

  /// <summary>Hiçbir kurulum günlüğünde geçmeyen yedek klasörlerini siler.</summary>
  private void PruneOrphanedBackups()
  {
    PruneOrphanedBackups(_backupRoot, _journalRoot);
  }

  /// <param name="backupRoot">Program verisindeki "backups" kökü.</param>
  /// <param name="journalRoot">Program verisindeki "journals" kökü.</param>
  internal static void PruneOrphanedBackups(string backupRoot, string journalRoot)
  {
    if (!Directory.Exists(backupRoot))
      return;

    // Günlüklerde geçen yedekler korunur.
    var protectedBackups = new List<string>();
    if (Directory.Exists(journalRoot))
      foreach (var journal in Directory.EnumerateFiles(journalRoot, "*.jsonl"))
      {
        // Bir günlük okunamıyorsa hangi yedeklerin kullanıldığı bilinmez; hiçbir şey silinmez.
        if (InstallJournal.IsUnreadable(journal)) return;
        foreach (var entry in InstallJournal.Read(journal))
          if (entry.Operation == "backup" && entry.BackupPath is { } path)
            protectedBackups.Add(Path.GetFullPath(path));
      }

    try
    {
      foreach (var gameDir in Directory.EnumerateDirectories(backupRoot).ToList())
      {
        foreach (var translationDir in Directory.EnumerateDirectories(gameDir).ToList())
        {
          foreach (var installDir in Directory.EnumerateDirectories(translationDir).ToList())
          {
            // The trailing separator stops a journal backup under "…\20240101-120000x" from
            // protecting the folder "…\20240101-120000".
            var prefix = Path.GetFullPath(installDir) + Path.DirectorySeparatorChar;
            if (!protectedBackups.Any(p => p.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
              CleanDirectory(installDir);
          }
          // Per-game and per-translation folders are removed only if pruning left them empty.
          DeleteEmptyParents(translationDir);
        }
        DeleteEmptyParents(gameDir);
      }
    }
    catch (IOException) { }
    catch (UnauthorizedAccessException) { }
  }

  /// <summary>Tamamlanmamış ve okunabilir kurulum günlüklerini döndürür.</summary>
  public IReadOnlyList<string> FindIncompleteInstalls()
  {
    return FindIncompleteInstalls(_journalRoot);
  }

  internal static IReadOnlyList<string> FindIncompleteInstalls(string journalRoot)
  {
    if (!Directory.Exists(journalRoot))
      return Array.Empty<string>();

    try
    {
      // A journal is reported only when it is both incomplete and readable. Unreadable journals
      // are left out.
      return Directory.EnumerateFiles(journalRoot, "*.jsonl")
          .Where(path => !InstallJournal.IsComplete(path)
              && !InstallJournal.IsUnreadable(path))
          .ToList();
    }
    catch (IOException)
    {
      return Array.Empty<string>();
    }
  }

  /// <summary>Çeviri bir alt klasöre kurulacaksa hedef kökü döndürür; oyun klasörünün dışına
  /// çıkan alt yol yok sayılır.</summary>
  internal static string ResolveTargetRoot(string gamePath, TranslationSummary translation)
  {
    // The strategy name is compared case-sensitively. Any other value installs directly into the
    // game folder.
    if (!string.Equals(translation.InstallStrategy, "extract_subpath", StringComparison.Ordinal))
      return gamePath;
    var subpath = translation.InstallSubpath;
    if (string.IsNullOrWhiteSpace(subpath))
      return gamePath;
    // For example, "\Data\Lang\" becomes "Data/Lang" before it is combined with the game path.
    var normalized = subpath.Replace('\\', '/').Trim('/');
    var candidate = Path.GetFullPath(Path.Combine(gamePath, normalized));
    var root = Path.GetFullPath(gamePath);
    // The separator check keeps a sibling folder with the same leading name from counting as
    // inside the game folder. A candidate equal to the root is accepted separately.
    return candidate.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
           || string.Equals(candidate, root, StringComparison.OrdinalIgnoreCase)
        ? candidate
        : gamePath;
  }

  private static void WriteMarkerFile(string targetRoot, TranslationSummary translation)
  {
    try
    {
      // The marker holds one key=value per line: translationId, revision and installedAt in
      // round-trip ISO 8601 form. A write failure is ignored and does not fail the install.
      File.WriteAllText(Path.Combine(targetRoot, ".zalredex"),
          $"translationId={translation.Id}\n" +
          $"revision={translation.Revision}\n" +
          $"installedAt={DateTimeOffset.UtcNow:O}\n");
    }
    catch (IOException) { }
    catch (UnauthorizedAccessException) { }
  }

  private static void TryDeleteMarker(string targetRoot)
  {
    try
    {
      var marker = Path.Combine(targetRoot, ".zalredex");
      if (File.Exists(marker))
        File.Delete(marker);
    }
    catch (IOException) { }
    catch (UnauthorizedAccessException) { }
  }

  private static void CleanDirectory(string path)
  {
    try { if (Directory.Exists(path)) Directory.Delete(path, recursive: true); }
    catch (IOException) { }
    catch (UnauthorizedAccessException) { }
  }

  private static InstallOutcome Fail(string error) => new() { Success = false, Error = error };

  private static string PreviousRemovedMessage(string? reason) =>
      "Yeni sürüm kurulamadı" + (string.IsNullOrWhiteSpace(reason) ? "." : $" ({reason}).") +
      " Önceki çeviri kaldırıldı ve oyununuz orijinal hâline döndü. Çeviriyi yeniden kurabilirsiniz.";

  private static InstallOutcome Cancel(string message) => new()
  {
    Success = false,
    Cancelled = true,
    Error = message,
  };

}
