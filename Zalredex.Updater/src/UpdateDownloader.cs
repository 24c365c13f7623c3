/*
 * Streams the package named by an update manifest into a file under the given directory, hashing
 * each chunk with SHA-256 and reporting progress after every chunk it writes. The file is returned
 * only when its byte count matches the manifest's size (when that size is positive) and its hex
 * digest matches the manifest's digest, ignoring case. On any exception, including cancellation
 * and the size and digest mismatches, deleting the written file is attempted before the same
 * exception is rethrown.
 */
using System.Net.Http;
using System.Security.Cryptography;

namespace Zalredex.Updater;

/// <summary>
/// İmzalı manifestonun gösterdiği kurulum paketini indirir; boyutu ve SHA-256 özeti tutmayan dosyayı siler ve reddeder.
/// </summary>
public sealed class UpdateDownloader
{
    /// <summary>
    /// Supplied by the caller and never disposed here.
    /// </summary>
    private readonly HttpClient _http;

    public UpdateDownloader(HttpClient http) => _http = http;

    /// <summary>Doğrulanmış paketin yolunu döndürür. Özet ya da boyut tutmazsa <see cref="InvalidDataException"/>.</summary>
    public async Task<string> DownloadAsync(UpdateManifest manifest, string directory,
        IProgress<UpdateDownloadProgress>? progress = null, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(manifest.PackageUrl) || string.IsNullOrWhiteSpace(manifest.PackageSha256))
            throw new InvalidDataException("Manifestoda paket adresi ya da özeti yok.");

        Directory.CreateDirectory(directory);
        // The name depends only on the version, so FileMode.Create below overwrites an earlier
        // download of the same version.
        var path = Path.Combine(directory, $"ZalredexKurulum-{manifest.Version}.exe");
        // A size of zero or less counts as unknown: no cap or final length check applies, and
        // progress reports carry no total, so they show no percent.
        long? total = manifest.PackageSize > 0 ? manifest.PackageSize : null;
        long received = 0;
        try
        {
            // Göreli adres HttpClient.BaseAddress'e göre çözülür.
            using var response = await _http.GetAsync(manifest.PackageUrl, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
            await using (var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[81920];
                int read;
                while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    received += read;
                    // Beklenenden büyük paket sonuna kadar indirilmez.
                    if (total is { } max && received > max)
                        throw new InvalidDataException("Paket beklenenden büyük.");
                    // The chunk is hashed and written only after the size check passes, so an
                    // oversized chunk never reaches the file.
                    sha.AppendData(buffer, 0, read);
                    await file.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                    progress?.Report(new UpdateDownloadProgress(received, total));
                }
            }

            if (total is { } size && received != size)
                throw new InvalidDataException($"Paket boyutu tutmuyor ({received} / {size} bayt).");
            // Convert.ToHexString returns upper-case hex, so the comparison with the manifest's
            // digest ignores case.
            if (!string.Equals(Convert.ToHexString(sha.GetHashAndReset()), manifest.PackageSha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Paketin SHA-256 özeti tutmuyor; indirilen dosya silindi.");
            return path;
        }
        catch
        {
            // Only IO and access errors from the delete are swallowed, so the bare throw rethrows
            // the original exception with its stack trace.
            try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            throw;
        }
    }
}
