using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Zalredex.App.Services;

namespace Zalredex.App.Theme;

/// <summary>
/// Uzak (veya önbellekten okunan) görseli bir <see cref="Image"/>'a, hedef genişliğe
/// küçültülmüş olarak çizer.
///
/// Kaynak değiştiğinde eski indirmenin sonucu yeni çizime sızmaz ve önceki işlem
/// iptal edilir (bkz. Services/RestartableOperation).
/// </summary>
public static class RemoteImage
{
    public static readonly DependencyProperty SourceUrlProperty =
        DependencyProperty.RegisterAttached(
            "SourceUrl",
            typeof(string),
            typeof(RemoteImage),
            new PropertyMetadata(null, OnSourceUrlChanged));

    /// <summary>Görselin önbellekten çizileceği genişlik (piksel).</summary>
    public static readonly DependencyProperty DecodeWidthProperty =
        DependencyProperty.RegisterAttached(
            "DecodeWidth",
            typeof(int),
            typeof(RemoteImage),
            new PropertyMetadata(300));

    public static string? GetSourceUrl(DependencyObject element) => (string?)element.GetValue(SourceUrlProperty);

    public static void SetSourceUrl(DependencyObject element, string? value) => element.SetValue(SourceUrlProperty, value);

    public static int GetDecodeWidth(DependencyObject element) => (int)element.GetValue(DecodeWidthProperty);

    public static void SetDecodeWidth(DependencyObject element, int value) => element.SetValue(DecodeWidthProperty, value);

    private static readonly DependencyProperty PendingProperty =
        DependencyProperty.RegisterAttached(
            "Pending",
            typeof(RestartableOperation),
            typeof(RemoteImage));

    /// <summary>
    /// Async void because it is a property-changed callback; exceptions other than cancellation
    /// escape to the dispatcher.
    /// </summary>
    private static async void OnSourceUrlChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Image image) return;

        // Her görsel kendi yeniden başlatılabilir işlemini taşır.
        if (d.GetValue(PendingProperty) is not RestartableOperation pending)
        {
            pending = new RestartableOperation();
            d.SetValue(PendingProperty, pending);
        }

        // Cleared before any early return so a recycled image never keeps showing the previous
        // picture.
        image.Source = null;
        image.Opacity = 0;

        var url = e.NewValue as string;
        if (string.IsNullOrWhiteSpace(url))
        {
            // An empty or whitespace URL only stops the running load; the image stays blank.
            pending.CancelCurrent();
            return;
        }

        var cache = App.Thumbnails;
        // With no thumbnail cache the image stays blank and the previous load is not cancelled.
        if (cache is null) return;

        // Beginning a new scope supersedes the previous one, so its token cancels the older
        // download.
        var scope = pending.Begin();
        try
        {
            var width = GetDecodeWidth(image);
            // Hafif modda görsel yarım genişlikte (en az 24 px) alınır ve düşük kaliteli
            // ölçekleme ile çizilir.
            if (PerformanceProfile.LightModeActive && width > 0)
            {
                // Halved with a floor: 300 gives 150, 40 gives 24.
                width = Math.Max(24, width / 2);
                RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.LowQuality);
            }

            // Görsel diskte hazırsa hemen, süzülme olmadan gösterilir.
            var quick = cache.TryGetFromDisk(url, width);
            if (quick is not null)
            {
                image.Source = quick;
                // Removes any fade still running from an earlier load, otherwise the animation
                // would override the opacity set next.
                image.BeginAnimation(UIElement.OpacityProperty, null);
                image.Opacity = 1;
                return;
            }

            var load = cache.GetAsync(url, width, scope.Token);
            // A load that completed synchronously is shown at once without fading, like a disk
            // hit.
            if (load.IsCompletedSuccessfully && load.Result is not null)
            {
                image.Source = load.Result;
                image.BeginAnimation(UIElement.OpacityProperty, null);
                image.Opacity = 1;
                return;
            }

            BitmapSource? bitmap;
            try
            {
                // Resumes on the UI thread so the image can be touched afterwards.
                bitmap = await load.ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                // Yarıştaki kasıtlı iptal; hata değil.
                return;
            }

            // Bu arada kaynak değiştiyse eski görseli çizmeyin.
            if (!string.Equals(GetSourceUrl(image), url, StringComparison.Ordinal)) return;
            if (bitmap is null) return; // Görsel alınamadıysa kutu boş kalır.

            image.Source = bitmap;
            image.BeginAnimation(UIElement.OpacityProperty, Motion.Spline(0, 1, Motion.Base));
        }
        finally
        {
            // Runs on every path, including early returns and cancellation.
            scope.Dispose();
        }
    }
}
