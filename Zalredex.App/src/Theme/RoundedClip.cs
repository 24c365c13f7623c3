/*
 * Clips a FrameworkElement to a rounded rectangle using two attached double properties. Radius
 * rounds all four corners and TopRadius rounds only the top two. Setting either property hooks
 * SizeChanged and recomputes the clip at once, and each later resize rebuilds a frozen geometry
 * from ActualWidth and ActualHeight. When both properties are positive, Radius takes precedence. A
 * zero size or a non-positive radius removes the clip.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace Zalredex.App.Theme;

public static class RoundedClip
{
    /// <summary>
    /// The default of 0 means no rounding. Changes to either property go through Attach.
    /// </summary>
    public static readonly DependencyProperty TopRadiusProperty =
        DependencyProperty.RegisterAttached(
            "TopRadius", typeof(double), typeof(RoundedClip),
            new PropertyMetadata(0.0, OnTopRadiusChanged));

    public static readonly DependencyProperty RadiusProperty =
        DependencyProperty.RegisterAttached(
            "Radius", typeof(double), typeof(RoundedClip),
            new PropertyMetadata(0.0, OnRadiusChanged));

    public static double GetTopRadius(DependencyObject element) => (double)element.GetValue(TopRadiusProperty);
    public static void SetTopRadius(DependencyObject element, double value) => element.SetValue(TopRadiusProperty, value);

    public static double GetRadius(DependencyObject element) => (double)element.GetValue(RadiusProperty);
    public static void SetRadius(DependencyObject element, double value) => element.SetValue(RadiusProperty, value);

    private static void OnTopRadiusChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => Attach(d);
    private static void OnRadiusChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => Attach(d);

    /// <summary>
    /// Removing the handler before adding it keeps exactly one SizeChanged handler, however often
    /// either property changes. Non-FrameworkElement targets are ignored because they have no
    /// actual size. The handler stays attached after the radius returns to 0, so each resize then
    /// just sets Clip to null.
    /// </summary>
    private static void Attach(DependencyObject d)
    {
        if (d is not FrameworkElement element)
        {
            return;
        }

        element.SizeChanged -= OnSizeChanged;
        element.SizeChanged += OnSizeChanged;
        Apply(element);
    }

    private static void OnSizeChanged(object sender, SizeChangedEventArgs e) => Apply((FrameworkElement)sender);

    private static void Apply(FrameworkElement element)
    {
        double width = element.ActualWidth;
        double height = element.ActualHeight;
        double radius = GetRadius(element);
        // topRadius also serves as the "any rounding requested" test. For example, Radius 0 with
        // TopRadius 8 gives 8, while Radius 4 gives 4 whatever TopRadius is.
        double topRadius = radius > 0 ? radius : GetTopRadius(element);

        if (width <= 0 || height <= 0 || topRadius <= 0)
        {
            element.Clip = null;
            return;
        }

        if (radius > 0)
        {
            // Both corner radii are capped at half the shorter side so that opposite arcs cannot
            // overlap. For example, a 100x30 element with Radius 20 gets radius 15.
            var rect = new RectangleGeometry(
                new Rect(0, 0, width, height),
                Math.Min(radius, Math.Min(width / 2, height / 2)),
                Math.Min(radius, Math.Min(width / 2, height / 2)));
            // A frozen geometry cannot be modified afterwards and needs no change tracking.
            rect.Freeze();
            element.Clip = rect;
            return;
        }

        // Yalnızca üst köşeleri; alt taraf düz.
        topRadius = Math.Min(topRadius, Math.Min(width / 2, height));

        // The top radius is capped at half the width but at the full height, because only the top
        // corners curve. For example, a 40x10 element with TopRadius 12 gets 10.
        var geometry = new StreamGeometry();
        using (StreamGeometryContext ctx = geometry.Open())
        {
            // The figure is traced clockwise from the end of the top-left arc: top edge, top-right
            // arc, down the right side, along the bottom, up the left side, then the top-left arc
            // closes it. Nothing is stroked because the shape only serves as a clip.
            ctx.BeginFigure(new Point(topRadius, 0), isFilled: true, isClosed: true);
            ctx.LineTo(new Point(width - topRadius, 0), isStroked: false, isSmoothJoin: false);
            ctx.ArcTo(new Point(width, topRadius), new Size(topRadius, topRadius), 0, false, SweepDirection.Clockwise, isStroked: false, isSmoothJoin: false);
            ctx.LineTo(new Point(width, height), isStroked: false, isSmoothJoin: false);
            ctx.LineTo(new Point(0, height), isStroked: false, isSmoothJoin: false);
            ctx.LineTo(new Point(0, topRadius), isStroked: false, isSmoothJoin: false);
            ctx.ArcTo(new Point(topRadius, 0), new Size(topRadius, topRadius), 0, false, SweepDirection.Clockwise, isStroked: false, isSmoothJoin: false);
        }
        geometry.Freeze();

        element.Clip = geometry;
    }
}
