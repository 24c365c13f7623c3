using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Zalredex.App.Services;
using Zalredex.App.Theme;
using Zalredex.App.Views;
using Zalredex.App.Windows;
using Zalredex.Core;
using Zalredex.Core.Models;
using Zalredex.Steam;
using Zalredex.Updater;

namespace Zalredex.App;

/// <summary>
/// Ana pencere: oturum yokken giriş; varken Haberler, İstekler, İndirmeler ve Ayarlar. Canlı eşitleme,
/// zalredex:// istekleri, uygulama güncellemesi ve bildirim alanı simgesi burada bağlanır.
/// </summary>
public partial class ShellWindow : Window
{
    private readonly LiveSync _sync = new();
    private readonly DispatcherTimer _live = new();
    private readonly System.Windows.Forms.NotifyIcon _tray;
    private NewsView? _news;
    private RequestsView? _requests;
    private DownloadsView? _downloads;
    private SettingsView? _settings;
    private CancellationTokenSource? _pairingCts;
    /// <summary>Oturum açılınca işlenecek kurulum isteği.</summary>
    private ProtocolRequest? _pending;
    /// <summary>Süren uygulama güncellemesi; "Sonra" ile bırakılınca null.</summary>
    private UpdateManifest? _update;
    private bool _waiting;
    private bool _exiting;

    public ShellWindow()
    {
        InitializeComponent();
        UiScale.Apply(this);
        _live.Tick += Live_Tick;

        _tray = new System.Windows.Forms.NotifyIcon
        {
            Text = "Çevirihane",
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!),
            ContextMenuStrip = new System.Windows.Forms.ContextMenuStrip(),
            Visible = true,
        };
        _tray.ContextMenuStrip.Items.Add("Aç", null, (_, _) => ShowFromTray());
        _tray.ContextMenuStrip.Items.Add("Çıkış", null, (_, _) => App.Quit());
        _tray.DoubleClick += (_, _) => ShowFromTray();

        // These events can fire off the UI thread, for example after ConfigureAwait(false) in
        // ApiClient. They are therefore marshalled through the Dispatcher.
        App.Api.SessionChanged += (_, _) => Dispatcher.BeginInvoke(ShowForSession);
        App.Updates.AppUpdateAvailable += (_, m) => Dispatcher.BeginInvoke(() => StartAppUpdate(m, manual: false));
        App.Updates.AppUpdateManualRequired += (_, m) => Dispatcher.BeginInvoke(() => StartAppUpdate(m, manual: true));
        App.Updates.TranslationUpdatesAvailable += (_, info) => App.Toasts.Show(ToastKind.TranslationUpdate,
            "Çeviri güncellemesi var", $"{info.Count} çevirinin yeni sürümü var: {string.Join(", ", info.GameNames)}");
        App.Installs.JobCompleted += (_, job) =>
        {
            // Otomatik kurulumları AutoUpdateScheduler bildirir (her başarısız denemede değil).
            if (!job.IsCancelled && !job.IsAutomatic)
                App.Toasts.Show(job.IsFailed ? ToastKind.InstallFailed : ToastKind.InstallFinished, job.GameName, job.Detail ?? job.StatusText);
        };
        ShowForSession();
    }

    public void ApplyUiScale(int percent)
    {
        UiScale.Set(percent);
        UiScale.Apply(this);
    }

    #region Oturum

    private void ShowForSession()
    {
        if (!App.Api.IsAuthenticated)
        {
            // This stays on the current login view, so an ongoing pairing and its view are not
            // replaced.
            if (Host.Content is LoginView) return;
            _live.Stop();
            _sync.Reset();
            // The per-account views are dropped so the next account gets fresh ones. _downloads is
            // kept, since it only wraps App.Installs.
            _news = null;
            _requests = null;
            _settings = null;
            Header.Visibility = Visibility.Collapsed;
            var login = new LoginView();
            login.DeviceLoginRequested += (_, _) => _ = SignInAsync(login, showLink: false);
            login.LinkLoginRequested += (_, _) => _ = SignInAsync(login, showLink: true);
            Host.Content = login;
            return;
        }

        // Only the move from login (or from no content) to the main pages runs the setup below.
        // Repeated SessionChanged events while signed in change nothing.
        if (Host.Content is not null and not LoginView) return;
        Header.Visibility = Visibility.Visible;
        SetUser(App.Api.Username, null);
        _ = LoadAccountAsync();
        Navigate(News);
        // İlk yoklama taban damgaları alır; sonrası zamanlayıcıyla sürer.
        Live_Tick(null, EventArgs.Empty);
        if (_pending is { } request)
        {
            _pending = null;
            HandleRequest(request);
        }
    }

    /// <summary>Cihaz eşleştirme: sitenin /cihaz sayfasında kod onaylanır, uygulama talebi yoklar.</summary>
    private async Task SignInAsync(LoginView login, bool showLink)
    {
        // A new sign-in attempt cancels the previous pairing poll. Each attempt keeps its own
        // token source.
        _pairingCts?.Cancel();
        var cts = _pairingCts = new CancellationTokenSource();
        try
        {
            var pairing = await App.Api.StartPairingAsync(cts.Token);
            var link = new Uri(AppConfig.ApiBaseAddress, "/cihaz?code=" + Uri.EscapeDataString(pairing.UserCode));
            // Polling starts before the link is shown. An approval is therefore picked up while
            // the dialog is still open.
            var poll = PollPairingAsync(pairing, cts.Token);
            if (showLink)
            {
                // The clipboard can be held by another process. A failed copy is ignored, and the
                // link is still shown in the dialog.
                try { Clipboard.SetText(link.AbsoluteUri); } catch (ExternalException) { }
                AppDialog.Show("Bağlantı ile giriş",
                    $"Aşağıdaki bağlantıyı herhangi bir cihazda açın ve {pairing.UserCode} kodunu onaylayın. Bağlantı panoya kopyalandı; onaylanınca giriş kendiliğinden tamamlanır.",
                    DialogKind.Info, link.AbsoluteUri, owner: this);
            }
            else
            {
                ExternalLink.Open(link);
            }

            // A non-null reason means denied or expired. The login view is reset with that text.
            if (await poll is { } reason) login.Reset(reason);
        }
        catch (OperationCanceledException) { }
        catch (ApiException ex) { login.Reset(ex.DisplayMessage); }
    }

    /// <summary>Onayda null; ret ya da süre dolunca kullanıcıya gösterilecek neden.</summary>
    private async Task<string?> PollPairingAsync(PairingStart pairing, CancellationToken ct)
    {
        // A missing or non-positive lifetime falls back to 600 seconds. At one claim every 3
        // seconds, that is about 200 polls.
        var deadline = DateTime.UtcNow.AddSeconds(pairing.ExpiresInSeconds > 0 ? pairing.ExpiresInSeconds : 600);
        while (DateTime.UtcNow < deadline)
        {
            // The wait comes before each claim. Cancelling throws OperationCanceledException,
            // which SignInAsync swallows.
            await Task.Delay(TimeSpan.FromSeconds(3), ct);
            var claim = await App.Api.ClaimPairingAsync(pairing, ct);
            // Any other status, such as a still-pending claim, keeps polling until the deadline.
            switch (claim.Status)
            {
                case "approved":
                    // Oturumu ApiClient kaydetti (SessionStore).
                    _ = App.Attestation.RunAsync("login");
                    ShowForSession();
                    return null;
                case "denied":
                    _ = App.Attestation.SendDeniedAsync(pairing);
                    return claim.Message ?? "Giriş isteği reddedildi.";
                case "expired":
                    return claim.Message ?? "Giriş kodunun süresi doldu. Yeniden deneyin.";
            }
        }
        return "Giriş kodunun süresi doldu. Yeniden deneyin.";
    }

    private async Task LoadAccountAsync()
    {
        try
        {
            // On failure the header keeps the session's username and shows no avatar URL.
            var account = await App.Api.GetAccountAsync();
            SetUser(account.Username, account.AvatarUrl);
        }
        catch (ApiException ex) { AppLog.Warn("Hesap bilgisi alınamadı: " + ex.Message); }
    }

    private void SetUser(string? username, string? avatarUrl)
    {
        HeaderName.Text = username;
        HeaderAvatar.Username = username;
        // A null URL leaves the current avatar as it is.
        if (avatarUrl is not null) HeaderAvatar.AvatarUrl = avatarUrl;
    }

    #endregion

    #region Gezinme ve bağlantılar

    /// <summary>
    /// The views are created lazily. Each event handler is attached once, when the view is created.
    /// </summary>
    private NewsView News
    {
        get
        {
            if (_news is null)
            {
                _news = new NewsView();
                _news.LinkRequested += (_, url) => OpenLink(url);
            }
            return _news;
        }
    }

    private RequestsView Requests
    {
        get
        {
            if (_requests is null)
            {
                _requests = new RequestsView();
                _requests.UserProfileRequested += (_, name) => OpenUser(name);
            }
            return _requests;
        }
    }

    private DownloadsView Downloads => _downloads ??= new DownloadsView(App.Installs);

    private SettingsView SettingsPage
    {
        get
        {
            if (_settings is null)
            {
                _settings = new SettingsView();
                _settings.UserProfileRequested += (_, name) => OpenUser(name);
                _settings.UsernameChanged += (_, name) => SetUser(name, null);
                _settings.AvatarChanged += (_, url) => HeaderAvatar.AvatarUrl = url;
            }
            return _settings;
        }
    }

    /// <summary>
    /// A Tag that is unknown or missing opens News.
    /// </summary>
    private void Nav_Click(object sender, RoutedEventArgs e)
        => Navigate(((FrameworkElement)sender).Tag switch
        {
            "requests" => Requests,
            "downloads" => Downloads,
            "settings" => SettingsPage,
            _ => News,
        });

    private void Navigate(UserControl view) => Host.Content = view;

    /// <summary>Sitenin bir sayfası uygulamada varsa orada, yoksa tarayıcıda açılır.</summary>
    private void OpenLink(string url)
    {
        // Relative links are resolved against the API base address. Absolute links keep their own
        // host.
        if (!Uri.TryCreate(AppConfig.ApiBaseAddress, url, out var uri)) return;
        if (!ExternalLink.IsOwnSite(uri, AppConfig.ApiBaseAddress))
        {
            ExternalLink.Open(uri);
            return;
        }

        // Own-site paths with an in-app page open inside the app. All other own-site paths go to
        // the browser.
        var target = NotificationTarget.Parse(uri.PathAndQuery + uri.Fragment);
        switch (target.Kind)
        {
            case NotificationTargetKind.Announcements:
                Navigate(News);
                _ = News.ShowAnnouncementAsync(target.AnnouncementId);
                break;
            case NotificationTargetKind.Requests:
                Navigate(Requests);
                break;
            case NotificationTargetKind.Settings:
                Navigate(SettingsPage);
                break;
            default:
                ExternalLink.Open(uri);
                break;
        }
    }

    private static void OpenUser(string username)
        => ExternalLink.Open(new Uri(AppConfig.ApiBaseAddress, "/u/" + Uri.EscapeDataString(username)));

    /// <summary>zalredex:// isteği (başlangıçtan ya da ikinci örnekten). null yalnızca pencereyi öne getirir.</summary>
    internal void HandleRequest(ProtocolRequest? request)
    {
        ShowFromTray();
        if (request is null) return;
        // Only install confirmation is handled in the app. Every other action opens the matching
        // site page.
        if (request.Action != ProtocolAction.ConfirmInstall)
        {
            ExternalLink.Open(new Uri(AppConfig.ApiBaseAddress, ProtocolParser.ToSitePath(request)));
            return;
        }

        if (!App.Api.IsAuthenticated)
        {
            // Only the latest request is kept; an earlier pending one is overwritten.
            _pending = request;
            return;
        }
        _ = ConfirmInstallAsync(request.TranslationId);
    }

    /// <summary>zalredex://kur/{id}: özet → oyunun Steam klasörü → onay → kurulum kuyruğu.</summary>
    private async Task ConfirmInstallAsync(int translationId)
    {
        TranslationSummary translation;
        try { translation = await App.Api.GetTranslationAsync(translationId); }
        catch (ApiException ex)
        {
            AppDialog.Show("Çeviri bilgisi alınamadı", ex.DisplayMessage, DialogKind.Error, owner: this);
            return;
        }

        var steam = App.SteamPath();
        // The first Steam app id whose game folder is found wins. With no Steam path, or no ids,
        // folder stays null and the user is told the game was not found.
        var (appId, folder) = translation.SteamAppIds
            .Select(id => (id, folder: steam is null ? null : SteamLibraryScanner.FindGameFolder(steam, id)))
            .FirstOrDefault(g => g.folder is not null);
        if (folder is null)
        {
            AppDialog.Show("Oyun bulunamadı",
                $"{translation.GameName} bu bilgisayardaki Steam kitaplıklarında bulunamadı. Oyunu kurun ya da Ayarlar'dan Steam klasörünü seçin.",
                DialogKind.Warning, owner: this);
            return;
        }

        if (!AppDialog.Confirm($"{translation.GameName} çevirisi kurulsun mu?", $"Çeviri şu klasöre kurulacak:\n{folder}", "Kur", owner: this))
            return;
        App.Installs.Enqueue(translation, appId, folder, translation.GameName);
        Navigate(Downloads);
    }

    #endregion

    #region Canlı eşitleme

    private WindowActivity Activity
        => !IsVisible || WindowState == WindowState.Minimized ? WindowActivity.Hidden
            : IsActive ? WindowActivity.Active : WindowActivity.Background;

    private async void Live_Tick(object? sender, EventArgs e)
    {
        // The timer is stopped while the call runs, so rounds never overlap. The finally block
        // restarts it.
        _live.Stop();
        // If the call fails, seconds stays 0 and LiveSync.Interval is given 0.
        var seconds = 0;
        try
        {
            var changes = await App.Api.GetLiveChangesAsync();
            seconds = changes.PollSeconds;
            var changed = _sync.Apply(changes.Stamps);
            foreach (var view in new IRefreshableView?[] { _news, _requests })
            {
                // Views not created yet are skipped, as are views whose areas share no bit with
                // the changed set.
                if (view is null || (view.Areas & changed) == 0) continue;
                view.MarkStale();
                // Only the view on screen is refreshed now. The others are only marked stale.
                if (ReferenceEquals(Host.Content, view) && IsVisible) await view.RefreshQuietlyAsync();
            }

            // Taban her turda güncellenir; gösterip göstermemeye ToastService ayara bakarak karar verir.
            if (_sync.TakeNewNotification(changes.LatestUnread) is { } notification)
                App.Toasts.Show(ToastKind.SiteNotification, notification.Title, notification.Message, notification.Link, tag: "n" + notification.Id);
        }
        catch (ApiException ex) { AppLog.Warn("Canlı eşitleme turu başarısız: " + ex.Message); }
        finally
        {
            // The timer restarts only while signed in. ShowForSession starts it again after the
            // next sign-in.
            if (App.Api.IsAuthenticated)
            {
                _live.Interval = LiveSync.Interval(seconds, Activity);
                _live.Start();
            }
        }
    }

    #endregion

    #region Uygulama güncellemesi

    private void StartAppUpdate(UpdateManifest manifest, bool manual)
    {
        // Only one update runs at a time. Further notices are ignored until _update is cleared by
        // Later or Retry.
        if (_update is not null) return;
        _update = manifest;
        Overlay.Visibility = Visibility.Visible;
        Overlay.Begin(AppConfig.AppVersion, manifest.Version, manifest.Mandatory);
        // Such a version can't be installed from here. The overlay only shows the error and offers
        // the download page.
        if (manual)
        {
            Overlay.ShowError($"Bu sürümden {manifest.Version} sürümüne doğrudan geçilemiyor. Yeni sürümü indirme sayfasından kurun.",
                canDefer: !manifest.Mandatory);
            return;
        }
        _ = RunAppUpdateAsync(manifest);
    }

    private async Task RunAppUpdateAsync(UpdateManifest manifest)
    {
        // Kurulum programı kapatır: süren çeviri kurulumu bitene dek beklenir.
        _waiting = true;
        // This checks every 2 seconds for as long as any translation install job is active.
        while (App.Installs.HasActiveJobs)
        {
            Overlay.ShowWaiting("Süren çeviri kurulumu bitince güncelleme başlayacak.", canDefer: !manifest.Mandatory);
            await Task.Delay(TimeSpan.FromSeconds(2));
        }
        _waiting = false;
        // Later or Retry may have cleared or replaced _update during the wait.
        if (_update != manifest) return;
        // Later hides the overlay while waiting but keeps _update, so it is shown again here.
        Overlay.Visibility = Visibility.Visible;

        try
        {
            var setup = await new UpdateDownloader(App.Http).DownloadAsync(manifest,
                Path.Combine(AppConfig.AppDataDirectory, "updates"),
                new Progress<UpdateDownloadProgress>(Overlay.ReportDownload));
            // The update may have been dismissed while the download ran.
            if (_update != manifest) return;
            Overlay.ShowVerifying();
            Overlay.ShowInstalling();
            // Sessiz kurulum mevcut kurulumun üstüne kurar ve programı simge durumunda yeniden başlatır.
            App.Quit(setup, "/SILENT");
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidDataException or IOException
                                       or UnauthorizedAccessException or TaskCanceledException or Win32Exception)
        {
            AppLog.Warn("Uygulama güncellemesi tamamlanamadı: " + ex.Message);
            if (_update == manifest)
            {
                // Only InvalidDataException's own message is shown. Every other failure gets the
                // generic text.
                Overlay.ShowError(ex is InvalidDataException ? ex.Message : "Güncelleme indirilemedi ya da başlatılamadı. Bağlantınızı denetleyip yeniden deneyin.",
                    canDefer: !manifest.Mandatory);
            }
        }
    }

    private async void Overlay_Retry(object? sender, EventArgs e)
    {
        // Mandatory is read before _update is cleared, because the error below still needs it.
        var mandatory = _update?.Mandatory == true;
        _update = null;
        Overlay.ShowChecking();
        // Bulunan sürüm AppUpdateAvailable ile StartAppUpdate'e döner.
        if (await App.Updates.CheckAppUpdateNowAsync(manual: true) is not null || App.Updates.LastManualRequired is not null) return;
        if (App.Updates.LastCheckFailed) Overlay.ShowError("Güncelleme sunucusuna ulaşılamadı.", canDefer: !mandatory);
        else Overlay.Visibility = Visibility.Collapsed;
    }

    private void Overlay_DownloadPage(object? sender, EventArgs e)
        => ExternalLink.Open(new Uri(AppConfig.ApiBaseAddress, "/indir"));

    private void Overlay_Later(object? sender, EventArgs e)
    {
        Overlay.Visibility = Visibility.Collapsed;
        // "Arka planda bekle": kurulum bitince indirme kendiliğinden başlar.
        if (_waiting || _update is null) return;
        // The dismissed version is passed to DismissAppUpdate.
        App.Updates.DismissAppUpdate(_update.Version);
        _update = null;
    }

    #endregion

    #region Bildirim alanı

    private void ShowFromTray()
    {
        Show();
        // Show alone doesn't restore a minimized window.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>Çıkışta App çağırır: simge kaldırılır, pencere kapanışı artık gizlemez.</summary>
    internal void RemoveTrayIcon()
    {
        // This is set before the window closes, so OnClosing no longer hides it in the tray.
        _exiting = true;
        _tray.Dispose();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // With close-to-tray on, closing only hides the window. App keeps running and the tray
        // icon stays.
        if (!_exiting && App.Settings.Get(AppSettings.Keys.CloseToTray))
        {
            e.Cancel = true;
            Hide();
            return;
        }
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        if (_exiting) return;
        // WPF MainWindow'u OnClosed'dan önce boşaltır; App.Quit simgeyi bulamaz, burada kaldırılır.
        RemoveTrayIcon();
        App.Quit();
    }

    #endregion
}
