/*
 * Tests ColorScheme's handling of the stored light mode and the RichText parser. RichText turns
 * Markdown-like release notes into blocks (headings, paragraphs, quotes, lists, rules) made of
 * inline runs. Each run carries separate bold, italic, underline and code flags. The inline cases
 * show that a marker sets its flag only when it is closed, and otherwise stays as plain text.
 */
using Zalredex.App.Theme;
using static Zalredex.App.Theme.RichText;

namespace Zalredex.Tests.App;

public class ThemeTests
{
    /// <summary>
    /// " Dark " is trimmed and lower-cased and is dark whatever the system says. "system" follows
    /// systemDark. "light" and any unknown value normalize to "light" and resolve to not dark.
    /// </summary>
    [Theory]
    [InlineData(" Dark ", false, "dark", true)]
    [InlineData("system", true, "system", true)]
    [InlineData("system", false, "system", false)]
    [InlineData("light", true, "light", false)]
    [InlineData("eski-değer", true, "light", false)]
    public void ColorSchemeNormalizesAndResolvesDarkness(string mode, bool systemDark, string normalized, bool dark)
    {
        Assert.Equal(normalized, ColorScheme.Normalize(mode));
        Assert.Equal(dark, ColorScheme.Resolve(mode, systemDark));
    }

    [Fact]
    public void RichTextParsesReleaseNotesIntoBlocks()
    {
        // CRLF line ends. The notes hold two heading levels, a line that is only bold, a paragraph
        // spread over two lines with inline markers, a quote, two list items using different
        // markers, a rule and a closing paragraph.
        const string notes = "# Sürüm 1.2\r\n## Yenilikler\r\n\r\n**Önemli**\r\n\r\n"
            + "Daha **hızlı** kurulum, *yeni* `zalredex://` bağlantıları\r\nve [site](https://site.example/indir).\r\n\r\n"
            + "> Ayarlarınız korunur.\r\n- birinci\r\n* ikinci\r\n---\r\nSon.";

        Assert.Collection(RichText.Parse(notes),
            b => Assert.Equal(new Heading("Sürüm 1.2", 1), b),
            b => Assert.Equal(new Heading("Yenilikler", 2), b),
            b =>
            {
                // A line that is wholly bold becomes a paragraph with Bold set, and its inline run
                // carries no bold flag of its own.
                var p = Assert.IsType<Paragraph>(b);
                Assert.True(p.Bold);
                Assert.Equal([new Text("Önemli", false, false, false, false)], p.Inlines);
            },
            b =>
            {
                var p = Assert.IsType<Paragraph>(b);
                Assert.False(p.Bold);
                // Text's flags follow the order bold, italic, underline, code, as the inline
                // theory below reads them. The two source lines are joined with a single space, so
                // "bağlantıları ve" arrives as one run.
                Assert.Equal(
                [
                    new Text("Daha ", false, false, false, false),
                    new Text("hızlı", true, false, false, false),
                    new Text(" kurulum, ", false, false, false, false),
                    new Text("yeni", false, true, false, false),
                    new Text(" ", false, false, false, false),
                    new Text("zalredex://", false, false, false, true),
                    new Text(" bağlantıları ve ", false, false, false, false),
                    new Link("site", "https://site.example/indir"),
                    new Text(".", false, false, false, false),
                ], p.Inlines);
            },
            b => Assert.Equal([new Text("Ayarlarınız korunur.", false, false, false, false)], Assert.IsType<Quote>(b).Inlines),
            b => Assert.Equal(["birinci", "ikinci"],
                Assert.IsType<ListBlock>(b).Items.Select(i => ((Text)Assert.Single(i)).Value)),
            b => Assert.IsType<Rule>(b),
            b => Assert.IsType<Paragraph>(b));
    }

    /// <summary>
    /// Nested markers combine, so "ikisi" is bold and italic. "__" means underline. A code span
    /// keeps the "**" inside it literally. A lone "*" and an unclosed link stay plain text.
    /// </summary>
    [Theory]
    [InlineData("**kalın _ikisi_** düz", "kalın |B;ikisi|BI; düz|")]
    [InlineData("__altı çizili__", "altı çizili|U")]
    [InlineData("`**ham**`", "**ham**|C")]
    [InlineData("2 * 3 = 6", "2 * 3 = 6|")]
    [InlineData("[yarım](bağlantı", "[yarım](bağlantı|")]
    public void RichTextInlineMarkersSetIndependentFlagsOnlyWhenClosed(string line, string expected)
    {
        var paragraph = Assert.IsType<Paragraph>(Assert.Single(RichText.Parse(line)));
        // Each run becomes its text, a bar, and the letters of its set flags. "kalın " with bold
        // alone reads "kalın |B".
        var runs = paragraph.Inlines.Cast<Text>().Select(t =>
            t.Value + "|" + (t.Bold ? "B" : "") + (t.Italic ? "I" : "") + (t.Underline ? "U" : "") + (t.Code ? "C" : ""));
        Assert.Equal(expected, string.Join(";", runs));
    }

    /// <summary>
    /// Null and whitespace-only text both give no blocks.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData(" \r\n \n")]
    public void RichTextGivesNoBlocksForEmptyText(string? text) => Assert.Empty(RichText.Parse(text));
}
