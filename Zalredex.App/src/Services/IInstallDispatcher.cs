namespace Zalredex.App.Services;

/// <summary>Bekleyen bir çeviri güncellemesini otomatik kuran bileşen.</summary>
public interface IInstallDispatcher
{
    bool HasActiveJobs { get; }
    /// <summary>
    /// Takes one pending update as built by FindTranslationUpdatesAsync.
    /// </summary>
    Task<AutoInstallOutcome> InstallAutomaticallyAsync(PendingTranslationUpdate update, CancellationToken ct = default);
}
