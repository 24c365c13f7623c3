using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Zalredex.App.Theme;

/// <summary>
/// Ortak hareket dili: süreler, yumuşak eğri ve tekrar eden animasyonlar. Hafif modda
/// (<see cref="PerformanceProfile.LightModeActive"/>) hareket kapanır ve değerler doğrudan son hâline geçer.
/// </summary>
public static class Motion
{
    public static readonly Duration Fast = new(TimeSpan.FromMilliseconds(150));
    public static readonly Duration Base = new(TimeSpan.FromMilliseconds(250));

    private static readonly Duration SpinDuration = new(TimeSpan.FromMilliseconds(900));
    private static readonly Duration ShuttleDuration = new(TimeSpan.FromMilliseconds(1200));
    private const double PageEnterOffset = 16;

    public static bool Enabled => !PerformanceProfile.LightModeActive;

    /// <summary>
    /// from → to on an ease-out key spline. With motion off the duration is zero, so the target
    /// holds at once.
    /// </summary>
    public static AnimationTimeline Spline(double from, double to, Duration duration)
    {
        var animation = new DoubleAnimationUsingKeyFrames
        {
            Duration = Enabled ? duration : new Duration(TimeSpan.Zero),
            KeyFrames =
            {
                new DiscreteDoubleKeyFrame(from, KeyTime.FromPercent(0)),
                new SplineDoubleKeyFrame(to, KeyTime.FromPercent(1), new KeySpline(0.2, 0, 0, 1)),
            },
        };
        animation.Freeze();
        return animation;
    }

    /// <summary>Sayfa girişi: içerik saydamdan belirir ve biraz aşağıdan yerine kayar.</summary>
    public static void PlayPageEnter(FrameworkElement element, TranslateTransform slide)
    {
        element.BeginAnimation(UIElement.OpacityProperty, Spline(0, 1, Base));
        slide.BeginAnimation(TranslateTransform.YProperty, Spline(PageEnterOffset, 0, Base));
    }

    /// <summary>Bekleme halkası döner; hareket kapalıyken halka durağan kalır.</summary>
    public static void StartSpin(RotateTransform rotation)
    {
        if (!Enabled) return;
        rotation.BeginAnimation(RotateTransform.AngleProperty,
            new DoubleAnimation(0, 360, SpinDuration) { RepeatBehavior = RepeatBehavior.Forever });
    }

    public static void StopSpin(RotateTransform rotation)
    {
        rotation.BeginAnimation(RotateTransform.AngleProperty, null);
        rotation.Angle = 0;
    }

    /// <summary>Belirsiz ilerleme şeridi from → to arasında sürekli gider. Hareket kapalıysa başlamaz ve false döner.</summary>
    public static bool StartShuttle(TranslateTransform shift, double from, double to)
    {
        if (!Enabled) return false;
        shift.BeginAnimation(TranslateTransform.XProperty,
            new DoubleAnimation(from, to, ShuttleDuration)
            {
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
            });
        return true;
    }

    public static void StopShuttle(TranslateTransform shift)
    {
        shift.BeginAnimation(TranslateTransform.XProperty, null);
        shift.X = 0;
    }

    /// <summary>Çubuk, o anki (animasyonlu) değerinden hedefe yumuşakça ilerler; hareket kapalıysa hedefe atlar.</summary>
    public static void AnimateProgress(ProgressBar bar, double target)
    {
        if (!Enabled)
        {
            bar.BeginAnimation(RangeBase.ValueProperty, null);
            bar.Value = target;
            return;
        }

        bar.BeginAnimation(RangeBase.ValueProperty,
            new DoubleAnimation(target, Base) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
    }
}
