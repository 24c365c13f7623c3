/*
 * Connects the user's own suggestions from App.Api to an installed game through one shared
 * PersonalPatchEngine. InspectAsync picks the newest install whose TranslationId appears in the
 * suggestion summary and reports its state. ApplyAsync downloads every suggestion page and hands
 * the list to the engine, and RevertAsync asks the engine to undo through the install's
 * JournalPath. Apply and revert both stop first with a Busy result while a process from the game
 * folder is running, and engine work runs on the thread pool.
 */
using System.IO;
using Zalredex.App.Windows;
using Zalredex.Core;
using Zalredex.Core.Models;
using Zalredex.Install.Personal;

namespace Zalredex.App.Services;

/// <summary>
/// Kendi önerilerini yüklenmiş oyunda tek tuşla uygulayan/geri alan katman.
/// </summary>
public static class PersonalPatchService
{
    /// <summary>
    /// Every call shares this one instance for Apply, GetStatus and Revert, while IsSupported is
    /// called statically.
    /// </summary>
    private static readonly PersonalPatchEngine Engine = new();
    /// <summary>
    /// Caps the paging loop at 200 requests, so at 1000 per page a fetch holds at most 200,000
    /// suggestions and any beyond are not requested.
    /// </summary>
    private const int MaxPages = 200;

    /// <summary>Oyunda önerim var mı? (UX'in uygulama/geri al durumu bilsin.)</summary>
    public static async Task<PersonalPatchInfo> InspectAsync(string game, CancellationToken ct = default)
    {
        var installs = App.Db.GetInstalls();
        // With no installs at all, the result carries no install and no count.
        if (installs.Count == 0) return new PersonalPatchInfo { Install = null };

        // Called with after 0 and size 0, and only the returned Count and TranslationIds are used
        // here.
        var summary = await App.Api.GetMyCevirimatikSuggestionsAsync(game, 0, 0, ct).ConfigureAwait(false);
        // When several installs match, the one with the latest InstalledAt wins.
        var install = installs
            .Where(i => summary.TranslationIds.Contains(i.TranslationId))
            .OrderByDescending(i => i.InstalledAt)
            .FirstOrDefault();
        // Suggestions exist but none belong to an installed translation, so only the count is
        // reported.
        if (install is null) return new PersonalPatchInfo { SuggestionCount = summary.Count };

        // IsSupported and GetStatus both take the journal path and run off the calling thread.
        return await Task.Run(() => new PersonalPatchInfo
        {
            Install = install,
            SuggestionCount = summary.Count,
            Supported = PersonalPatchEngine.IsSupported(install.JournalPath),
            Active = Engine.GetStatus(install.JournalPath),
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Önerilerimi oyuna uygular (modun "uygula" eylemi).
    /// </summary>
    public static async Task<PersonalPatchResult> ApplyAsync(
        InstallRecord install, string game, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(install);

        // Checked before any download, so a running game costs no network requests.
        var busy = RunningGame(install);
        if (busy is not null) return Busy(busy);

        // Öneriler 1000'erlik sayfalarla çekilir.
        var suggestions = new List<PersonalSuggestion>();
        // Paging cursor: each batch's NextAfter becomes the next request's after, and a missing
        // NextAfter ends the loop.
        long after = 0;
        for (int page = 0; page < MaxPages; page++)
        {
            var batch = await App.Api.GetMyCevirimatikSuggestionsAsync(game, after, 1000, ct).ConfigureAwait(false);
            suggestions.AddRange(batch.Suggestions.Select(s => new PersonalSuggestion(s.SourceText, s.Text)));
            // Downloading fills the first 10% over five pages, so page 1 reports 0.02, page 3
            // reports 0.06, and page 5 onward stays at 0.1.
            progress?.Report(0.1 * Math.Min(1, (page + 1) / 5.0)); // indirme ilerlemenin ilk %10'u

            if (batch.NextAfter is not { } next) break;
            after = next;
        }
        // Nothing to apply, so the engine is never called.
        if (suggestions.Count == 0)
            return new PersonalPatchResult { Success = false, Error = "Bu oyunda henüz öneriniz yok." };

        // Maps engine progress p in 0..1 onto 0.1..1.0, so p = 0.5 reports 0.55.
        var fileProgress = progress is null ? null : new Progress<double>(p => progress.Report(0.1 + 0.9 * p));
        var result = await Task.Run(
            () => Engine.Apply(install.JournalPath, suggestions, fileProgress, ct), ct).ConfigureAwait(false);

        AppLog.Info(result.Success
            ? $"Kişisel yama uygulandı: çeviri {install.TranslationId}, {result.Applied} öneri, {result.FilesChanged} dosya, {result.NotFound} bulunamadı, {result.Warnings.Count} uyarı."
            : $"Kişisel yama uygulanamadı: çeviri {install.TranslationId}: {result.Error}");
        // Only the first 20 warnings are logged, and the returned result still carries all of
        // them.
        foreach (var w in result.Warnings.Take(20))
            AppLog.Warn("Kişisel yama: " + w);

        return result;
    }

    public static async Task<PersonalPatchResult> RevertAsync(InstallRecord install)
    {
        ArgumentNullException.ThrowIfNull(install);

        var busy = RunningGame(install);
        if (busy is not null) return Busy(busy);

        // Revert gets no cancellation token or progress, so it cannot be stopped once started.
        var result = await Task.Run(() => Engine.Revert(install.JournalPath)).ConfigureAwait(false);
        AppLog.Info(result.Success
            ? $"Kişisel yama geri alındı: çeviri {install.TranslationId}, {result.FilesChanged} dosya."
            : $"Kişisel yama geri alınamadı: çeviri {install.TranslationId}: {result.Error}");
        return result;
    }

    /// <summary>Oyun dosyalarına dokunmadan önce oyunun bir süreci çalışıyor mu?</summary>
    private static string? RunningGame(InstallRecord install) =>
        Directory.Exists(install.GamePath) ? Zalredex.Install.Preflight.FindRunningProcess(install.GamePath) : null;

    private static PersonalPatchResult Busy(string process) => new()
    {
        Success = false,
        Error = $"“{process}” çalışıyor. Oyunu kapatıp tekrar deneyin.",
    };
}
