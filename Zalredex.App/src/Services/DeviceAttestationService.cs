using Zalredex.App.Windows;
using Zalredex.Core;
using Zalredex.Core.Models;
using Zalredex.Device;

namespace Zalredex.App.Services;

/// <summary>
/// Sends device reports: fresh nonce → install id + device components → attestation request.
/// Collection runs in the background; the heartbeat has its own 24-hour timer.
/// Any failure is only a log line (the main flow must not be disrupted).
/// </summary>
public sealed class DeviceAttestationService : IDisposable
{
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromHours(24);

    private readonly ApiClient _api;
    private readonly InstallIdentity _install;
    private readonly Timer _heartbeat;
    private int _running;

    public DeviceAttestationService(ApiClient api, string dataDirectory)
    {
        ArgumentNullException.ThrowIfNull(api);
        _api = api;
        _install = new InstallIdentity(dataDirectory);
        // Both due time and period are infinite, so the timer stays idle until StartHeartbeat arms
        // it. Each tick starts a report without awaiting it.
        _heartbeat = new Timer(_ => _ = RunAsync("heartbeat"), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }

    /// <summary>24-hour heartbeat; other reports are sent through <see cref="RunAsync"/>.</summary>
    public void StartHeartbeat() => _heartbeat.Change(HeartbeatInterval, HeartbeatInterval);

    /// <summary>
    /// Sends one report: nonce → collect → attest. <paramref name="trigger"/> is sent with the report.
    /// While a report is in progress, further calls return at once.
    /// </summary>
    public async Task RunAsync(string trigger)
    {
        // The session check comes before the flag is claimed, so an unauthenticated call never
        // touches _running.
        if (!_api.IsAuthenticated) return;
        // Exchange claims the flag atomically, so only the caller that saw 0 continues. Any
        // overlapping call, heartbeat or manual, just returns.
        if (Interlocked.Exchange(ref _running, 1) == 1) return;

        try
        {
            var (payload, summary) = await BuildPayloadAsync(trigger).ConfigureAwait(false);
            var result = await _api.AttestDeviceAsync(payload).ConfigureAwait(false);
            AppLog.Info($"Cihaz raporu ({trigger}): durum {result.Status}; {summary}");
        }
        catch (ApiException ex) when (ex.ErrorCode == "DEVICE_IDENTITY_OFF")
        {
            AppLog.Info("Cihaz kimliği sunucuda kapalı; rapor gönderilmedi.");
        }
        catch (ApiException ex)
        {
            AppLog.Warn("Cihaz raporu gönderilemedi (" + trigger + "): " + ex.Message);
        }
        finally
        {
            // The flag is released on every path so the next trigger can run.
            Volatile.Write(ref _running, 0);
        }
    }

    /// <summary>
    /// Reports a pairing the user denied; no session is required.
    /// </summary>
    public async Task SendDeniedAsync(PairingStart pairing)
    {
        // This path neither checks the session nor uses the _running guard, so it can run
        // alongside a heartbeat report.
        ArgumentNullException.ThrowIfNull(pairing);
        try
        {
            var (payload, summary) = await BuildPayloadAsync("login_denied").ConfigureAwait(false);
            await _api.AttestDeniedPairingAsync(pairing, payload).ConfigureAwait(false);
            AppLog.Info("Cihaz raporu (reddedilen eşleştirme) gönderildi; " + summary);
        }
        catch (ApiException ex)
        {
            AppLog.Warn("Reddedilen eşleştirme raporu gönderilemedi: " + ex.Message);
        }
    }

    private async Task<(DeviceAttestationPayload Payload, string Summary)> BuildPayloadAsync(string trigger)
    {
        // A new nonce is requested for every report and is used in that one payload.
        var nonce = await _api.GetDeviceNonceAsync().ConfigureAwait(false);
        // The install-id file and device collection run on the thread pool, keeping that work off
        // the caller's thread.
        var (hash, snap) = await Task.Run(() => (_install.LoadOrCreateHash(), DeviceCollector.Collect()))
            .ConfigureAwait(false);

        var payload = new DeviceAttestationPayload
        {
            Nonce = nonce.Nonce,
            InstallId = hash,
            Consent = true,
            Trigger = trigger,
            Components = snap.Components,
            WinSid = snap.WinSidHash,
            Hints = new DeviceHints(snap.VirtualMachine, snap.Sandbox)
        };

        return (payload, DeviceCollector.Summarize(snap));
    }

    public void Dispose() => _heartbeat.Dispose();
}
