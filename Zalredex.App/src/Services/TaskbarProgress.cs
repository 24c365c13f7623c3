using System.Windows;
using System.Windows.Shell;

namespace Zalredex.App.Services;

/// <summary>
/// Görev çubuğu düğmesindeki ilerleme. Callable from any thread: every call is handed to the UI
/// dispatcher, and does nothing before the main window exists.
/// </summary>
public static class TaskbarProgress
{
    /// <summary>Percent from 0 to 100.</summary>
    public static void SetProgress(double percent)
        => Apply(TaskbarItemProgressState.Normal, Math.Clamp(percent, 0, 100) / 100);

    public static void SetIndeterminate() => Apply(TaskbarItemProgressState.Indeterminate, 0);

    /// <summary>Red, full bar.</summary>
    public static void SetError() => Apply(TaskbarItemProgressState.Error, 1);

    public static void Clear() => Apply(TaskbarItemProgressState.None, 0);

    private static void Apply(TaskbarItemProgressState state, double value)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null) return;
        dispatcher.BeginInvoke(() =>
        {
            if (Application.Current?.MainWindow is not { } window) return;
            var info = window.TaskbarItemInfo ??= new TaskbarItemInfo();
            info.ProgressState = state;
            info.ProgressValue = value;
        });
    }
}
