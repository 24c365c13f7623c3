using System.Collections.ObjectModel;
using System.Windows.Threading;
using Zalredex.Core;
using Zalredex.Core.Models;
using Zalredex.Install;
using Zalredex.App.Windows;

namespace Zalredex.App.Services;

/// <summary>
/// Serializes installs, so only one <see cref="InstallEngine.InstallAsync"/> runs at a time.
/// </summary>
public sealed class InstallManager : IInstallDispatcher, IDisposable
{
    private readonly InstallEngine _engine;
    /// <summary>
    /// Capacity one: installs and RunExclusiveAsync work share this gate, so at most one of them
    /// holds it at any moment.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Newest job first; Enqueue marshals reads and inserts of this collection to the UI dispatcher
    /// when one exists.
    /// </summary>
    public ObservableCollection<InstallJob> Jobs { get; } = new();

    public event EventHandler<InstallJob>? JobCompleted;

    public InstallManager(InstallEngine engine)
    {
        _engine = engine ?? throw new ArgumentNullException(nameof(engine));
    }

    /// <summary>
    /// Idempotent: a repeated request for a translation that is already queued or running returns
    /// the existing job, so a double click never stages two overlays.
    /// </summary>
    public InstallJob Enqueue(TranslationSummary translation, int steamAppId, string gamePath, string gameName, bool automatic = false)
    {
        // Checked on the UI thread, because Jobs is also changed there when jobs finish or are
        // retried.
        InstallJob? existing = null;
        void FindExisting() =>
            existing = Jobs.FirstOrDefault(j => !j.IsFinished && j.SteamAppId == steamAppId && j.Translation.Id == translation.Id);

        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
            dispatcher.Invoke(() => FindExisting());
        else
            FindExisting();
        // Only unfinished jobs count, so a request after the earlier job finished starts a new
        // one.
        if (existing is not null) return existing;

        var job = new InstallJob
        {
            Translation = translation,
            SteamAppId = steamAppId,
            GamePath = gamePath,
            GameName = gameName,
            IsAutomatic = automatic,
        };
        // Inserted at index 0 so the newest job shows at the top of the list.
        var insertDispatcher = System.Windows.Application.Current?.Dispatcher;
        if (insertDispatcher is not null && !insertDispatcher.CheckAccess())
            insertDispatcher.Invoke(() => Jobs.Insert(0, job));
        else
            Jobs.Insert(0, job);

        // Fire and forget: RunAsync waits on the gate itself, and callers observe the result
        // through job.Completion.
        _ = RunAsync(job);
        return job;
    }

    /// <summary>Requests cancellation of a job that can still be cancelled.</summary>
    public static void Cancel(InstallJob job)
    {
        ArgumentNullException.ThrowIfNull(job);
        // A job that is no longer cancellable is left alone, so repeated calls do nothing.
        if (!job.CanCancel) return;

        // Set before cancelling so Report drops progress ticks that arrive after this point.
        job.IsCancelling = true;
        job.StatusText = "İptal ediliyor…";
        job.Cancellation.Cancel();
    }

    /// <summary>Removes a failed job and queues a fresh install of the same translation.</summary>
    public InstallJob Retry(InstallJob job)
    {
        ArgumentNullException.ThrowIfNull(job);
        // The old job is removed before enqueueing; it was finished, so the duplicate check would
        // not have matched it anyway.
        Jobs.Remove(job);
        return Enqueue(job.Translation, job.SteamAppId, job.GamePath, job.GameName, job.IsAutomatic);
    }

    public bool HasActiveJobs => Jobs.Any(j => j.IsRunning);

    /// <summary>Whether this game already has an unfinished install.</summary>
    public bool HasActiveJobFor(int steamAppId) => Jobs.Any(j => j.IsRunning && j.SteamAppId == steamAppId);

    /// <summary>
    /// Runs <paramref name="work"/> off the UI thread while holding the install gate and returns its
    /// result, so it never runs at the same time as an install — it waits its turn instead.
    /// </summary>
    public async Task<T> RunExclusiveAsync<T>(Func<T> work)
    {
        ArgumentNullException.ThrowIfNull(work);
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Task.Run keeps synchronous work off the caller's thread while the gate is held.
            return await Task.Run(work).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Installs an update the user already had, quietly. It flows through the same serialized
    /// install gate as an explicit install, so a background install never runs at the same time
    /// as a user-started install.
    /// </summary>
    public async Task<AutoInstallOutcome> InstallAutomaticallyAsync(PendingTranslationUpdate update, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(update);
        var job = Enqueue(update.Translation, update.Install.SteamAppId, update.Install.GamePath, update.GameName, automatic: true);
        // Cancelling ct stops only this wait; the install itself keeps running.
        var completed = await job.Completion.Task.WaitAsync(ct).ConfigureAwait(false);
        // A failure reason prefers Detail and falls back to StatusText.
        return new AutoInstallOutcome(completed, completed ? null : job.Detail ?? job.StatusText);
    }

    private async Task RunAsync(InstallJob job)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var progress = new Progress<InstallStatus>(status => Report(job, status));
            // Journal paths recorded for this game, de-duplicated without regard to case, are
            // passed on as protected to the engine.
            var protectedJournals = App.Db.GetInstalls()
                .Where(i => i.SteamAppId == job.SteamAppId)
                .Select(i => i.JournalPath)
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            InstallOutcome outcome;
            try
            {
                outcome = await _engine.InstallAsync(
                    job.Translation, job.SteamAppId, job.GamePath,
                    progress: progress,
                    previousJournals: protectedJournals,
                    ct: job.Cancellation.Token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // The worker must finalize the job on every path; otherwise the button would spin until refresh.
                AppLog.Error("Kurulum beklenmedik hata: " + job.GameName, ex);
                // A thrown exception becomes an ordinary failed outcome, so the UI steps below
                // still run.
                outcome = new InstallOutcome { Success = false, Error = $"Beklenmedik hata: {ex.Message}" };
            }
            AppLog.Info(outcome.Success
                ? $"Kuruldu: {job.GameName} (#{job.Translation.Id}, sürüm {job.Translation.Revision})"
                : outcome.Cancelled
                    ? $"Kurulum iptal edildi: {job.GameName} (#{job.Translation.Id})"
                    : $"Kurulum başarısız: {job.GameName} (#{job.Translation.Id}): {outcome.Error}");

            // Job and database updates are made on the UI thread, where the job list is bound.
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // A failure after the previous install was removed leaves no installed
                // translation, so every row for this game is dropped.
                if (!outcome.Success && outcome.PreviousRemoved)
                {
                    foreach (var stale in App.Db.GetInstalls().Where(i => i.SteamAppId == job.SteamAppId).ToList())
                        App.Db.RemoveInstall(stale.SteamAppId, stale.TranslationId);
                    App.NotifyInstallsChanged();
                }

                if (outcome.Success)
                {
                    // Set explicitly because progress reports may not reach 100.
                    job.Progress = 100;
                    job.StatusText = "Kuruldu";
                    job.Detail = null;
                    if (outcome.Record is not null)
                    {
                        App.Db.UpsertInstall(outcome.Record);
                        // Install rows for any other translation of this game are replaced by this one.
                        foreach (var stale in App.Db.GetInstalls().Where(i => i.SteamAppId == job.SteamAppId && i.TranslationId != outcome.Record!.TranslationId).ToList())
                            App.Db.RemoveInstall(stale.SteamAppId, stale.TranslationId);
                        App.NotifyInstallsChanged();
                    }

                    // Show the translation's install note after a manual install.
                    // An automatic update is quiet by definition — never interrupt a session to show notes.
                    if (!job.IsAutomatic && !string.IsNullOrWhiteSpace(job.Translation.InstallNote))
                        AppDialog.Show($"{job.GameName} — kurulum notu", job.Translation.InstallNote.Trim(), DialogKind.Info, primaryText: "Tamam");
                }
                else if (outcome.Cancelled)
                {
                    // A cancel counts as not failed, but Completion still resolves false,
                    // because it carries outcome.Success.
                    job.IsFailed = false;
                    job.IsCancelled = true;
                    job.StatusText = "İptal edildi";
                    job.Detail = outcome.Error;
                }
                else
                {
                    job.IsFailed = true;
                    job.StatusText = outcome.RolledBack ? "Geri alındı" : "Başarısız";
                    job.Detail = outcome.Error;
                }

                job.IsCancelling = false;
                job.IsFinished = true;
                // Settle the taskbar state once nothing is running.
                if (!Jobs.Any(j => j.IsRunning))
                {
                    if (job.IsFailed) TaskbarProgress.SetError();
                    else TaskbarProgress.Clear();
                }
                JobCompleted?.Invoke(this, job);
                // TrySetResult makes the later call in finally a no-op once this one has run.
                job.Completion.TrySetResult(outcome.Success);
            });
        }
        finally
        {
            // Released even if the dispatcher step throws, so the queue never stalls.
            _gate.Release();
            // Fail closed on every exit path.
            job.Completion.TrySetResult(false);
        }
    }

    private static void Report(InstallJob job, InstallStatus status)
    {
        // A cancellation is already spoken for; stale progress ticks must not relabel it.
        if (job.IsCancelling) return;

        switch (status.Stage)
        {
            case InstallStage.Preparing:
                job.StatusText = "Hazırlanıyor";
                job.Detail = status.Message;
                break;
            case InstallStage.Downloading:
                // Ticks without download data leave the current labels as they are.
                if (status.Download is { } download)
                {
                    job.StatusText = "İndiriliyor";
                    if (download.Percent is { } percent) { job.Progress = percent; TaskbarProgress.SetProgress(percent); }
                    job.TransferLabel = FormatDownload(download);
                    job.Detail = status.Message ?? "Arşiv indiriliyor";
                }
                break;
            case InstallStage.Verifying:
                job.StatusText = "Doğrulanıyor";
                job.Detail = status.Message;
                TaskbarProgress.SetIndeterminate();
                break;
            case InstallStage.Applying:
                job.StatusText = "Kuruluyor";
                // ApplyProgress is a fraction; 0.25 is shown as 25.
                if (status.ApplyProgress is { } apply) { job.Progress = apply * 100; TaskbarProgress.SetProgress(apply * 100); }
                job.Detail = status.Message;
                break;
            case InstallStage.Finishing:
                job.StatusText = "Tamamlanıyor";
                job.Detail = null;
                break;
        }
    }

    /// <summary>"12.4 MB / 35.0 MB · 2.0 MB/sn · 12 sn kaldı".</summary>
    private static string FormatDownload(DownloadProgress download)
    {
        var done = FormatSize(download.BytesReceived);
        var total = download.TotalBytes is { } size ? FormatSize(size) : "?";
        var speed = download.BytesPerSecond > 0 ? $" · {FormatSize((long)download.BytesPerSecond)}/sn" : "";
        // Hidden at one second or less, so a countdown never shows "0 sn".
        var remaining = download.Remaining is { } left && left.TotalSeconds > 1 ? $" · {FormatDuration(left)} kaldı" : "";
        return $"{done} / {total}{speed}{remaining}";
    }

    private static string FormatDuration(TimeSpan span)
        => span.TotalMinutes >= 1
            ? $"{(int)span.TotalMinutes} dk {span.Seconds} sn"
            : $"{span.Seconds} sn";

    public void Dispose() => _gate.Dispose();

    /// <summary>Human-readable byte count.</summary>
    private static string FormatSize(long bytes) => ByteSize.Format(bytes);
}
