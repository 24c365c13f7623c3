using System.Diagnostics;

namespace Zalredex.Install;

/// <summary>Ön kontrolün sonucu; engel varsa kurulum hiçbir şeye dokunmadan durur.</summary>
public sealed record PreflightResult(bool CanProceed, string? Blocker, bool RequiresElevation);

/// <summary>Kurulumdan önce: uygulama sürümü, boş disk alanı ve hedefe yazma izni.</summary>
public static class Preflight
{
  /// <summary>Kurulum sırasında dosyaların geçici kopyalarına ek pay.</summary>
  private const long MarginBytes = 50L * 1024 * 1024;

  public static PreflightResult Check(string gamePath, string targetRoot, long archiveSize,
      string? minAppVersion, string appVersion, string stagingRoot)
  {
    if (!string.IsNullOrWhiteSpace(minAppVersion)
        && Version.TryParse(minAppVersion, out var required)
        && Version.TryParse(appVersion, out var current)
        && current < required)
      return Blocked($"Bu çeviri için Çevirihane {minAppVersion} veya üstü sürümü gerekiyor (sizdeki {appVersion}). Uygulamayı güncelleyin.");

    if (!Directory.Exists(gamePath))
      return Blocked($"Oyun klasörü bulunamadı: “{gamePath}”.");

    // Arşiv önbelleğe iner ve hazırlık klasörüne açılır; açılmış hâli en az arşiv kadardır.
    var stagingNeed = 2 * archiveSize + MarginBytes;
    var targetNeed = archiveSize + MarginBytes;
    var stagingFree = FreeBytes(stagingRoot);
    var targetFree = FreeBytes(gamePath);
    if (stagingFree is { } sf && sf < stagingNeed)
      return Blocked($"Program verisinin bulunduğu diskte yeterli boş alan yok ({ToMb(stagingNeed)} MB gerekli, {ToMb(sf)} MB boş).");
    if (targetFree is { } tf && tf < targetNeed)
      return Blocked($"Oyunun bulunduğu diskte yeterli boş alan yok ({ToMb(targetNeed)} MB gerekli, {ToMb(tf)} MB boş).");

    // Hedef kök henüz yoksa var olan en yakın üst klasör denenir.
    var probeDir = targetRoot;
    while (!Directory.Exists(probeDir) && Path.GetDirectoryName(probeDir) is { } parent)
      probeDir = parent;
    var probe = Path.Combine(probeDir, $".zalredex-yazma-{Guid.NewGuid():N}.tmp");
    try
    {
      File.WriteAllBytes(probe, []);
      File.Delete(probe);
    }
    catch (UnauthorizedAccessException)
    {
      return new PreflightResult(true, null, RequiresElevation: true);
    }
    catch (IOException ex)
    {
      return Blocked($"Oyun klasörüne yazılamıyor: {ex.Message}");
    }
    return new PreflightResult(true, null, false);
  }

  /// <summary>Oyun klasöründen çalışan bir sürecin dosya adı; yoksa null.</summary>
  public static string? FindRunningProcess(string gamePath)
  {
    var processes = Process.GetProcesses();
    try
    {
      foreach (var process in processes)
      {
        try
        {
          // Başka kullanıcının ya da korumalı süreçlerin yolu okunamaz; onlar atlanır.
          if (process.MainModule?.FileName is { } file && FileApplier.IsInside(gamePath, file))
            return Path.GetFileName(file);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException
            or NotSupportedException or UnauthorizedAccessException)
        {
        }
      }
      return null;
    }
    finally
    {
      // Bulunduğunda döngü erken biter; kalan süreçler de bırakılır.
      foreach (var process in processes) process.Dispose();
    }
  }

  private static long? FreeBytes(string path)
  {
    try
    {
      var root = Path.GetPathRoot(Path.GetFullPath(path));
      return string.IsNullOrEmpty(root) ? null : new DriveInfo(root).AvailableFreeSpace;
    }
    catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
    {
      return null;
    }
  }

  private static long ToMb(long bytes) => bytes / (1024 * 1024);

  private static PreflightResult Blocked(string reason) => new(false, reason, false);
}
