using System.Collections.Generic;

namespace Zalredex.App.Services;

/// <summary>
/// Çeviri güncelleme kontrolünün sonucu: eksik çeviri sayısı ve ilgili oyunların adları.
/// </summary>
public sealed record TranslationUpdateInfo
{
    /// <summary>Eksik (veya upstream ile farklı SHA'ya sahip) çeviri repo sayısı.</summary>
    public required int Count { get; init; }

    /// <summary>Eksik çevirisi olan oyunların liste halindeki adları.</summary>
    public required IReadOnlyList<string> GameNames { get; init; }
}
