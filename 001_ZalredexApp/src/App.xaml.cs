using System.Windows;
using Zalredex.App.Services;
using Zalredex.Core;

namespace Zalredex.App;

public partial class App : Application
{
    public static ApiClient Api { get; private set; } = null!;
    public static LocalDb Db { get; private set; } = null!;
    public static AppSettings Settings { get; private set; } = null!;
    public static ThumbnailCache? Thumbnails { get; private set; }
    public static ToastService Toasts { get; private set; } = null!;
    public static UpdateService Updates { get; private set; } = null!;

    /// <summary>Kurulum sürerken yeniden başlatmaz ve false döner.</summary>
    public static bool RequestRestart() => false;

    public static void ApplyNotificationSettings() { }

    public static void NotifyInstallsChanged() { }
}
