using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using Zalredex.App.Windows;
using Zalredex.Core;
using Zalredex.Core.Models;
using Zalredex.Updater;

namespace Zalredex.App.Services;

/// <summary>
/// Uygulama otomatik güncellemesini ve kurulu oyunlara yeni çeviri
/// yüklenip yüklenmediğini periyodik olarak denetler; sonuçları duyurur.
/// İndirme, kanıt doğrulama ve keyfi komut çalıştırma burada YOKTUR.
///
///  • Uygulama güncellemesi: başlangıçta + her 6 saatte bir denetim.
///  • Çeviri güncellemesi denetimi: 30 dakikada bir.
/// </summary>
public sealed class UpdateService : ITranslationUpdateSource, IDisposable
{
    public event EventHandler<UpdateManifest>? AppUpdateAvailable;
    public event EventHandler<UpdateManifest>? AppUpdateManualRequired;
    public event EventHandler<TranslationUpdateInfo>? TranslationUpdatesAvailable;

    private static readonly TimeSpan AppCheckInterval = TimeSpan.FromHours(6);
    private static readonly TimeSpan TranslationCheckInterval = TimeSpan.FromMinutes(30);

    private readonly UpdateChecker _checker;
    private readonly ApiClient _api;
    private readonly LocalDb _db;
    private readonly AppSettings _settings;
    private readonly CancellationTokenSource _cts = new();
    private bool _disposed;
    /// <summary>
    /// Holds 0 or 1 and is changed only through Interlocked, so at most one CheckTranslationsSoon
    /// run is in flight at a time.
    /// </summary>
    private int _soonCheckRunning;

    public UpdateService(HttpClient http, ApiClient api, LocalDb db, AppSettings settings)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _db = db ?? throw new ArgumentNullException(nameof(db));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        // The checker compares against AppConfig.AppVersion as read once, when this service is
        // built.
        _checker = new UpdateChecker(http, AppConfig.AppVersion);
    }

    public void Start()
    {
        // Call once: each call starts another pair of loops on _cts, and only Dispose stops them.
        _ = RunLoopAsync(AppCheckInterval, CheckAppUpdateAsync, _cts.Token);
        _ = RunLoopAsync(TranslationCheckInterval, CheckTranslationUpdatesAsync, _cts.Token);
    }

    /// <summary>Planlı turu beklemeden arka planda bir çeviri güncelleme
    /// denetimi başlatır; süren bir denetim varsa yenisi başlatılmaz.</summary>
    public void CheckTranslationsSoon()
    {
        if (_disposed)
        {
            return;
        }

        // Exchange returns the previous value; 1 means a check is already running, so this request
        // is dropped rather than queued.
        if (Interlocked.Exchange(ref _soonCheckRunning, 1) == 1)
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                await CheckTranslationUpdatesAsync(_cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                // Reset in finally so a failed or cancelled check does not block later requests.
                Interlocked.Exchange(ref _soonCheckRunning, 0);
            }
        });
    }

    /// <summary>Kapatılmış güncelleme bildirimlerini sıfırlar.</summary>
    public void ResetDismissal() => _checker.ResetDismissal();

    /// <summary>Verilen sürüm için uygulama güncelleme bildirimini kapatır.</summary>
    public void DismissAppUpdate(string version) => _checker.Dismiss(version);

    /// <summary>Kullanıcı talebiyle hemen bir uygulama güncelleme denetimi.
    /// manual=true susmayı aşar; bulunursa olay zaten tetiklenmiş olur.</summary>
    public async Task<UpdateManifest?> CheckAppUpdateNowAsync(
        bool manual = false,
        CancellationToken ct = default)
    {
        if (manual)
        {
            // Clearing dismissals lets an explicit check report a version the user had dismissed
            // before.
            _checker.ResetDismissal();
        }

        try
        {
            var result = await _checker.CheckAsync(ct).ConfigureAwait(false);
            // Only this method sets LastCheckFailed and LastManualRequired; the periodic loop
            // leaves them unchanged.
            LastCheckFailed = result.CheckFailed;
            if (result.CheckFailed)
            {
                AppLog.Warn("Güncelleme denetimi başarısız: " + result.Diagnostic);
            }

            if (result.ManualDownloadRequired && result.Manifest is not null)
            {
                // A manual-download result wins and returns null even though a manifest exists;
                // callers read LastManualRequired instead.
                LastManualRequired = result.Manifest;
                AppUpdateManualRequired?.Invoke(this, result.Manifest);
                return null;
            }

            // Cleared on every other outcome, including a failed check.
            LastManualRequired = null;
            if (!result.UpdateAvailable || result.Manifest is null)
                return null;

            AppUpdateAvailable?.Invoke(this, result.Manifest);
            return result.Manifest;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // TaskCanceledException covers both ct cancellation and HttpClient timeouts; both
            // count as a failed check and are not rethrown.
            LastCheckFailed = true;
            AppLog.Warn("Güncelleme denetimi başarısız: " + ex.Message);
            return null;
        }
    }

    /// <summary>En son manuel denetim hata/başarı durumu.</summary>
    public bool LastCheckFailed { get; private set; }

    /// <summary>Son manuel denetimde elle indirme gerektiren sürüm; yoksa null.</summary>
    public UpdateManifest? LastManualRequired { get; private set; }

    private static async Task RunLoopAsync(TimeSpan interval, Func<CancellationToken, Task> action, CancellationToken ct)
    {
        // İlk denetim: açılışın hemen üstüne binmesin diye kısa bir gecikme.
        try
        {
            // Cancellation during this first delay ends the loop quietly before any check runs.
            await Task.Delay(TimeSpan.FromSeconds(5), ct).ConfigureAwait(false);
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // Per-round errors, a request's timeout among them, are only logged, so one
                    // failed round does not stop the loop; cancelling ct reaches the outer catch
                    // and ends it.
                    await action(ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
                {
                    AppLog.Warn($"Güncelleme denetimi turu başarısız: {ex.Message}");
                }

                // The interval counts from the end of a round: a one-minute check with a 30-minute
                // interval starts every 31 minutes.
                await Task.Delay(interval, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task CheckAppUpdateAsync(CancellationToken ct)
    {
        // Read every round, so toggling the setting takes effect at the next round without a
        // restart; CheckAppUpdateNowAsync ignores it.
        if (!_settings.Get(AppSettings.Keys.AutoUpdateApp))
        {
            return;
        }

        var result = await _checker.CheckAsync(ct).ConfigureAwait(false);
        if (result.ManualDownloadRequired && result.Manifest is not null)
        {
            AppUpdateManualRequired?.Invoke(this, result.Manifest);
            return;
        }

        if (!result.UpdateAvailable || result.Manifest is null)
        {
            return;
        }

        AppUpdateAvailable?.Invoke(this, result.Manifest);
    }

    /// <summary>
    /// Uygulamanın kurduğu çevirilerde (LocalDb) yeni revizyon
    /// var mı denetler. Listelenen hiçbir paket KURULMAZ; yalnız duyuru üretilir.
    /// </summary>
    public async Task<IReadOnlyList<PendingTranslationUpdate>> FindTranslationUpdatesAsync(CancellationToken ct = default)
    {
        // Without a session, no request is sent and an empty list is returned.
        if (!_api.IsAuthenticated)
        {
            return Array.Empty<PendingTranslationUpdate>();
        }

        var installs = _db.GetInstalls();
        if (installs.Count == 0)
        {
            return Array.Empty<PendingTranslationUpdate>();
        }

        // Distinct sends each game once, even when several installs share a SteamAppId.
        var library = await _api.GetLibraryAsync(
            installs.Select(i => i.SteamAppId).Distinct().ToArray(),
            ct).ConfigureAwait(false);

        var pending = new List<PendingTranslationUpdate>();
        foreach (var install in installs)
        {
            var match = library.Games.FirstOrDefault(g => g.SteamAppId == install.SteamAppId);
            var translation = match?.Translations.FirstOrDefault(t => t.Id == install.TranslationId);
            // Example: installed revision 3 with server revision 4 is pending, but 3 is not. A
            // null ArchiveSigned is accepted; only an explicit false rejects. Installs whose game
            // or translation is missing from the library are skipped.
            if (IsPendingUpdate(translation, install))
            {
                // The locally stored game name wins, with the server name as a fallback.
                pending.Add(new PendingTranslationUpdate
                {
                    Install = install,
                    Translation = translation!,
                    GameName = install.GameName ?? translation!.GameName,
                });
            }
        }

        return pending;
    }

    /// <summary>Yalnız kurulu revizyondan yeni ve imzasız olarak işaretlenmemiş çeviriyi kabul eder.</summary>
    internal static bool IsPendingUpdate(
        [NotNullWhen(true)] TranslationSummary? translation,
        InstallRecord install) =>
        translation is not null &&
        translation.Revision > install.Revision &&
        translation.ArchiveSigned != false;

    private async Task CheckTranslationUpdatesAsync(CancellationToken ct)
    {
        try
        {
            var pending = await FindTranslationUpdatesAsync(ct).ConfigureAwait(false);
            if (pending.Count == 0)
            {
                return;
            }

            // Raised only when something is pending; GameNames can repeat a game that has several
            // installs.
            TranslationUpdatesAvailable?.Invoke(this, new TranslationUpdateInfo
            {
                Count = pending.Count,
                GameNames = new List<string>(pending.Select(p => p.GameName)),
            });
        }
        catch (ApiException)
        {
            // Oturum/yetki hataları ayrı bir akışta ele alınır; denetim
            // bir sonraki turda sessizce yeniden denenir.
        }
        catch (Exception ex) when (
            ex is JsonException or
                HttpRequestException or
                IOException or
                NotSupportedException)
        {
            AppLog.Warn($"Çeviri güncelleme denetimi başarısız: {ex.Message}");
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set first, so CheckTranslationsSoon returns early after disposal; a second Dispose does
        // nothing.
        _disposed = true;
        _cts.Cancel();
        _cts.Dispose();
    }
}
