/*
 * Setting Text parses it with RichText.Parse and rebuilds the panel's children, one WPF element
 * per parsed block. Render maps each block kind to a TextBlock, Border or nested StackPanel, and
 * Line builds the runs and hyperlinks that paragraphs, quotes and list items share. Brushes and
 * font sizes are looked up by resource key each time a block is built, falling back to black and
 * 14 when a key is missing. Link clicks leave through a static event, so every instance raises the
 * same event and passes itself as sender.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Zalredex.App.Theme;

/// <summary>
/// Renders the release-notes Markdown subset (see <see cref="RichText.Parse"/>) as a
/// clean, app-themed document. Bind <see cref="Text"/> to <see cref="Zalredex.Core.Models.Announcement.Content"/>.
/// </summary>
public sealed class RichTextView : StackPanel
{
    /// <summary>
    /// The change callback rebuilds the whole view on every new Text value, so no partial update
    /// path exists.
    /// </summary>
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string), typeof(RichTextView),
            new PropertyMetadata(null, (d, _) => ((RichTextView)d).Rebuild()));

    /// <summary>Raised with the URL when a rendered link is clicked, so the host can open it.</summary>
    public static event EventHandler<string>? LinkClicked;

    public string? Text
    {
        get => (string?)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    private void Rebuild()
    {
        // Clearing first keeps the elements from an earlier Text from piling up under the new
        // ones.
        Children.Clear();
        foreach (var block in RichText.Parse(Text))
            Children.Add(Render(block));
    }

    private UIElement Render(RichText.Block block)
    {
        switch (block)
        {
            case RichText.Heading h:
                return new TextBlock
                {
                    Text = h.Text,
                    FontWeight = FontWeights.Bold,
                    FontSize = h.Level == 1 ? Size("FontSizeLg") : Size("FontSizeBase"),
                    Foreground = Brush("TextPrimaryBrush"),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, h.Level == 1 ? 6 : 8, 0, 4),
                };

            case RichText.Paragraph p:
                // The paragraph's Bold flag sets the weight for the whole line, while individual
                // runs can still turn bold on their own.
                return Line(p.Inlines, p.Bold ? FontWeights.Bold : FontWeights.Normal,
                    new Thickness(0, 0, 0, 6));

            case RichText.Quote q:
                return new Border
                {
                    BorderBrush = Brush("PrimaryRedBrush"),
                    BorderThickness = new Thickness(3, 0, 0, 0),
                    Background = Brush("DangerSurfaceBrush"),
                    Padding = new Thickness(10, 6, 10, 6),
                    Margin = new Thickness(0, 4, 0, 8),
                    Child = Line(q.Inlines, FontWeights.Normal, default, italic: true),
                };

            case RichText.ListBlock l:
                var list = new StackPanel { Margin = new Thickness(0, 2, 0, 6) };
                // One row per item so long lines wrap under their own bullet instead of spilling.
                foreach (var item in l.Items)
                {
                    var row = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Margin = new Thickness(0, 0, 0, 4),
                    };
                    row.Children.Add(new Border
                    {
                        Width = 6, Height = 6,
                        Background = Brush("PrimaryRedBrush"),
                        Margin = new Thickness(2, 8, 10, 0),
                        VerticalAlignment = VerticalAlignment.Top,
                    });
                    var text = Line(item, FontWeights.Normal, default);
                    // A horizontal StackPanel measures children with unlimited width, so without
                    // this cap the text would never wrap.
                    text.MaxWidth = 900;
                    row.Children.Add(text);
                    list.Children.Add(row);
                }
                return list;

            case RichText.Rule:
                return new Border
                {
                    Height = 1,
                    Background = Brush("LightGrayBrush"),
                    Margin = new Thickness(0, 8, 0, 10),
                };

            default:
                // Any block kind not matched above renders as an empty 6-pixel spacer.
                return new Border { Height = 6 };
        }
    }

    private TextBlock Line(IReadOnlyList<RichText.Inline> inlines, FontWeight weight, Thickness margin,
        bool italic = false)
    {
        var tb = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = Size("FontSizeSm"),
            FontWeight = weight,
            Foreground = Brush("DarkGrayBrush"),
            LineHeight = 22,
            Margin = margin,
            FontStyle = italic ? FontStyles.Italic : FontStyles.Normal,
        };

        foreach (var inline in inlines)
        {
            switch (inline)
            {
                case RichText.Text t:
                    var run = new Run(t.Value);
                    // The flags combine, so a run marked both Bold and Code gets the bold weight
                    // and the mono code styling.
                    if (t.Bold) run.FontWeight = FontWeights.Bold;
                    if (t.Italic) run.FontStyle = FontStyles.Italic;
                    if (t.Underline) run.TextDecorations = TextDecorations.Underline;
                    if (t.Code)
                    {
                        run.FontFamily = (FontFamily)FindResource("AppMonoFontFamily");
                        run.Foreground = Brush("PrimaryRedBrush");
                        run.Background = Brush("OffWhiteBrush");
                    }
                    tb.Inlines.Add(run);
                    break;

                case RichText.Link lk:
                    var link = new Hyperlink(new Run(lk.Label)) { ToolTip = lk.Url };
                    // When no InlineLink style exists, the hyperlink keeps its default WPF look.
                    if (TryFindResource("InlineLink") is Style linkStyle)
                        link.Style = linkStyle;
                    var url = lk.Url;
                    // Because the event is static, handlers tell views apart only by the sender,
                    // which is this instance.
                    link.Click += (_, _) => LinkClicked?.Invoke(this, url);
                    tb.Inlines.Add(link);
                    break;
            }
        }
        return tb;
    }

    /// <summary>
    /// Only a double resource counts, so a missing key or an int resource of 16 both yield 14.
    /// </summary>
    private double Size(string key) => TryFindResource(key) is double d ? d : 14;
    /// <summary>
    /// A missing key or a resource that isn't a Brush falls back to black.
    /// </summary>
    private Brush Brush(string key) => TryFindResource(key) as Brush ?? Brushes.Black;
}
