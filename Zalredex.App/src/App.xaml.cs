using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using Zalredex.App.Services;
using Zalredex.App.Theme;
using Zalredex.App.Windows;
using Zalredex.Core;
using Zalredex.Install;
using Zalredex.Steam;

namespace Zalredex.App;

/// <summary>
/// Başlangıç: kayıt (--kayit), tek örnek ve zalredex:// yönlendirmesi, servislerin bir kez kurulması, pencere.
/// </summary>
public partial class App : Application
{
    public static ApiClient Api { get; private set; } = null!;
    public static LocalDb Db { get; private set; } = null!;
    public static AppSettings Settings { get; private set; } = null!;
    public static ThumbnailCache? Thumbnails { get; private set; }
    public static ToastService Toasts { get; private set; } = null!;
    public static UpdateService Updates { get; private set; } = null!;
    internal static InstallManager Installs { get; private set; } = null!;
    internal static DeviceAttestationService Attestation { get; private set; } = null!;
    /// <summary>Sürüm denetimi ve güncelleme paketi için; göreli adresler sitenin adresine göre çözülür.</summary>
    internal static HttpClient Http { get; } = new() { BaseAddress = AppConfig.ApiBaseAddress };

    private static readonly CrashThrottle Crashes = new();
    private static readonly CancellationTokenSource Listening = new();
    private static Mutex? _instance;
    private static AutoUpdateScheduler? _scheduler;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        AppLog.ReportStartupMilestone("başlangıç");
        DispatcherUnhandledException += (_, ev) => { OnCrash(ev.Exception); ev.Handled = true; };
        AppDomain.CurrentDomain.UnhandledException += (_, ev) => { if (ev.ExceptionObject is Exception ex) OnCrash(ex); };
        TaskScheduler.UnobservedTaskException += (_, ev) => { OnCrash(ev.Exception); ev.SetObserved(); };

        var args = e.Args;
        if (args.Contains("--kayit"))
        {
            // Kurulumun çağırdığı kayıt: kısayollar, zalredex:// ve bildirim kimliği; sonra çıkılır.
            WindowsIntegration.Register(args.Contains("--masaustu"));
            Shutdown();
            return;
        }

        var request = ProtocolParser.Parse(args.FirstOrDefault(a => a.StartsWith(ProtocolParser.Scheme + ":", StringComparison.OrdinalIgnoreCase)));
        _instance = new Mutex(true, "Zalredex.Instance." + Environment.UserName, out var first);
        if (!first)
        {
            // Çalışan örnek isteği (ya da yalnızca öne gelme isteğini) alır; bu süreç kapanır.
            ProtocolForwarder.TrySend(request, ProtocolForwarder.PipeName, 3000);
            _instance.Dispose();
            _instance = null;
            Shutdown();
            return;
        }

        Settings = new AppSettings();
        UiScale.Set(Settings.Get(AppSettings.Keys.UiScale));
        PerformanceProfile.Mode = Settings.Get(AppSettings.Keys.LightMode);
        ColorScheme.IsDark = ColorScheme.Resolve(Settings.Get(AppSettings.Keys.ColorScheme), ColorScheme.SystemPrefersDark());
        Resources.MergedDictionaries.Add((ResourceDictionary)Resources[ColorScheme.IsDark ? "DarkColors" : "LightColors"]);
        SmoothScroll.Register();

        Db = new LocalDb();
        Api = new ApiClient(AppConfig.ApiBaseAddress, new SessionStore());
        Toasts = new ToastService(Settings);
        Thumbnails = new ThumbnailCache();
        Updates = new UpdateService(Http, Api, Db, Settings);
        Installs = new InstallManager(new InstallEngine(Api));
        Attestation = new DeviceAttestationService(Api, AppConfig.AppDataDirectory);

        var shell = new ShellWindow();
        MainWindow = shell;
        if (!args.Contains("--minimized") && !Settings.Get(AppSettings.Keys.StartMinimized)) shell.Show();
        _ = ProtocolForwarder.ListenAsync(ProtocolForwarder.PipeName, r => Dispatcher.BeginInvoke(() => shell.HandleRequest(r)), Listening.Token);
        if (request is not null) shell.HandleRequest(request);

        Updates.Start();
        _scheduler = new AutoUpdateScheduler(Updates, Installs, Settings, new PlaySessionMonitor(Settings),
            _ => Task.FromResult(SteamGameFolders()));
        // Otomatik kurulumun sonucu (başarı ya da aynı sürümün ilk başarısızlığı) bir kez bildirilir.
        _scheduler.AutoInstallCompleted += (_, r) => Toasts.Show(r.Success ? ToastKind.TranslationUpdate : ToastKind.InstallFailed,
            r.GameName, r.Success ? "Çeviri kendiliğinden güncellendi." : r.Error ?? "Çeviri güncellemesi kurulamadı.");
        _scheduler.Start();
        Attestation.StartHeartbeat();
        // Eski günlükler arka planda silinir; pencere beklemez.
        _ = Task.Run(AppLog.Cleanup);
        AppLog.ReportStartupMilestone("pencere hazır");
    }

    /// <summary>Elle seçilen Steam klasörü (varsa), yoksa kayıt defterinden bulunan.</summary>
    internal static string? SteamPath()
    {
        var manual = Settings.Get(AppSettings.Keys.SteamPath);
        return !string.IsNullOrWhiteSpace(manual) && Directory.Exists(manual) ? manual : SteamLibraryScanner.FindSteamPath();
    }

    /// <summary>Her Steam kütüphanesinin steamapps\common klasörü: buradan çalışan oyun güncellemeyi bekletir.</summary>
    private static IReadOnlyList<string> SteamGameFolders()
        => SteamPath() is { } steam
            ? SteamLibraryScanner.FindLibraries(steam).Select(l => Path.Combine(l, "steamapps", "common")).ToList()
            : [];

    /// <summary>Kurulum sürerken yeniden başlatmaz ve false döner.</summary>
    public static bool RequestRestart()
    {
        if (Installs.HasActiveJobs) return false;
        Quit(Environment.ProcessPath);
        return true;
    }

    /// <summary>ToastService her bildirimde Notify* ayarlarını kendisi okur; burada yenilenecek bir şey kalmaz.</summary>
    public static void ApplyNotificationSettings() => AppLog.Info("Bildirim ayarları değişti.");

    /// <summary>Kurulu çeviriler değişti: bekleyen güncellemeler yeniden denetlenir.</summary>
    public static void NotifyInstallsChanged() => Updates.CheckTranslationsSoon();

    /// <summary>Servisleri durdurur, tek örnek kilidini bırakır, istenirse bir program başlatır ve çıkar.</summary>
    internal static void Quit(string? startAfter = null, string arguments = "")
    {
        // Yeni örnek kilidi boş bulmalı: önce bırakılır, sonra başlatılır. Başlatılamazsa (ör. UAC
        // reddedildi) hata çağırana gider ve servisler durdurulmadan program sürer.
        _instance?.ReleaseMutex();
        _instance?.Dispose();
        _instance = null;
        if (startAfter is not null) Process.Start(new ProcessStartInfo(startAfter, arguments) { UseShellExecute = true });
        Listening.Cancel();
        _scheduler?.Dispose();
        Updates.Dispose();
        Attestation.Dispose();
        (Current.MainWindow as ShellWindow)?.RemoveTrayIcon();
        Current.Shutdown();
    }

    private static void OnCrash(Exception ex)
    {
        var decision = Crashes.Record(ex, DateTime.UtcNow);
        if (decision.Log) AppLog.Error("Yakalanmamış hata: " + ex);
        else if (decision.Repeat) AppLog.Warn($"Aynı hata {decision.Count}. kez: {CrashThrottle.Signature(ex)}");
        if (!decision.ShowDialog || Current?.Dispatcher is not { } dispatcher) return;
        dispatcher.BeginInvoke(() => AppDialog.Show("Beklenmeyen bir hata oluştu",
            "Çevirihane çalışmaya devam ediyor. Sorun sürerse programı yeniden başlatın.",
            DialogKind.Error, CrashThrottle.Signature(ex)));
    }
}
