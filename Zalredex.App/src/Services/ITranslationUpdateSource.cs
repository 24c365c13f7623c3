namespace Zalredex.App.Services;

/// <summary>Kurulu çeviriler için bekleyen güncellemeleri bulan kaynak.</summary>
public interface ITranslationUpdateSource
{
    /// <summary>
    /// UpdateService returns an empty list, never null, when nothing is pending.
    /// </summary>
    Task<IReadOnlyList<PendingTranslationUpdate>> FindTranslationUpdatesAsync(CancellationToken ct = default);
}
