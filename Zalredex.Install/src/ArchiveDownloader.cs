using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using Zalredex.Core;

namespace Zalredex.Install;

/// <summary>
/// Çeviri arşivlerini SHA-256 özetine göre adlandırılmış bir önbelleğe indirir:
/// <c>&lt;sha&gt;.zip</c> tamamlanmış ve doğrulanmış arşiv, <c>&lt;sha&gt;.part</c> yarım indirme.
/// Yarım indirme, dosyanın boyundan sürdürülür.
/// </summary>
public sealed class ArchiveDownloader
{
  private const string ArchiveExtension = ".zip";
  private const string PartialExtension = ".part";
  private static readonly TimeSpan ReportInterval = TimeSpan.FromMilliseconds(200);

  private readonly ApiClient _api;
  private readonly string _cacheRoot;

  public ArchiveDownloader(ApiClient api, string cacheRoot)
  {
    _api = api ?? throw new ArgumentNullException(nameof(api));
    _cacheRoot = cacheRoot;
  }

  /// <summary>64 onaltılık karakter.</summary>
  public static bool IsValidSha256(string? sha256) =>
      sha256 is { Length: 64 } && sha256.All(char.IsAsciiHexDigit);

  /// <summary>
  /// Arşivi indirir (ya da önbellekten verir), boyutunu ve özetini denetler ve yolunu döndürür.
  /// Boyut ya da özet tutmazsa yarım dosya silinir ve <see cref="InvalidDataException"/> atılır.
  /// </summary>
  public async Task<string> DownloadAsync(string downloadToken, string sha256, long? size,
      IProgress<DownloadProgress>? progress, CancellationToken ct)
  {
    var key = sha256.ToLowerInvariant();
    Directory.CreateDirectory(_cacheRoot);
    var archive = Path.Combine(_cacheRoot, key + ArchiveExtension);
    var partial = Path.Combine(_cacheRoot, key + PartialExtension);

    // Önbellekteki arşiv yalnızca özeti hâlâ tutuyorsa kullanılır.
    if (File.Exists(archive))
    {
      if (Matches(archive, key, size)) return archive;
      File.Delete(archive);
    }

    long offset = File.Exists(partial) ? new FileInfo(partial).Length : 0;
    if (size is { } expected && offset > expected)
    {
      File.Delete(partial);
      offset = 0;
    }

    // Yarım dosya zaten tam boydaysa sunucuya gitmeden denetlenir.
    if (size is null || offset < size)
    {
      using var response = await _api.OpenArchiveAsync(downloadToken, offset, ct).ConfigureAwait(false);
      // 206 değilse sunucu dosyanın tamamını gönderiyor; baştan yazılır.
      if (response.StatusCode != HttpStatusCode.PartialContent) offset = 0;
      var total = size ?? (response.Content.Headers.ContentLength is { } length ? offset + length : null);

      await using var input = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
      await using var output = new FileStream(partial, offset > 0 ? FileMode.Append : FileMode.Create,
          FileAccess.Write, FileShare.None, 81920, useAsync: true);
      var buffer = new byte[81920];
      var received = offset;
      var clock = Stopwatch.StartNew();
      var lastReport = -ReportInterval;
      int read;
      while ((read = await input.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
      {
        await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
        received += read;
        if (progress is null || clock.Elapsed - lastReport < ReportInterval) continue;
        lastReport = clock.Elapsed;
        progress.Report(Progress(received, offset, total, clock.Elapsed));
      }
      await output.FlushAsync(ct).ConfigureAwait(false);
      progress?.Report(Progress(received, offset, total, clock.Elapsed));
    }

    if (!Matches(partial, key, size))
    {
      File.Delete(partial);
      throw new InvalidDataException(
          "İndirilen dosya beklenen dosyayla eşleşmedi (boyut ya da bütünlük özeti farklı); dosya silindi. Tekrar deneyin.");
    }
    File.Move(partial, archive, overwrite: true);
    return archive;
  }

  private static DownloadProgress Progress(long received, long offset, long? total, TimeSpan elapsed)
  {
    // Hız yalnızca bu oturumda inen baytlardan hesaplanır.
    var speed = elapsed.TotalSeconds > 0 ? (received - offset) / elapsed.TotalSeconds : 0;
    TimeSpan? remaining = total is { } t && speed > 0 ? TimeSpan.FromSeconds(Math.Max(0, t - received) / speed) : null;
    return new DownloadProgress(received, total, speed, remaining);
  }

  private static bool Matches(string path, string sha256, long? size)
  {
    if (size is { } expected && new FileInfo(path).Length != expected) return false;
    using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan);
    return Convert.ToHexStringLower(SHA256.HashData(stream)) == sha256;
  }

  /// <summary>Tamamlanmış arşivleri siler; yarım indirmeler sürdürülebilsin diye kalır.</summary>
  public void PurgeArchives()
  {
    foreach (var file in CachedFiles().Where(f => f.EndsWith(ArchiveExtension, StringComparison.OrdinalIgnoreCase)))
      TryDelete(file);
  }

  /// <summary>Bir arşivin önbellekteki tam ve yarım dosyasını siler.</summary>
  public void ClearCache(string sha256)
  {
    var key = sha256.ToLowerInvariant();
    TryDelete(Path.Combine(_cacheRoot, key + ArchiveExtension));
    TryDelete(Path.Combine(_cacheRoot, key + PartialExtension));
  }

  /// <summary>Özeti <paramref name="keepSha256"/> içinde olmayan bütün önbellek dosyalarını siler.</summary>
  public void Prune(IEnumerable<string> keepSha256)
  {
    var keep = new HashSet<string>(keepSha256, StringComparer.OrdinalIgnoreCase);
    foreach (var file in CachedFiles())
      if (!keep.Contains(Path.GetFileNameWithoutExtension(file)))
        TryDelete(file);
  }

  private IEnumerable<string> CachedFiles() =>
      Directory.Exists(_cacheRoot)
          ? Directory.EnumerateFiles(_cacheRoot).Where(f =>
              f.EndsWith(ArchiveExtension, StringComparison.OrdinalIgnoreCase)
              || f.EndsWith(PartialExtension, StringComparison.OrdinalIgnoreCase)).ToList()
          : [];

  private static void TryDelete(string path)
  {
    try { if (File.Exists(path)) File.Delete(path); }
    catch (IOException) { }
    catch (UnauthorizedAccessException) { }
  }
}
