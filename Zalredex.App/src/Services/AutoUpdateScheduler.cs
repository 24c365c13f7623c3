using System.Globalization;
using Zalredex.App.Windows;
using Zalredex.Core;
using Zalredex.Steam;

namespace Zalredex.App.Services;

/// <summary>
/// Background automatic update loop. It periodically checks whether the installed translations have new versions;
/// it installs them automatically only when the play session monitor reports that updating is possible.
///
/// If the check or installation fails, it fails silently, with only a diagnostic log entry.
/// </summary>
public sealed class AutoUpdateScheduler : IDisposable
{
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan StartupDelay = TimeSpan.FromMinutes(2);
    private const int MaxAutoAttempts = 3;

    private readonly ITranslationUpdateSource _updates;
    private readonly IInstallDispatcher _queue;
    private readonly AppSettings _settings;
    private readonly PlaySessionMonitor _monitor;
    private readonly Func<CancellationToken, Task<IReadOnlyList<string>>> _gameFolders;
    private readonly CancellationTokenSource _cts = new();

    // Failure memory: at most three automatic attempts for each (game, translation, revision) triple;
    // the wait grows while the same revision keeps failing. A new revision bypasses the throttle.
    private readonly Dictionary<string, (int Failures, DateTimeOffset RetryAfter)> _failures = new(StringComparer.Ordinal);
    private bool _disposed;

    public AutoUpdateScheduler(
        ITranslationUpdateSource updates,
        IInstallDispatcher queue,
        AppSettings settings,
        PlaySessionMonitor monitor,
        Func<CancellationToken, Task<IReadOnlyList<string>>> gameFolders)
    {
        _updates = updates ?? throw new ArgumentNullException(nameof(updates));
        _queue = queue ?? throw new ArgumentNullException(nameof(queue));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _monitor = monitor ?? throw new ArgumentNullException(nameof(monitor));
        _gameFolders = gameFolders ?? throw new ArgumentNullException(nameof(gameFolders));
    }

    /// <summary>
    /// Raised after an automatic installation succeeded, or when its failure is reported.
    /// </summary>
    public event EventHandler<AutoInstallResult>? AutoInstallCompleted;

    /// <summary>
    /// The loop task is not awaited; RunLoopAsync catches everything except cancellation itself,
    /// and Dispose ends it through _cts.
    /// </summary>
    public void Start() => _ = RunLoopAsync(_cts.Token);

    /// <summary>
    /// Availability check that can be used by the UI: runs the idle/game checks without starting an installation.
    /// </summary>
    public async Task<PlaySessionStatus> EvaluateAvailabilityAsync(CancellationToken ct = default)
    {
        var folders = await _gameFolders(ct).ConfigureAwait(false);
        return _monitor.Evaluate(folders,
            _settings.Get(AppSettings.Keys.UpdateWhenIdle),
            TimeSpan.FromMinutes(_settings.Get(AppSettings.Keys.UpdateIdleMinutes)));
    }

    private async Task RunLoopAsync(CancellationToken ct)
    {
        try
        {
            // After the UI has opened, let the startup work run first.
            await Task.Delay(StartupDelay, ct).ConfigureAwait(false);
            while (!ct.IsCancellationRequested)
            {
                try { await TickAsync(ct).ConfigureAwait(false); }
                catch (Exception ex) when (ex is not OperationCanceledException) { AppLog.Warn("Otomatik güncelleme turu başarısız: " + ex.Message); }

                // The interval is counted from the end of a pass, so passes never overlap.
                await Task.Delay(Interval, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { /* shutting down */ }
    }

    /// <summary>One check-and-install pass; returns silently whenever it has to wait.</summary>
    internal async Task TickAsync(CancellationToken ct)
    {
        if (!_settings.Get(AppSettings.Keys.AutoUpdateTranslations)) return;
        if (_queue.HasActiveJobs) return; // Another installation is in progress: do not run two at once.

        // A throttled update is skipped before availability is checked, so it costs no evaluation.
        var updates = await _updates.FindTranslationUpdatesAsync(ct).ConfigureAwait(false);
        if (updates.Count == 0) return;

        foreach (var update in updates)
        {
            ct.ThrowIfCancellationRequested();
            if (IsBackingOff(update)) continue; // Throttle window of a repeating failure.

            // Re-evaluate for every game: once updating is not possible, the remaining games wait for the next cycle.
            var status = await EvaluateAvailabilityAsync(ct).ConfigureAwait(false);
            if (!status.IsAvailable)
            {
                AppLog.Info($"Otomatik güncelleme ertelendi ({status.Reason}): {update.GameName}");
                // This is return, not continue: the remaining updates also wait for the next pass.
                return;
            }

            await ApplyAsync(update, ct).ConfigureAwait(false);
        }
    }

    private async Task ApplyAsync(PendingTranslationUpdate update, CancellationToken ct)
    {
        AppLog.Info("Otomatik güncelleme başlıyor: " + update.GameName);
        var outcome = await _queue.InstallAutomaticallyAsync(update, ct).ConfigureAwait(false);

        var firstFailure = false;
        if (outcome.Success)
        {
            // A success clears the failure memory for this exact key.
            _failures.Remove(BackoffKey(update));
        }
        else
        {
            firstFailure = RecordFailure(update, outcome.Error);
            AppLog.Warn("Otomatik güncelleme başarısız: " + update.GameName + " — " + outcome.Error);
        }

        // A success, or the first failure of this (game, translation, revision), is reported to listeners.
        if (outcome.Success || firstFailure)
        {
            AutoInstallCompleted?.Invoke(this, new AutoInstallResult
            {
                GameName = update.GameName,
                SteamAppId = update.Install.SteamAppId,
                TranslationId = update.Install.TranslationId,
                Success = outcome.Success,
                Error = outcome.Error
            });
        }
    }

    /// <summary>
    /// Invariant culture keeps the numeric parts formatted the same whatever the user's locale.
    /// </summary>
    private static string BackoffKey(PendingTranslationUpdate update)
        => string.Create(CultureInfo.InvariantCulture, $"{update.Install.SteamAppId}:{update.Translation.Id}:{update.Translation.Revision}");

    /// <summary>
    /// Once a key reaches MaxAutoAttempts, it stays blocked whatever RetryAfter says. Only a new
    /// revision, and so a new key, or a success clears it.
    /// </summary>
    private bool IsBackingOff(PendingTranslationUpdate update)
        => _failures.TryGetValue(BackoffKey(update), out var entry)
           && (entry.Failures >= MaxAutoAttempts || DateTimeOffset.UtcNow < entry.RetryAfter);

    /// <summary>Advances the failure memory and returns true for the first recorded failure of this revision.</summary>
    private bool RecordFailure(PendingTranslationUpdate update, string error)
    {
        var key = BackoffKey(update);
        var failures = _failures.TryGetValue(key, out var previous) ? previous.Failures + 1 : 1;

        // Failures that will not go away by waiting stop the automatic attempts for this revision at once.
        if (IsPermanentFailure(error)) failures = MaxAutoAttempts;

        // 15, 30, 60 minutes before the next attempts on the same revision.
        var backoff = TimeSpan.FromMinutes(15 * Math.Pow(2, Math.Max(0, failures - 1)));
        // With failures 1, 2 and 3 the backoff is 15·2⁰, 15·2¹ and 15·2² minutes. A permanent
        // error jumps straight to 3, which IsBackingOff then blocks.
        _failures[key] = (failures, DateTimeOffset.UtcNow + backoff);

        // This is true only when no entry existed before, whether or not the error is permanent.
        return previous.Failures == 0;
    }

    /// <summary>
    /// Errors that will not disappear by waiting without an outside action, matched by keywords in the message.
    /// </summary>
    internal static bool IsPermanentFailure(string? error)
    {
        // Null or blank errors are never treated as permanent, so they follow the normal retry
        // schedule.
        if (string.IsNullOrWhiteSpace(error)) return false;
        // This is a case-insensitive substring match on the error text. Rewording those messages
        // where they are produced changes this classification.
        return error.Contains("yazma izniniz yok", StringComparison.OrdinalIgnoreCase)
            || error.Contains("bulunamadı", StringComparison.OrdinalIgnoreCase)
            || error.Contains("sürümü gerekiyor", StringComparison.OrdinalIgnoreCase)
            || error.Contains("güvenlik denetiminden geçemedi", StringComparison.OrdinalIgnoreCase)
            || error.Contains("güncelleyin", StringComparison.OrdinalIgnoreCase);
    }

    public void Dispose()
    {
        if (_disposed) return;
        // The flag makes a second Dispose a no-op, so the already disposed CTS is not cancelled
        // again.
        _disposed = true;
        _cts.Cancel();
        _cts.Dispose();
    }
}
