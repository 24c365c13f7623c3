/*
 * Animates a card Border on hover. Enter and Leave first call Prepare so the border brush can be
 * animated, then tween the brush color and scale the first Image found in the card's visual tree.
 * Both animations start from the current values, so a Leave during an unfinished Enter reverses
 * from where the card is. When Motion.Enabled is false, the border color jumps straight to its
 * target.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Zalredex.App.Theme;

/// <summary>
/// Medya kartının üzerine gelme davranışı: kenarlık rengi yumuşakça değişir, kapak hafifçe büyür.
/// </summary>
public static class CardHover
{
    private const double CoverHoverScale = 1.05;

    private static readonly Duration BorderDuration = new(TimeSpan.FromMilliseconds(200));
    private static readonly Duration CoverDuration = new(TimeSpan.FromMilliseconds(500));

    /// <summary>Kartı animasyona hazırlar: kenarlık fırçası değiştirilebilir hâle gelir.</summary>
    public static void Prepare(Border card)
    {
        ArgumentNullException.ThrowIfNull(card);

        // An unfrozen SolidColorBrush is already animatable and is kept. A frozen brush, such as a
        // shared resource, cannot be animated in WPF, so it is replaced by a new brush of the same
        // color. Any non-solid brush is replaced by a Transparent one.
        if (card.BorderBrush is SolidColorBrush { IsFrozen: false })
        {
            return;
        }

        var from = (card.BorderBrush as SolidColorBrush)?.Color ?? Colors.Transparent;
        card.BorderBrush = new SolidColorBrush(from);
    }

    public static void Enter(Border card, Color hoverColor)
    {
        ArgumentNullException.ThrowIfNull(card);
        Prepare(card);
        AnimateBorder(card, hoverColor);
        AnimateCover(card, CoverHoverScale);
    }

    public static void Leave(Border card, Color restingColor)
    {
        ArgumentNullException.ThrowIfNull(card);
        Prepare(card);
        AnimateBorder(card, restingColor);
        AnimateCover(card, 1.0);
    }

    private static void AnimateBorder(Border card, Color to)
    {
        if (card.BorderBrush is not SolidColorBrush brush)
        {
            return;
        }

        if (!Motion.Enabled)
        {
            // Passing null removes a running color animation; otherwise the animated value would
            // keep overriding the local color set on the next line.
            brush.BeginAnimation(SolidColorBrush.ColorProperty, null);
            brush.Color = to;
            return;
        }

        brush.BeginAnimation(SolidColorBrush.ColorProperty, new ColorAnimation { To = to, Duration = BorderDuration });
    }

    private static void AnimateCover(Border card, double scale)
    {
        var cover = FindCover(card);
        if (cover is null)
        {
            return;
        }

        var transform = EnsureAnimatable(cover);
        if (transform is null)
        {
            return;
        }

        // Each axis starts from its current value, so an interrupted scale-up eases back from its
        // midpoint, not from 1.05.
        transform.BeginAnimation(ScaleTransform.ScaleXProperty, Motion.Spline(transform.ScaleX, scale, CoverDuration));
        transform.BeginAnimation(ScaleTransform.ScaleYProperty, Motion.Spline(transform.ScaleY, scale, CoverDuration));
    }

    /// <summary>Donmuş dönüşüm → değiştirilebilir kopya.</summary>
    private static ScaleTransform? EnsureAnimatable(Image cover)
    {
        // Only an existing ScaleTransform is animated; an image with no render transform or a
        // different one is left untouched.
        if (cover.RenderTransform is not ScaleTransform transform)
        {
            return null;
        }

        if (!transform.IsFrozen)
        {
            return transform;
        }

        // A frozen transform cannot be animated, so an unfrozen clone replaces it. Later calls
        // find the clone unfrozen and reuse it.
        var copy = transform.Clone();
        cover.RenderTransform = copy;
        return copy;
    }

    private static Image? FindCover(DependencyObject root)
    {
        // Depth-first in child order: the whole subtree of the first child is searched before its
        // next sibling, and the first Image met is taken as the cover.
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is Image image)
            {
                return image;
            }

            var nested = FindCover(child);
            if (nested is not null)
            {
                return nested;
            }
        }

        return null;
    }
}
