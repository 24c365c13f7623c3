/*
 * Attached TargetValue for a ProgressBar. A change smaller than half a unit snaps Value directly,
 * while larger changes are handed to Motion.AnimateProgress. Other element types are ignored.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Zalredex.App.Theme;

public static class SmoothProgress
{
    public static readonly DependencyProperty TargetValueProperty =
        DependencyProperty.RegisterAttached(
            "TargetValue", typeof(double), typeof(SmoothProgress),
            new PropertyMetadata(0.0, OnTargetValueChanged));

    public static void SetTargetValue(DependencyObject element, double value) => element.SetValue(TargetValueProperty, value);
    public static double GetTargetValue(DependencyObject element) => (double)element.GetValue(TargetValueProperty);

    private static void OnTargetValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ProgressBar bar)
        {
            return;
        }

        double target = (double)e.NewValue;
        if (Math.Abs(bar.Value - target) < 0.5)
        {
            // Any running Value animation is cleared first, otherwise it would keep overriding the
            // local value set next.
            bar.BeginAnimation(RangeBase.ValueProperty, null);
            bar.Value = target;
            return;
        }

        Motion.AnimateProgress(bar, target);
    }
}
