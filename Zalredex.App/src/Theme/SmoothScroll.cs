/*
 * Replaces mouse-wheel scrolling on every ScrollViewer with eased pixel scrolling. Register
 * installs class handlers once. On a wheel event, the visual and logical parents are walked up
 * from the original source to find the innermost viewer that can still move in that direction, and
 * only that viewer consumes the event. Per-viewer State holds a target offset that successive
 * notches accumulate into, plus a CompositionTarget.Rendering handler that moves Current toward
 * Target exponentially until it is within half a pixel. Pressing a mouse button or key on a viewer
 * stops its animation where it is.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Zalredex.App.Theme;

public static class SmoothScroll
{
    /// <summary>
    /// Decay rate per second used by Step. At 60 fps each frame keeps about exp(-20/60) ≈ 0.72 of
    /// the remaining distance.
    /// </summary>
    internal const double Sharpness = 20;

    /// <summary>
    /// A ConditionalWeakTable, so the entries do not keep viewers alive.
    /// </summary>
    private static readonly ConditionalWeakTable<ScrollViewer, State> States = new();
    private static bool _registered;

    /// <summary>
    /// With WheelScrollLines at 3, one 120-unit notch scrolls 60 px. Values below 1 are raised to
    /// 1, giving 20 px.
    /// </summary>
    internal static double NotchPixels => Math.Max(1, SystemParameters.WheelScrollLines) * 20;

    /// <summary>
    /// The flag turns repeated calls into no-ops, because each registration would add another class
    /// handler.
    /// </summary>
    public static void Register()
    {
        if (_registered)
        {
            return;
        }

        _registered = true;

        EventManager.RegisterClassHandler(typeof(ScrollViewer), UIElement.PreviewMouseWheelEvent,
            new MouseWheelEventHandler(OnPreviewMouseWheel));

        EventManager.RegisterClassHandler(typeof(ScrollViewer), UIElement.PreviewMouseDownEvent,
            new MouseButtonEventHandler((sender, _) => Stop(sender as ScrollViewer)));
        EventManager.RegisterClassHandler(typeof(ScrollViewer), UIElement.PreviewKeyDownEvent,
            new KeyEventHandler((sender, _) => Stop(sender as ScrollViewer)));
        // Marking boundary feedback as handled suppresses the window bounce when touch panning
        // reaches a scroll limit.
        EventManager.RegisterClassHandler(typeof(ScrollViewer), UIElement.ManipulationBoundaryFeedbackEvent,
            new EventHandler<ManipulationBoundaryFeedbackEventArgs>((_, e) => e.Handled = true));
    }

    /// <summary>
    /// Preview events tunnel from the outermost viewer inward, and every viewer on the route
    /// computes the same target. Outer viewers return without handling the event so that it reaches
    /// the target. Modifier-key wheels and a disabled Motion fall back to default behaviour.
    /// </summary>
    private static void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (e.Handled || !Motion.Enabled || Keyboard.Modifiers != ModifierKeys.None)
        {
            return;
        }

        if (sender is not ScrollViewer viewer || e.Delta == 0)
        {
            return;
        }

        ScrollViewer target = FindTarget(e.OriginalSource as DependencyObject, e.Delta);

        if (target == null)
        {
            // When no viewer can move further in that direction, the innermost scrollable pixel
            // viewer swallows the event, so the wheel neither chains to an outer viewer nor falls
            // back to default scrolling.
            if (EdgeOwner(e.OriginalSource as DependencyObject) == sender)
            {
                e.Handled = true;
            }

            return;
        }

        if (target != viewer)
        {
            return;
        }

        // A negative delta (wheel toward the user) scrolls down. For example, a delta of -120 with
        // 3 wheel lines gives +60 px.
        ScrollBy(viewer, -e.Delta / 120.0 * NotchPixels);
        e.Handled = true;
    }

    private static ScrollViewer EdgeOwner(DependencyObject source)
    {
        for (DependencyObject node = source; node != null; node = Parent(node))
        {
            if (node is ScrollViewer sv && sv.IsEnabled && sv.ScrollableHeight > 0 && IsPixelScrolling(sv))
            {
                return sv;
            }
        }

        return null;
    }

    /// <summary>
    /// Pending is used so that a burst of notches is judged against where the animation is heading.
    /// Once the target already sits at the bottom, further downward notches find no room.
    /// </summary>
    private static ScrollViewer FindTarget(DependencyObject source, int delta)
    {
        for (DependencyObject node = source; node != null; node = Parent(node))
        {
            if (node is ScrollViewer
                {
                    IsEnabled: true, ScrollableHeight: > 0
                } sv
                && IsPixelScrolling(sv)
                && CanScroll(Pending(sv), sv.ScrollableHeight, delta))
            {
                return sv;
            }
        }

        return null;
    }

    /// <summary>
    /// Content elements that are not Visuals, and visuals without a visual parent, fall back to the
    /// logical tree.
    /// </summary>
    private static DependencyObject Parent(DependencyObject node)
    {
        if (node is not (Visual or Visual3D))
        {
            return LogicalTreeHelper.GetParent(node);
        }

        return VisualTreeHelper.GetParent(node) ?? LogicalTreeHelper.GetParent(node);
    }

    internal static double? AnimatingTo(ScrollViewer sv)
    {
        if (States.TryGetValue(sv, out State state) && state.Running)
        {
            return state.Target;
        }

        return null;
    }

    private static double Pending(ScrollViewer sv)
    {
        if (States.TryGetValue(sv, out State state) && state.Running)
        {
            return state.Target;
        }

        return sv.VerticalOffset;
    }

    /// <summary>
    /// Uses a half-pixel tolerance, and a delta of 0 or less means downward. For example, an offset
    /// of 999.7 with a scrollable height of 1000 cannot scroll down.
    /// </summary>
    internal static bool CanScroll(double offset, double scrollable, int delta)
    {
        return delta <= 0 ? offset < scrollable - 0.5 : offset > 0.5;
    }

    /// <summary>
    /// Item-based scrolling (CanContentScroll true) is excluded unless the templated ItemsControl
    /// uses the Pixel scroll unit and its items host is virtualizing. The host search is limited to
    /// 8 levels.
    /// </summary>
    private static bool IsPixelScrolling(ScrollViewer sv)
    {
        if (!sv.CanContentScroll)
        {
            return true;
        }

        if (sv.TemplatedParent is not ItemsControl itemsControl)
        {
            return false;
        }

        if (VirtualizingPanel.GetScrollUnit(itemsControl) != ScrollUnit.Pixel)
        {
            return false;
        }

        return FindItemsHost(sv, 8) is VirtualizingPanel;
    }

    private static Panel FindItemsHost(DependencyObject node, int depth)
    {
        if (node is Panel panel && panel.IsItemsHost)
        {
            return panel;
        }

        if (depth == 0)
        {
            return null;
        }

        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
        {
            Panel found = FindItemsHost(VisualTreeHelper.GetChild(node, i), depth - 1);
            if (found != null)
            {
                return found;
            }
        }

        return null;
    }

    /// <summary>
    /// When idle, Current and Target restart from the real offset so that scrollbar or keyboard
    /// moves are respected. While running, only Target grows and the existing frame handler picks
    /// up the change.
    /// </summary>
    private static void ScrollBy(ScrollViewer sv, double pixels)
    {
        State state = States.GetOrCreateValue(sv);
        if (!state.Running)
        {
            state.Current = sv.VerticalOffset;
            state.Target = sv.VerticalOffset;
        }

        state.Target = Math.Clamp(state.Target + pixels, 0, sv.ScrollableHeight);

        if (state.Running)
        {
            return;
        }

        state.LastFrame = TimeSpan.Zero;
        // The first frame assumes 1/60 s. Repeated calls with the same RenderingTime give dt 0 and
        // are skipped.
        state.Frame = (_, args) =>
        {
            TimeSpan frameTime = (args as RenderingEventArgs)?.RenderingTime ?? TimeSpan.Zero;
            double dt = state.LastFrame == TimeSpan.Zero ? 1.0 / 60.0 : (frameTime - state.LastFrame).TotalSeconds;
            state.LastFrame = frameTime;
            if (dt <= 0)
            {
                return;
            }

            // Target is clamped again because ScrollableHeight may shrink during the animation.
            state.Target = Math.Clamp(state.Target, 0, sv.ScrollableHeight);
            state.Current = Step(state.Current, state.Target, dt);

            // An unloaded viewer settles at once and detaches, so that the static Rendering event
            // stops referencing it.
            bool settled = Math.Abs(state.Target - state.Current) < 0.5 || !sv.IsLoaded;
            if (settled)
            {
                state.Current = state.Target;
            }

            if (sv.IsLoaded)
            {
                sv.ScrollToVerticalOffset(state.Current);
            }

            if (settled)
            {
                Detach(state);
            }
        };

        CompositionTarget.Rendering += state.Frame;
    }

    private static void Detach(State state)
    {
        if (state.Frame == null)
        {
            return;
        }

        CompositionTarget.Rendering -= state.Frame;
        state.Frame = null;
    }

    /// <summary>
    /// Exponential approach that does not depend on frame rate. dt is capped at 0.1 s, so after a
    /// stall one frame covers at most about 86% of the remaining distance.
    /// </summary>
    internal static double Step(double current, double target, double seconds)
    {
        return target + (current - target) * Math.Exp(-Sharpness * Math.Clamp(seconds, 0, 0.1));
    }

    private static void Stop(ScrollViewer sv)
    {
        if (sv != null && States.TryGetValue(sv, out State state))
        {
            Detach(state);
        }
    }

    /// <summary>
    /// Running is defined by the presence of a handler, so Detach is what ends an animation.
    /// </summary>
    private sealed class State
    {
        public double Target;
        public double Current;
        public TimeSpan LastFrame;
        public EventHandler Frame;

        public bool Running => Frame != null;
    }
}
