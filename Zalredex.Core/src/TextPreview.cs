namespace Zalredex.Core;

using System.Text;

/// <summary>
/// Produces bounded, single-line previews of text for display.
///
/// <para>These helpers only shorten <i>display</i> text. They must never
/// be applied to the translation being edited or saved: truncating the
/// editor buffer and saving it back is silent data loss.</para>
/// </summary>
public static class TextPreview
{
    /// <summary>Marks a collapsed line break in tree and search rows.</summary>
    public const string LineBreakMark = " ↵ ";

    /// <summary>
    /// Collapses all line breaks to a visible marker, collapses other
    /// whitespace runs to a single space and clips the result.
    /// </summary>
    public static string OneLine(string? text, int max = 240)
    {
        if (string.IsNullOrEmpty(text))
            return string.Empty;
        ArgumentOutOfRangeException.ThrowIfLessThan(max, 1);

        StringBuilder sb = new(Math.Min(text.Length, max + LineBreakMark.Length));
        bool spaceDue = false;
        bool lineBreakDue = false;
        foreach (char c in text)
        {
            // The flags are set rather than counted, so "\r\n" or a run of blank lines yields a
            // single marker.
            if (c is '\n' or '\r' or '\u2028' or '\u2029')
            {
                lineBreakDue = true;
                continue;
            }
            if (char.IsWhiteSpace(c))
            {
                spaceDue = true;
                continue;
            }

            // With an empty builder no separator is emitted, which drops leading whitespace.
            // Trailing whitespace is dropped because a separator is only written before a visible
            // character.
            string sep = sb.Length == 0
                ? string.Empty
                : lineBreakDue ? LineBreakMark
                : spaceDue ? " "
                : string.Empty;
            lineBreakDue = false;
            spaceDue = false;

            // The separator counts toward max, so a marker is never cut in half. With max 5,
            // "abcdef" gives "abcde…", so the result can be one character longer than max.
            if (sb.Length + sep.Length >= max)
            {
                sb.Append('…');
                return sb.ToString();
            }
            sb.Append(sep).Append(c);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Bounds expanded bodies for display without changing the saved document.
    /// </summary>
    public static string Clip(string? text, int max = 1200)
    {
        if (string.IsNullOrEmpty(text))
            return string.Empty;
        ArgumentOutOfRangeException.ThrowIfLessThan(max, 1);
        if (text.Length <= max)
            return text;

        // Prefer breaking at whitespace within the last 80 characters.
        int cut = max;
        // This searches the indices from max - 80 to max - 1. With max 1200, that is 1120 to 1199.
        int lastSpace = text.LastIndexOfAny(
            new[] { ' ', '\n', '\t' },
            max - 1,
            Math.Min(max, 80));
        // A break at index 0 would leave nothing before the ellipsis, so it is ignored.
        if (lastSpace > 0)
            cut = lastSpace;

        // Never split a surrogate pair at the cut.
        if (char.IsHighSurrogate(text[cut - 1]))
            cut--;

        // TrimEnd keeps the whitespace at the cut from sitting before the ellipsis.
        return text[..cut].TrimEnd() + "…";
    }

    public static bool IsLong(string? text, int maxChars = 700, int maxLines = 10)
    {
        if (string.IsNullOrEmpty(text))
            return false;
        if (text.Length > maxChars)
            return true;

        // Only '\n' counts as a line break, so "\r\n" counts once. With maxLines 10, the tenth
        // newline makes eleven lines and returns true.
        int lines = 1;
        foreach (char c in text)
            if (c == '\n' && ++lines > maxLines)
                return true;
        return false;
    }
}
