/*
 * Easing function that follows the step response of a mass-spring-damper and returns 1 minus the
 * decaying displacement, so an underdamped spring overshoots past 1 before settling. The
 * constructor selects EaseIn so that EaseInCore's curve is used as-is. Stiffness, Damping and Mass
 * are dependency properties, and CreateInstanceCore copies them when the Freezable is cloned.
 */
using System;
using System.Windows;
using System.Windows.Media.Animation;

namespace Zalredex.App.Theme;

public sealed class SpringEase : EasingFunctionBase
{
    public static readonly DependencyProperty StiffnessProperty =
        DependencyProperty.Register(nameof(Stiffness), typeof(double), typeof(SpringEase),
            new PropertyMetadata(300.0));

    public static readonly DependencyProperty DampingProperty =
        DependencyProperty.Register(nameof(Damping), typeof(double), typeof(SpringEase),
            new PropertyMetadata(25.0));

    public static readonly DependencyProperty MassProperty =
        DependencyProperty.Register(nameof(Mass), typeof(double), typeof(SpringEase),
            new PropertyMetadata(1.0));

    public SpringEase()
    {
        EasingMode = EasingMode.EaseIn;
    }

    public double Stiffness
    {
        get => (double)GetValue(StiffnessProperty);
        set => SetValue(StiffnessProperty, value);
    }

    public double Damping
    {
        get => (double)GetValue(DampingProperty);
        set => SetValue(DampingProperty, value);
    }

    public double Mass
    {
        get => (double)GetValue(MassProperty);
        set => SetValue(MassProperty, value);
    }

    /// <summary>
    /// The endpoints return exactly 0 and 1, so the animation always lands on its target value.
    /// </summary>
    protected override double EaseInCore(double normalizedTime)
    {
        if (normalizedTime <= 0)
        {
            return 0;
        }

        if (normalizedTime >= 1)
        {
            return 1;
        }

        // A non-positive mass or stiffness falls back to 1 and a negative damping to 0, which
        // avoids division by zero and square roots of negatives.
        double m = Mass <= 0 ? 1.0 : Mass;
        double k = Stiffness <= 0 ? 1.0 : Stiffness;
        double c = Math.Max(Damping, 0.0);

        double omega = Math.Sqrt(k / m);
        // With the defaults (k 300, m 1, c 25), omega ≈ 17.32 and zeta ≈ 0.72, which is
        // underdamped with a visible overshoot.
        double zeta = c / (2.0 * Math.Sqrt(k * m));

        // Time is stretched by max(1, omega/6) so that stiff springs settle within the animation.
        // The defaults give a factor of about 2.89, leaving negligible displacement at the end.
        double t = normalizedTime * (omega > 0 ? Math.Max(1.0, omega / 6.0) : 1.0);

        double oscillation;
        if (zeta < 1)
        {
            double wd = omega * Math.Sqrt(1 - zeta * zeta);
            oscillation = Math.Exp(-zeta * omega * t) * (Math.Cos(wd * t) + zeta * omega / wd * Math.Sin(wd * t));
        }
        else if (Math.Abs(zeta - 1) < 1e-6)
        {
            // This critically damped branch covers zeta within 1e-6 of 1, where the underdamped wd
            // would approach zero.
            oscillation = Math.Exp(-omega * t) * (1 + omega * t);
        }
        else
        {
            // Overdamped case with two real roots. At t = 0 the expression equals 1, and it decays
            // toward 0.
            double wd = omega * Math.Sqrt(zeta * zeta - 1);
            double r1 = -zeta * omega + wd;
            double r2 = -zeta * omega - wd;
            oscillation = (Math.Exp(r1 * t) * r2 - Math.Exp(r2 * t) * r1) / (r2 - r1);
        }

        return 1 - oscillation;
    }

    protected override Freezable CreateInstanceCore() => new SpringEase
    {
        Stiffness = Stiffness,
        Damping = Damping,
        Mass = Mass
    };
}
