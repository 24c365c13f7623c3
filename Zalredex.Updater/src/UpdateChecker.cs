/*
 * Fetches a signed release manifest from the version-check endpoint through the supplied
 * HttpClient, verifies the decoded manifest bytes against the embedded release key before parsing
 * them, then filters by schema, channel, version and upgrade path. Dismiss and ResetDismissal set
 * a per-instance version that later CheckAsync calls use to suppress a non-mandatory offer of that
 * exact version.
 */
using System.Net.Http;
using System.Threading;

namespace Zalredex.Updater;

/// <summary>
/// Yayın manifestosunu denetler; yalnız imzası doğrulanmış ve kanalı eşleşen manifesti kabul eder.
/// </summary>
public sealed class UpdateChecker
{
    private readonly HttpClient _http;
    private readonly string _currentVersion;
    /// <summary>
    /// Null means nothing is dismissed; set only through Dismiss and cleared by ResetDismissal.
    /// </summary>
    private string? _dismissedVersion;

    public UpdateChecker(HttpClient http, string currentVersion)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _currentVersion = currentVersion;
    }

    public void Dismiss(string version) => _dismissedVersion = version;
    public void ResetDismissal() => _dismissedVersion = null;

    public async Task<UpdateCheckResult> CheckAsync(CancellationToken ct = default)
    {
        if (!SignatureVerifier.IsConfigured)
            return UpdateCheckResult.None("Yayın imza anahtarı gömülü değil; güncelleme kontrolü atlandı.");

        SignedManifestResponse? response;
        try
        {
            // The linked source cancels on either the caller's token or the five-second limit, and
            // both surface below as OperationCanceledException with the timeout message.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(5));
            response = await _http.GetFromJsonSafeAsync<SignedManifestResponse>(
                "/api/desktop/version-check", timeout.Token).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            return UpdateCheckResult.Failed($"Manifesto alınamadı: {ex.Message}");
        }
        catch (OperationCanceledException)
        {
            return UpdateCheckResult.Failed("Manifesto isteği zaman aşımına uğradı.");
        }

        if (response?.Manifest is null) return UpdateCheckResult.Failed("Sunucu manifesto döndürmedi.");

        byte[] manifestBytes;
        try { manifestBytes = Convert.FromBase64String(response.Manifest); }
        catch (FormatException) { return UpdateCheckResult.Failed("Manifesto biçimi geçersiz."); }

        // The signature covers the decoded bytes exactly as received, so parsing runs only on
        // content that passed verification.
        if (!SignatureVerifier.Verify(manifestBytes, response.Signature))
            return UpdateCheckResult.Failed("Manifesto imzası doğrulanamadı; güncelleme yok sayıldı.");

        var manifest = UpdateManifest.Parse(manifestBytes);
        if (manifest is null) return UpdateCheckResult.Failed("Manifesto ayrıştırılamadı.");

        if (manifest.Schema != 1)
            return UpdateCheckResult.Failed($"Bilinmeyen manifesto sürümü: {manifest.Schema}");

        if (!string.Equals(manifest.Channel, "stable", StringComparison.OrdinalIgnoreCase))
            return UpdateCheckResult.None($"Başka kanalın manifestosu: {manifest.Channel}");

        if (!manifest.IsNewerThan(_currentVersion)) return UpdateCheckResult.None("Zaten güncel.");

        // The manifest is still returned with ManualDownloadRequired set, so the caller can point
        // to a manual download even though UpdateAvailable is false.
        if (!manifest.CanUpgradeFrom(_currentVersion))
        {
            return new UpdateCheckResult
            {
                UpdateAvailable = false,
                Manifest = manifest,
                ManualDownloadRequired = true,
                Diagnostic = $"Bu sürüme doğrudan yükseltilemiyor (en az {manifest.MinUpgradableFrom} gerekiyor).",
            };
        }

        // Mandatory releases ignore dismissal; otherwise, after Dismiss("2.1.0"), a manifest for
        // "2.1.0" returns None, while "2.1.1" is offered again.
        if (!manifest.Mandatory &&
            string.Equals(_dismissedVersion, manifest.Version, StringComparison.OrdinalIgnoreCase))
        {
            return UpdateCheckResult.None("Kullanıcı bu sürümü reddetmişti.");
        }

        return new UpdateCheckResult { UpdateAvailable = true, Manifest = manifest };
    }
}
