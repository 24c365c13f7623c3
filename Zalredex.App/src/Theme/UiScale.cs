using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Zalredex.App.Theme;

/// <summary>
/// Controls display scale (90 / 100 / 110 / 125%). The <see cref="Percent"/> is a process global;
/// <see cref="Apply"/> puts the scale transform on the window content and resizes the window for the active factor.
/// </summary>
public static class UiScale
{
    /// <summary>
    /// Clamp and Set map any requested percent onto one of these values.
    /// </summary>
    public static readonly int[] Choices = [90, 100, 110, 125];

    public const double DefaultWindowFraction = 0.8;

    public static int Percent { get; private set; } = 100;

    public static double Factor => Percent / 100.0;

    /// <summary>
    /// Returns the nearest choice. On a tie, MinBy keeps the earlier entry, so 95 maps to 90. 118
    /// maps to 125 (7 away versus 8), and 117 maps to 110.
    /// </summary>
    public static int Clamp(int percent)
        => Choices.MinBy(c => Math.Abs(c - percent));

    public static void Set(int percent) => Percent = Clamp(percent);

    /// <summary>The transform that is to be applied: identity at 100%.</summary>
    public static Transform CurrentTransform
        => Factor == 1.0 ? Transform.Identity : new ScaleTransform(Factor, Factor);

    /// <summary>
    /// Applies the active scale to the window content as a layout transform. Windows that size to their
    /// content also get their width and minimum width multiplied by the factor; manually sized windows
    /// only get the content transform.
    /// </summary>
    public static void Apply(Window window)
    {
        if (window.Content is not FrameworkElement content)
            return;

        double f = Factor;
        // The transform is read when this runs, so a later Set only affects windows that are
        // applied again.
        content.LayoutTransform = CurrentTransform;

        if (window.SizeToContent == SizeToContent.Manual)
            return;

        // NaN means an automatic width, which stays untouched. An explicit width is multiplied in
        // place, so each call scales it again.
        if (!double.IsNaN(window.Width))
            window.Width = Math.Round(window.Width * f);
        if (window.MinWidth > 0)
            window.MinWidth = Math.Round(window.MinWidth * f);
    }

    /// <summary>
    /// The initial size of a window: 80% of the given work area width, with a 16:9 aspect ratio and
    /// a height capped at 90% of the work area; the minWidth / minHeight floors apply only to work areas
    /// that are too small. In a 3840×2160 work area the result is 3072×1728.
    /// </summary>
    public static Size DefaultWindowSize(Size workArea, double minWidth, double minHeight)
    {
        double w = Math.Floor(workArea.Width * DefaultWindowFraction);
        double h = Math.Floor(w * 9.0 / 16.0);
        double hCap = Math.Floor(workArea.Height * 0.9);
        // Wide work areas hit the height cap. For 2560×1080: w=2048, h=1152 and hCap=972, so h
        // becomes 972 and w becomes floor(972·16/9)=1728.
        if (h > hCap)
        {
            h = hCap;
            w = Math.Min(w, Math.Floor(h * 16.0 / 9.0));
        }

        // The floors are limited to the work area, so they never push the size past the screen,
        // though they can break the 16:9 ratio.
        w = Math.Max(w, Math.Min(minWidth, workArea.Width));
        h = Math.Max(h, Math.Min(minHeight, workArea.Height));
        return new Size(w, h);
    }

    /// <summary>
    /// Attached property that, when set to true, applies the active scale to the element once it has
    /// loaded, or to a popup's child each time the popup opens.
    /// </summary>
    public static readonly DependencyProperty ScaledProperty =
        DependencyProperty.RegisterAttached("Scaled", typeof(bool), typeof(UiScale),
            new PropertyMetadata(false, OnScaledChanged));

    public static bool GetScaled(DependencyObject obj) => (bool)obj.GetValue(ScaledProperty);
    public static void SetScaled(DependencyObject obj, bool value) => obj.SetValue(ScaledProperty, value);

    private static void OnScaledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Setting the property back to false does not detach handlers that are already attached. A
        // null value also returns here.
        if (e.NewValue is not true)
            return;

        // A Popup hosts its child in a separate visual tree, so the transform is set on the child
        // every time the popup opens.
        if (d is Popup popup)
        {
            popup.Opened += (_, _) =>
            {
                if (popup.Child is FrameworkElement child)
                    child.LayoutTransform = CurrentTransform;
            };
        }
        else if (d is FrameworkElement fe)
        {
            // The transform is read each time Loaded fires, so a reloaded element picks up the
            // current Percent.
            fe.Loaded += (_, _) => fe.LayoutTransform = CurrentTransform;
        }
    }
}
