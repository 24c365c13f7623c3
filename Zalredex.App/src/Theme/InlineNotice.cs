using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Zalredex.App.Theme;

/// <summary>
/// Sayfa içi bildirim şeridi: bir <see cref="Border"/> ve içindeki <see cref="TextBlock"/>.
/// Türüne göre renklenir; başarı bildirimleri kendiliğinden kaybolur, diğerleri yenisi gelene dek kalır.
/// </summary>
public sealed class InlineNotice
{
    private static readonly TimeSpan AutoHideAfter = TimeSpan.FromSeconds(4);

    private readonly Border _host;
    private readonly TextBlock _text;
    private readonly DispatcherTimer _timer;

    public InlineNotice(Border host, TextBlock text)
    {
        _host = host;
        _text = text;
        _timer = new DispatcherTimer { Interval = AutoHideAfter };
        _timer.Tick += (_, _) =>
        {
            _timer.Stop();
            _host.Visibility = Visibility.Collapsed;
        };
    }

    /// <summary>
    /// <paramref name="autoHide"/> verilmezse yalnızca <see cref="NoticeKind.Success"/> kaybolur.
    /// Every call restarts the timer, so an earlier auto-hide never hides a newer notice.
    /// </summary>
    public void Show(string message, NoticeKind kind, bool? autoHide = null)
    {
        _timer.Stop();
        _text.Text = message;
        _host.Background = Surface(kind);
        _host.Visibility = Visibility.Visible;
        if (autoHide ?? kind == NoticeKind.Success) _timer.Start();
    }

    private static Brush Surface(NoticeKind kind) => kind switch
    {
        NoticeKind.Success => SuccessSurface,
        NoticeKind.Warning => WarningSurface,
        NoticeKind.Error => ErrorSurface,
        _ => InfoSurface,
    };

    private static readonly Brush SuccessSurface = Frozen(0x33, 0x22, 0xC5, 0x5E);
    private static readonly Brush InfoSurface = Frozen(0x33, 0x3B, 0x82, 0xF6);
    private static readonly Brush WarningSurface = Frozen(0x33, 0xF5, 0x9E, 0x0B);
    private static readonly Brush ErrorSurface = Frozen(0x33, 0xFF, 0x40, 0x40);

    private static Brush Frozen(byte a, byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
        brush.Freeze();
        return brush;
    }
}
