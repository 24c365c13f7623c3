using System.Text;
using System.Text.RegularExpressions;

namespace Zalredex.App.Theme;

/// <summary>
/// The release-notes Markdown subset that <see cref="RichTextView"/> renders. Blocks are separated
/// by blank lines: <c># </c>/<c>## </c> headings, <c>&gt; </c> quotes, <c>- </c>/<c>* </c> list items,
/// <c>---</c> rules, and paragraphs (consecutive lines joined with a space; a line wholly wrapped in
/// <c>**…**</c> is a bold paragraph). Inline: <c>**bold**</c>, <c>*italic*</c>/<c>_italic_</c>,
/// <c>__underline__</c>, <c>`code`</c> and <c>[label](url)</c>. Plain records only, no WPF types.
/// </summary>
public static class RichText
{
    public abstract record Block;
    public sealed record Heading(string Text, int Level) : Block;
    public sealed record Paragraph(IReadOnlyList<Inline> Inlines, bool Bold) : Block;
    public sealed record Quote(IReadOnlyList<Inline> Inlines) : Block;
    public sealed record ListBlock(IReadOnlyList<IReadOnlyList<Inline>> Items) : Block;
    public sealed record Rule : Block;

    public abstract record Inline;
    public sealed record Text(string Value, bool Bold, bool Italic, bool Underline, bool Code) : Inline;
    public sealed record Link(string Label, string Url) : Inline;

    private static readonly Regex HeadingLine = new(@"^(#{1,6})\s+(.+)$", RegexOptions.Compiled);
    private static readonly Regex ListLine = new(@"^[-*]\s+(.+)$", RegexOptions.Compiled);
    private static readonly Regex LinkAt = new(@"\G\[([^\]]+)\]\(([^)\s]+)\)", RegexOptions.Compiled);

    /// <summary>Null or blank text gives no blocks.</summary>
    public static IReadOnlyList<Block> Parse(string? markup)
    {
        var blocks = new List<Block>();
        if (string.IsNullOrWhiteSpace(markup)) return blocks;

        var paragraph = new List<string>();
        var quote = new List<string>();
        var items = new List<IReadOnlyList<Inline>>();

        // A block of another kind (or a blank line) closes the open paragraph, quote or list.
        void Close()
        {
            if (paragraph.Count > 0)
            {
                var joined = string.Join(' ', paragraph);
                var bold = joined.Length > 4 && joined.StartsWith("**", StringComparison.Ordinal)
                    && joined.EndsWith("**", StringComparison.Ordinal) && joined.IndexOf("**", 2, StringComparison.Ordinal) == joined.Length - 2;
                blocks.Add(new Paragraph(Inlines(bold ? joined[2..^2] : joined), bold));
            }
            if (quote.Count > 0) blocks.Add(new Quote(Inlines(string.Join(' ', quote))));
            if (items.Count > 0) blocks.Add(new ListBlock(items.ToList()));
            paragraph.Clear();
            quote.Clear();
            items.Clear();
        }

        foreach (var raw in markup.Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.Trim();
            Match m;
            if (line.Length == 0)
            {
                Close();
            }
            else if (line.Length >= 3 && line.All(c => c == '-'))
            {
                Close();
                blocks.Add(new Rule());
            }
            else if ((m = HeadingLine.Match(line)).Success)
            {
                Close();
                blocks.Add(new Heading(m.Groups[2].Value.Trim(), m.Groups[1].Length));
            }
            else if (line.StartsWith('>'))
            {
                if (quote.Count == 0) Close();
                quote.Add(line[1..].Trim());
            }
            else if ((m = ListLine.Match(line)).Success)
            {
                if (items.Count == 0) Close();
                items.Add(Inlines(m.Groups[1].Value));
            }
            else
            {
                if (paragraph.Count == 0) Close();
                paragraph.Add(line);
            }
        }
        Close();
        return blocks;
    }

    /// <summary>
    /// Markers toggle independent flags, so runs can be bold, italic and underlined at once. A marker
    /// opens only when its closing marker follows; otherwise it stays literal text ("2 * 3").
    /// </summary>
    private static IReadOnlyList<Inline> Inlines(string s)
    {
        var result = new List<Inline>();
        var text = new StringBuilder();
        bool bold = false, italic = false, underline = false;

        void Flush()
        {
            if (text.Length > 0) result.Add(new Text(text.ToString(), bold, italic, underline, false));
            text.Clear();
        }

        for (var i = 0; i < s.Length;)
        {
            if (s[i] == '`' && s.IndexOf('`', i + 1) is var end && end > i + 1)
            {
                Flush();
                result.Add(new Text(s[(i + 1)..end], bold, italic, underline, true));
                i = end + 1;
                continue;
            }

            if (s[i] == '[' && LinkAt.Match(s, i) is { Success: true } link)
            {
                Flush();
                result.Add(new Link(link.Groups[1].Value, link.Groups[2].Value));
                i += link.Length;
                continue;
            }

            var marker = s.AsSpan(i).StartsWith("**") ? "**"
                : s.AsSpan(i).StartsWith("__") ? "__"
                : s[i] is '*' or '_' ? s[i].ToString() : null;
            if (marker is not null)
            {
                var open = marker switch { "**" => bold, "__" => underline, _ => italic };
                if (open || s.IndexOf(marker, i + marker.Length, StringComparison.Ordinal) > i + marker.Length)
                {
                    Flush();
                    if (marker == "**") bold = !bold;
                    else if (marker == "__") underline = !underline;
                    else italic = !italic;
                    i += marker.Length;
                    continue;
                }
            }

            text.Append(s[i]);
            i++;
        }
        Flush();
        return result;
    }
}
