using System.Text.RegularExpressions;

namespace Zalredex.App.Services;

/// <summary>
/// Kaynak metindeki <b>oyun parametreleri</b> — çeviride aynen kalması gereken
/// yer tutucular ve etiketler.
///
/// Buradaki iş aslında <b>çeviri eksilmesini (drop)</b> kontrol etmek: çeviri, içinde
/// geçmesi gereken bir oyun parametresini düşürdüyse <see cref="Missing"/> bunu bildirir.
/// </summary>
public static class SourceTokens
{
    private static readonly TimeSpan Timeout = TimeSpan.FromMilliseconds(100);

    /// <summary>Yer tutucu / biçim / etiket şablonları.</summary>
    private static readonly Regex[] Patterns =
    {
        new(@"\{[A-Za-z0-9_:.\-]*\}", RegexOptions.Compiled, Timeout),       // {0} {name} {Color}
        new(@"%[0-9]*\$?[.,0-9]*[a-zA-Z]", RegexOptions.Compiled, Timeout),  // %s %d %1$s
        new(@"</?[A-Za-z][^<>]{0,80}>", RegexOptions.Compiled, Timeout),     // <b> </color>
        new(@"\[/?[A-Za-z][^\[\]]{0,80}\]", RegexOptions.Compiled, Timeout), // [player_name] [/i]
        new(@"\$[A-Za-z0-9_]+\$|@[A-Za-z0-9_]+@", RegexOptions.Compiled, Timeout),
    };

    /// <summary>Metindeki parametrelerin örtüşmeyen konum/uzunluk aralıkları.</summary>
    public static IReadOnlyList<(int Index, int Length)> Spans(string text)
    {
        // Every other method builds on these spans, so an empty text yields no spans instead of
        // running the patterns.
        if (string.IsNullOrEmpty(text)) return Array.Empty<(int, int)>();

        var all = new List<(int Index, int Length)>();
        foreach (var rx in Patterns)
        {
            MatchCollection matches;
            try { matches = rx.Matches(text); }
            catch (RegexMatchTimeoutException) { continue; }
            foreach (Match m in matches)
                if (m.Length > 0) all.Add((m.Index, m.Length));
        }
        if (all.Count == 0) return Array.Empty<(int, int)>();

        // Örtüşenleri ayıkla: önce konum, eşitlikte uzun olan kalsın (ör. <b>…</b> tek bütün).
        var kept = new List<(int, int)>();
        int end = 0;
        // Sorted by start, longer first: for "<b>x</b>" at index 0 the whole tag wins over a
        // shorter match at the same position, and anything starting before the kept end is
        // dropped.
        foreach (var m in all.OrderBy(m => m.Index).ThenByDescending(m => m.Length))
        {
            if (m.Index < end) continue;
            kept.Add(m);
            end = m.Index + m.Length;
        }
        return kept;
    }

    /// <summary>
    /// Metindeki kelime sayısı: parametreler (<c>{ }</c>, <c>%s</c>, <c>[ ]</c>,
    /// <c>$x$</c>) kelime sayılmaz.
    /// </summary>
    public static int WordCount(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return 0;

        var chars = text.ToCharArray();
        // Parameter characters become spaces so "{0} apples" counts one word, not two.
        foreach (var (index, length) in Spans(text))
            for (int i = index; i < index + length; i++)
                chars[i] = ' ';

        // Tokens with no letter or digit, such as lone punctuation, are not counted.
        return new string(chars)
            .Split(default(char[]), StringSplitOptions.RemoveEmptyEntries)
            .Count(w => w.Any(char.IsLetterOrDigit));
    }

    /// <summary>Kaynakta olup çeviride olmayan şablonlar. Boş = bütünlük sağlam.</summary>
    public static IReadOnlyList<string> Missing(IReadOnlyList<string> sourceTokens, string translation)
    {
        if (sourceTokens.Count == 0) return Array.Empty<string>();
        var t = translation ?? string.Empty;
        // Ordinal containment only: order and count are not checked, so one "{0}" satisfies a
        // source that used it twice.
        return sourceTokens.Where(tok => !t.Contains(tok, StringComparison.Ordinal)).ToList();
    }

    /// <summary>
    /// Parametreleri sırasıyla çıkarıp tekrarlananları eleyerek döndürür (bir şablon
    /// biçemin içine de gömülü olabilir: <c>&lt;span data-w="{4:distanceUnits}"&gt;</c>
    /// hem etiket hem parametredir).
    /// </summary>
    public static IReadOnlyList<string> Extract(string? text)
    {
        if (string.IsNullOrEmpty(text)) return Array.Empty<string>();

        var all = new List<(int Index, string Value)>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var rx in Patterns)
        {
            MatchCollection matches;
            try { matches = rx.Matches(text); }
            catch (RegexMatchTimeoutException) { continue; }
            foreach (Match m in matches)
            {
                // Duplicates are removed by exact value across all patterns, keeping the first
                // occurrence found.
                if (m.Length == 0 || !seen.Add(m.Value)) continue;
                all.Add((m.Index, m.Value));
            }
        }

        // Results are in text order and capped at MaxTokens (24); later parameters are never
        // checked by Missing.
        return all.Count == 0 ? new List<string>() : all.OrderBy(x => x.Index).Select(x => x.Value).Take(MaxTokens).ToList();
    }

    private const int MaxTokens = 24;
}
