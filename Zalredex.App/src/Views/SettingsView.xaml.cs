/*
 * A settings page that fills its controls from the shared app settings store, writes each local
 * change straight back, and syncs account details, site preferences and open sessions with the
 * server API. On every Loaded the local controls are refilled at once; account, preferences and
 * sessions are fetched in parallel only when the last fetch is older than the refresh interval. A
 * shared _loading flag is raised while code itself sets control values. Change handlers also fire
 * on those programmatic updates, so while the flag is up they return early and don't echo values
 * back to the store or the server. Three events hand username, avatar and profile requests to the
 * host.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Zalredex.App.Services;
using Zalredex.App.Theme;
using Zalredex.App.Windows;
using Zalredex.Core;
using Zalredex.Core.Models;
using Zalredex.Updater;
using IOPath = System.IO.Path;
using Microsoft.Win32;

namespace Zalredex.App.Views;

/// <summary>Ayarlar: güncelleme, Windows ve indirme davranışı, önbellek.</summary>
public partial class SettingsView : UserControl
{
	/// <summary>Uygulamadan çıkmadan alınan bu süreden sonra bir sonraki görünüm geldiğinde uzak durum (profil,
	/// oturumlar) yeniden sorulur — hızlı geçişte gereksiz istek atılmasın diye.</summary>
	private static readonly TimeSpan RemoteRefreshInterval = TimeSpan.FromMinutes(2);

	/// <summary>
	/// Taken from App.Settings once; every local handler reads and writes through this instance.
	/// </summary>
	private readonly AppSettings _settings;
	/// <summary>
	/// True only while code is assigning control values; the change handlers check it and return,
	/// so loading or rolling back never triggers a save.
	/// </summary>
	private bool _loading;
	/// <summary>
	/// UTC time of the last remote fetch; starting at MinValue makes the first Loaded always fetch.
	/// </summary>
	private DateTime _remoteLoadedAt = DateTime.MinValue;

	public SettingsView()
	{
		InitializeComponent();
		_settings = App.Settings;
		// Work happens in Loaded rather than here because Loaded fires again each time the view
		// re-enters the visual tree, so every return to the page refreshes its values.
		Loaded += OnLoaded;
	}

	/// <summary>
	/// Raised with a username when the page asks the host to open a profile.
	/// </summary>
	public event EventHandler<string>? UserProfileRequested;

	/// <summary>
	/// Raised with the new username only after the server has accepted a change.
	/// </summary>
	public event EventHandler<string>? UsernameChanged;

	/// <summary>
	/// Raised with the URL returned by a successful avatar upload.
	/// </summary>
	public event EventHandler<string>? AvatarChanged;

	private async void OnLoaded(object sender, RoutedEventArgs e)
	{
		// Local values load before the interval check, so they are current even on a quick
		// revisit.
		LoadValues();
		UpdateCacheSize();

		// Bölümler anında doldurulur, uzak durum ara sıra yeniden sorulur.
		if (DateTime.UtcNow - _remoteLoadedAt < RemoteRefreshInterval)
		{
			// Example: coming back after 30 seconds skips the fetch; coming back after 3 minutes
			// refetches.
			return;
		}

		// Stamped before awaiting, so a second Loaded during the fetch doesn't start another
		// round. A failed fetch still counts, so the next attempt also waits out the interval.
		_remoteLoadedAt = DateTime.UtcNow;
		// Each loader catches its own ApiException and reports into its own area, so one failing
		// call doesn't stop the other two.
		await Task.WhenAll(LoadAccountAsync(), LoadPreferencesAsync(), LoadSessionsAsync());
	}

	#region Site tercihleri

	private InlineNotice? _prefNotice;
	/// <summary>
	/// Created on first use, when the XAML panel and text it wraps already exist.
	/// </summary>
	private InlineNotice PrefFeedback => _prefNotice ??= new InlineNotice(PrefNotice, PrefNoticeText);
	/// <summary>
	/// Last preferences confirmed by the server. It supplies fields this page doesn't edit and is
	/// the rollback target when a save fails.
	/// </summary>
	private Zalredex.Core.Models.UserPreferences? _serverPrefs;

	private async Task LoadPreferencesAsync()
	{
		try
		{
			var prefs = await App.Api.GetPreferencesAsync();
			ApplyPreferences(prefs);
		}
		catch (ApiException ex)
		{
			PrefFeedback.Show("Site tercihleri okunamadı: " + ex.DisplayMessage, NoticeKind.Warning);
		}
	}

	private void ApplyPreferences(Zalredex.Core.Models.UserPreferences prefs)
	{
		// Setting IsChecked and SelectedItem fires Pref_Changed and PrefVisibility_Changed, which
		// would otherwise send the same values straight back. The finally clears the flag even if
		// an assignment throws.
		_loading = true;
		try
		{
			_serverPrefs = prefs;
			PrefGlossary.IsChecked = prefs.ShowGlossarySuggestions;
			// Matched by item Tag; an unknown or null server value selects the first item instead.
			PrefVisibility.SelectedItem = PrefVisibility.Items.OfType<ComboBoxItem>()
				.FirstOrDefault(i => i.Tag as string == prefs.ProfileVisibility)
				?? PrefVisibility.Items.OfType<ComboBoxItem>().First();
			UpdateVisibilityHint(prefs.ProfileVisibility);
		}
		finally
		{
			_loading = false;
		}
	}

	private void UpdateVisibilityHint(string visibility)
	{
		// Anything other than the two named values, null included, gets the public wording.
		VisibilityHint.Text = visibility switch
		{
			"members" => "Profiliniz sadece üyeler tarafından görülebilir",
			"hidden" => "Profiliniz tamamen gizlidir",
			_ => "Profiliniz herkes tarafından görülebilir",
		};
	}

	/// <summary>
	/// Shared by the preference checkboxes; API errors are handled inside SavePreferencesAsync.
	/// </summary>
	private async void Pref_Changed(object sender, RoutedEventArgs e)
	{
		await SavePreferencesAsync();
	}

	private async void PrefVisibility_Changed(object sender, SelectionChangedEventArgs e)
	{
		if (PrefVisibility.SelectedItem is ComboBoxItem { Tag: string visibility })
		{
			// The hint follows the selection at once; if the save then fails, the rollback in
			// SavePreferencesAsync resets both box and hint.
			UpdateVisibilityHint(visibility);
		}

		await SavePreferencesAsync();
	}

	private async Task SavePreferencesAsync()
	{
		if (_loading) return;
		// The whole object is rebuilt on each save. ChatNotifications has no control here, so it
		// is carried over from the last server copy, or true if nothing was loaded. Email is
		// always sent as false, and a missing selection sends "public".
		var prefs = new Zalredex.Core.Models.UserPreferences
		{
			// E-posta bildirimleri kaldırıldı.
			EmailNotifications = false,
			ChatNotifications = _serverPrefs?.ChatNotifications ?? true,
			ShowGlossarySuggestions = PrefGlossary.IsChecked == true,
			ProfileVisibility = (PrefVisibility.SelectedItem as ComboBoxItem)?.Tag as string ?? "public",
		};
		try
		{
			await App.Api.UpdatePreferencesAsync(prefs);
			// Cached only after the server accepts, so it stays the last confirmed state.
			_serverPrefs = prefs;
			PrefFeedback.Show("Tercihler kaydedildi.", NoticeKind.Success, autoHide: true);
		}
		catch (ApiException ex)
		{
			// Controls are reset to the last confirmed state. If nothing was ever loaded, they
			// keep the rejected values.
			if (_serverPrefs is not null)
			{
				ApplyPreferences(_serverPrefs);
			}

			PrefFeedback.Show("Kaydedilemedi: " + ex.DisplayMessage, NoticeKind.Error);
		}
	}

	#endregion

	private void LoadValues()
	{
		_loading = true;
		try
		{
			AutoUpdateApp.IsChecked = _settings.Get(AppSettings.Keys.AutoUpdateApp);
			AutoUpdateTranslations.IsChecked = _settings.Get(AppSettings.Keys.AutoUpdateTranslations);
			OnlyWhenGamesClosed.IsChecked = _settings.Get(AppSettings.Keys.UpdateOnlyWhenGamesClosed);
			UpdateWhenIdle.IsChecked = _settings.Get(AppSettings.Keys.UpdateWhenIdle);
			// The idle list is built around the stored value so any stored number can be shown.
			FillIdleMinutes(_settings.Get(AppSettings.Keys.UpdateIdleMinutes));

			// Read from Windows itself rather than from the settings store, so the box reflects
			// the real startup entry.
			StartWithWindows.IsChecked = WindowsIntegration.IsStartupEnabled();
			StartMinimized.IsChecked = _settings.Get(AppSettings.Keys.StartMinimized);
			CloseToTray.IsChecked = _settings.Get(AppSettings.Keys.CloseToTray);
			FillUiScale(_settings.Get(AppSettings.Keys.UiScale));
			FillLightMode(_settings.Get(AppSettings.Keys.LightMode));
			FillColorScheme(_settings.Get(AppSettings.Keys.ColorScheme));

			NotifyTranslationUpdate.IsChecked = _settings.Get(AppSettings.Keys.NotifyTranslationUpdate);
			NotifyInstallFinished.IsChecked = _settings.Get(AppSettings.Keys.NotifyInstallFinished);
			NotifySiteNotifications.IsChecked = _settings.Get(AppSettings.Keys.NotifySiteNotifications);

			DownloadPath.Text = DownloadDirectory;
			RenderSteamPath();
			VersionText.Text = "Sürüm " + AppConfig.AppVersion;
		}
		finally
		{
			_loading = false;
		}

		// Runs after the guard is lowered; it only changes visibility and enabled state, and it
		// makes the dependent rows match the loaded values.
		ApplyDependentStates();
	}

	private void FillIdleMinutes(int current)
	{
		int[] choices = [5, 10, 15, 30, 60];
		if (!choices.Contains(current))
		{
			// Example: a stored 45 yields 5, 10, 15, 30, 45, 60 and selects index 4.
			choices = [.. choices.Append(current).Order()];
		}

		IdleMinutes.Items.Clear();
		foreach (var minutes in choices)
		{
			IdleMinutes.Items.Add(new ComboBoxItem
			{
				Content = string.Create(System.Globalization.CultureInfo.CurrentCulture, $"{minutes} dakika"),
				Tag = minutes,
				Style = (Style)FindResource("FormComboBoxItem"),
			});
		}

		// The current value is always in the array by now, so the index is never -1.
		IdleMinutes.SelectedIndex = Array.IndexOf(choices, current);
	}

	private void FillUiScale(int current)
	{
		// Clamping maps out-of-range stored scales to a supported one. A value missing from
		// Choices would give index -1, meaning no selection.
		current = UiScale.Clamp(current);
		UiScaleBox.Items.Clear();
		foreach (var scale in UiScale.Choices)
		{
			var label = scale switch
			{
				90 => "%90 · Sıkışık",
				100 => "%100 · Varsayılan",
				125 => "%125 · Büyük",
				_ => string.Create(System.Globalization.CultureInfo.CurrentCulture, $"%{scale}"),
			};

			UiScaleBox.Items.Add(new ComboBoxItem
			{
				Content = label,
				Tag = scale,
				Style = (Style)FindResource("FormComboBoxItem"),
			});
		}

		UiScaleBox.SelectedIndex = Array.IndexOf(UiScale.Choices, current);
	}

	private void FillLightMode(string current)
	{
		current = PerformanceProfile.Normalize(current);
		// The Auto label reports what Auto resolves to on this machine through IsLowEnd.
		var autoLabel = PerformanceProfile.IsLowEnd
			? "Otomatik · bu makinede açık"
			: "Otomatik · bu makinede kapalı";

		LightModeBox.Items.Clear();
		(string Value, string Label)[] options = [
			(PerformanceProfile.Auto, autoLabel),
			(PerformanceProfile.On, "Açık"),
			(PerformanceProfile.Off, "Kapalı"),
		];
		foreach (var (value, label) in options)
		{
			LightModeBox.Items.Add(new ComboBoxItem { Content = label, Tag = value, Style = (Style)FindResource("FormComboBoxItem") });
		}

		// Indices follow the options order; any value other than On or Off selects Auto.
		LightModeBox.SelectedIndex = current switch { PerformanceProfile.On => 1, PerformanceProfile.Off => 2, _ => 0 };
	}

	private void LightMode_Changed(object sender, SelectionChangedEventArgs e)
	{
		if (_loading || LightModeBox.SelectedItem is not ComboBoxItem { Tag: string value })
		{
			return;
		}

		_settings.Set(AppSettings.Keys.LightMode, value);
		// Saved and applied to the running profile immediately, then the resulting profile is
		// logged.
		PerformanceProfile.Mode = value;
		AppLog.Info(PerformanceProfile.Describe());
	}

	private void FillColorScheme(string current)
	{
		current = Zalredex.App.Theme.ColorScheme.Normalize(current);
		// The system label reports the current Windows preference at the time the list is filled.
		var systemLabel = Zalredex.App.Theme.ColorScheme.SystemPrefersDark()
			? "Windows ile aynı · şu an koyu"
			: "Windows ile aynı · şu an açık";

		ColorSchemeBox.Items.Clear();
		(string Value, string Label)[] options = [
			("light", "Açık"),
			("dark", "Koyu"),
			("system", systemLabel),
		];
		foreach (var (value, label) in options)
		{
			ColorSchemeBox.Items.Add(new ComboBoxItem { Content = label, Tag = value, Style = (Style)FindResource("FormComboBoxItem") });
		}

		// Unrecognised values select light at index 0.
		ColorSchemeBox.SelectedIndex = current switch { "dark" => 1, "system" => 2, _ => 0 };
		UpdateColorSchemeRestart(current);
	}

	private void ColorScheme_Changed(object sender, SelectionChangedEventArgs e)
	{
		if (_loading || ColorSchemeBox.SelectedItem is not ComboBoxItem { Tag: string value })
		{
			return;
		}

		_settings.Set(AppSettings.Keys.ColorScheme, value);
		UpdateColorSchemeRestart(value);
	}

	private void UpdateColorSchemeRestart(string mode)
	{
		// The chosen mode is resolved against the Windows preference and compared with
		// ColorScheme.IsDark. Example: running dark with system chosen while Windows prefers dark
		// resolves to dark, so the restart notice stays hidden.
		var resolved = Zalredex.App.Theme.ColorScheme.Resolve(
			mode, Zalredex.App.Theme.ColorScheme.SystemPrefersDark());
		// Reset here because RestartForTheme_Click may have replaced the text.
		ColorSchemeRestartText.Text = "Yeni tema yeniden başlatınca uygulanır.";
		ColorSchemeRestart.Visibility = resolved == Zalredex.App.Theme.ColorScheme.IsDark
			? Visibility.Collapsed
			: Visibility.Visible;
	}

	private void RestartForTheme_Click(object sender, RoutedEventArgs e)
	{
		// Only a refused restart changes the text; the replacement message says setup is still
		// running.
		if (App.RequestRestart()) return;
		ColorSchemeRestartText.Text = "Kurulum sürüyor; bitince programı yeniden başlatın.";
	}

	private void UiScale_Changed(object sender, SelectionChangedEventArgs e)
	{
		if (_loading || UiScaleBox.SelectedItem is not ComboBoxItem { Tag: int value })
		{
			return;
		}

		_settings.Set(AppSettings.Keys.UiScale, value);

		(System.Windows.Application.Current?.MainWindow as ShellWindow)?.ApplyUiScale(value);
	}

	private void ApplyDependentStates()
	{
		// The warning is visible while updates are allowed with games running.
		OnlyWhenGamesClosedWarning.Visibility = OnlyWhenGamesClosed.IsChecked == true ? Visibility.Collapsed : Visibility.Visible;
		var idleEnabled = UpdateWhenIdle.IsChecked == true;
		IdleRow.IsEnabled = idleEnabled;
		// The idle row is dimmed as well as disabled when idle updating is off.
		IdleRow.Opacity = idleEnabled ? 1 : 0.45;
	}

	private void AutoUpdateApp_Changed(object sender, RoutedEventArgs e)
	{
		if (_loading) return;
		_settings.Set(AppSettings.Keys.AutoUpdateApp, AutoUpdateApp.IsChecked == true);
	}

	private void AutoUpdateTranslations_Changed(object sender, RoutedEventArgs e)
	{
		if (_loading) return;
		_settings.Set(AppSettings.Keys.AutoUpdateTranslations, AutoUpdateTranslations.IsChecked == true);
	}

	private void OnlyWhenGamesClosed_Changed(object sender, RoutedEventArgs e)
	{
		if (_loading) return;
		// Saves, then refreshes the warning, which depends on this box.
		_settings.Set(AppSettings.Keys.UpdateOnlyWhenGamesClosed, OnlyWhenGamesClosed.IsChecked == true);
		ApplyDependentStates();
	}

	private void UpdateWhenIdle_Changed(object sender, RoutedEventArgs e)
	{
		if (_loading) return;
		_settings.Set(AppSettings.Keys.UpdateWhenIdle, UpdateWhenIdle.IsChecked == true);
		ApplyDependentStates();
	}

	private void IdleMinutes_Changed(object sender, SelectionChangedEventArgs e)
	{
		if (_loading || IdleMinutes.SelectedItem is not ComboBoxItem { Tag: int minutes })
		{
			return;
		}

		_settings.Set(AppSettings.Keys.UpdateIdleMinutes, minutes);
	}

	private void StartWithWindows_Changed(object sender, RoutedEventArgs e)
	{
		if (_loading) return;
		// SetStartupEnabled reports success as a bool; on success nothing else is needed.
		if (WindowsIntegration.SetStartupEnabled(StartWithWindows.IsChecked == true))
		{
			return;
		}

		// Yazılamadıysa kutu gerçek duruma geri döndürülür.
		_loading = true;
		// Re-read under the guard so this assignment's Checked/Unchecked event returns early
		// instead of trying the write again.
		StartWithWindows.IsChecked = WindowsIntegration.IsStartupEnabled();
		_loading = false;
		ShowStatus("Windows ile başlatma ayarı yazılamadı. Kurumsal bir ilke bunu engelliyor olabilir.");
	}

	private void StartMinimized_Changed(object sender, RoutedEventArgs e)
	{
		if (_loading) return;
		_settings.Set(AppSettings.Keys.StartMinimized, StartMinimized.IsChecked == true);
	}

	private void CloseToTray_Changed(object sender, RoutedEventArgs e)
	{
		if (_loading) return;
		_settings.Set(AppSettings.Keys.CloseToTray, CloseToTray.IsChecked == true);
	}

	/// <summary>
	/// One handler for three checkboxes: all three are written each time, then the app re-applies
	/// notification settings.
	/// </summary>
	private void Notify_Changed(object sender, RoutedEventArgs e)
	{
		if (_loading) return;
		_settings.Set(AppSettings.Keys.NotifyTranslationUpdate, NotifyTranslationUpdate.IsChecked == true);
		_settings.Set(AppSettings.Keys.NotifyInstallFinished, NotifyInstallFinished.IsChecked == true);
		_settings.Set(AppSettings.Keys.NotifySiteNotifications, NotifySiteNotifications.IsChecked == true);
		App.ApplyNotificationSettings();
	}

	private static string DownloadDirectory
		=> IOPath.Combine(AppConfig.AppDataDirectory, "cache");

	private static string JournalDirectory
		=> IOPath.Combine(AppConfig.AppDataDirectory, "journals");

	private void UpdateCacheSize()
	{
		// With no thumbnail service the size shows as zero bytes.
		var bytes = App.Thumbnails?.GetDiskUsageBytes() ?? 0L;
		CacheSize.Text = FormatSize(bytes);
	}

	private void ClearCache_Click(object sender, RoutedEventArgs e)
	{
		// Clear returns the number of bytes freed, which goes into the status message.
		var removed = App.Thumbnails?.Clear() ?? 0L;
		UpdateCacheSize();
		ShowStatus("Kapak önbelleği temizlendi (" + FormatSize(removed) + " boşaltıldı).");
	}

	private void OpenDownloads_Click(object sender, RoutedEventArgs e) => OpenFolder(DownloadDirectory);

	private void RenderSteamPath()
	{
		SteamPathText.Text = SteamFolderPicker.Describe();

		// The reset button appears only when a manual Steam path is stored; an empty or whitespace
		// value means none is set.
		SteamAutoButton.Visibility = string.IsNullOrWhiteSpace(_settings.Get(AppSettings.Keys.SteamPath))
			? Visibility.Collapsed
			: Visibility.Visible;
	}

	private void SteamPick_Click(object sender, RoutedEventArgs e)
	{
		// Re-rendered only when Pick reports that a folder was chosen.
		if (SteamFolderPicker.Pick(Window.GetWindow(this)))
		{
			RenderSteamPath();
		}
	}

	private void SteamAuto_Click(object sender, RoutedEventArgs e)
	{
		SteamFolderPicker.Reset();
		RenderSteamPath();
	}

	private void OpenJournals_Click(object sender, RoutedEventArgs e) => OpenFolder(JournalDirectory);

	#region Hesap

	private InlineNotice? _accountNotice;
	private InlineNotice AccountNoticeBox => _accountNotice ??= new InlineNotice(AccountNotice, AccountNoticeText);
	private AccountInfo? _account;

	private async Task LoadAccountAsync()
	{
		// When signed out, the account section is left as it is.
		if (!App.Api.IsAuthenticated)
		{
			return;
		}

		// The name is shown from the API client before the slower account fetch completes.
		AccountUsername.Text = App.Api.Username ?? "—";
		AccountAvatar.Username = App.Api.Username;

		// Stats and account have separate try blocks, so a quota failure doesn't block the account
		// data.
		try
		{
			var stats = await App.Api.GetUserStatsAsync();
			AccountQuota.Text = stats.IsQuotaExempt
				? "Günlük indirme hakkı: sınırsız (yönetici/moderatör hesabı)"
				: string.Create(System.Globalization.CultureInfo.CurrentCulture, $"Günlük indirme hakkı: {stats.DownloadQuota}/{stats.MaxQuota}");
		}
		catch (ApiException)
		{
			AccountQuota.Text = "İndirme hakkı bilgisi şu an alınamıyor.";
		}

		try
		{
			var account = await App.Api.GetAccountAsync();
			// keepDrafts keeps a background refresh from overwriting text the user is typing.
			ApplyAccount(account, keepDrafts: true);
		}
		catch (ApiException ex)
		{
			AccountNoticeBox.Show(ex.Message, NoticeKind.Error);
		}
	}

	private void ApplyAccount(AccountInfo account, bool keepDrafts = true)
	{
		// Yenileme, kullanıcının yazmakta olduğu metnin üstüne sunucudaki değeri yazmasın diye.
		var bioEdited = keepDrafts && _account is not null && BioBox.Text.Trim() != (_account.Bio ?? string.Empty);
		var nameEdited = keepDrafts && _account is not null && AccountUsernameBox.Text.Trim() != _account.Username;

		_account = account;
		AccountUsername.Text = account.Username;
		AccountAvatar.Username = account.Username;
		AccountAvatar.AvatarUrl = account.AvatarUrl;
		if (!nameEdited) AccountUsernameBox.Text = account.Username;
		if (!bioEdited) BioBox.Text = account.Bio ?? string.Empty;

		SteamText.Text = string.IsNullOrWhiteSpace(account.SteamId)
			? "Bağlı değil"
			: "Bağlı · " + account.SteamId;

		// A lock date means the username can't change until then; it is shown in local time with
		// the current culture's month name.
		UsernameHint.Text = account.CanChangeUsernameAt is { } next
			? "Kullanıcı adı yılda bir kez değişir; sonraki değişiklik " + next.ToLocalTime().ToString("d MMMM yyyy") + "."
			: account.IsProvisional
				? "Geçici adınız; istediğiniz zaman kalıcı bir ad seçebilirsiniz."
				: "Kullanıcı adı yılda bir kez değiştirilebilir; 3–20 karakter, harf, rakam ve alt çizgi.";
		// Saving is enabled only when the server gives no lock date.
		SaveUsernameButton.IsEnabled = account.CanChangeUsernameAt is null;

		// Called directly because the save button depends on _account, which has just changed even
		// if the box text didn't; the handler doesn't read its event args.
		Bio_Changed(BioBox, null!);
	}

	private async void SaveUsername_Click(object sender, RoutedEventArgs e)
	{
		// Trimmed first, so empty and unchanged names are rejected locally without a server call.
		var name = AccountUsernameBox.Text.Trim();
		if (_account is null)
		{
			return;
		}

		if (name.Length == 0)
		{
			AccountNoticeBox.Show("Kullanıcı adı boş olamaz.", NoticeKind.Warning, autoHide: true);
			return;
		}

		if (name == _account.Username)
		{
			AccountNoticeBox.Show("Bu zaten kullanıcı adınız.", NoticeKind.Success, autoHide: true);
			return;
		}

		// Disabled during the request. On success ApplyAccount sets it from the new lock date; on
		// failure it is re-enabled.
		SaveUsernameButton.IsEnabled = false;
		try
		{
			var account = await App.Api.UpdateAccountAsync(username: name);
			// keepDrafts false lets the box take the name exactly as the server stored it.
			ApplyAccount(account, keepDrafts: false);
			UsernameChanged?.Invoke(this, account.Username);
			AccountNoticeBox.Show("Kullanıcı adınız güncellendi.", NoticeKind.Success, autoHide: true);
		}
		catch (ApiException ex)
		{
			AccountNoticeBox.Show(ex.Message, NoticeKind.Error);
			SaveUsernameButton.IsEnabled = true;
		}
	}

	private void Bio_Changed(object sender, TextChangedEventArgs e)
	{
		var length = BioBox.Text.Length;
		// The counter counts untrimmed characters against a displayed limit of 500.
		BioHint.Text = string.Create(System.Globalization.CultureInfo.CurrentCulture, $"{length}/500");
		// Enabled only when the trimmed text differs from the server bio.
		SaveBioButton.IsEnabled = _account is not null && BioBox.Text.Trim() != (_account.Bio ?? string.Empty);
	}

	private async void SaveBio_Click(object sender, RoutedEventArgs e)
	{
		if (_account is null)
		{
			return;
		}

		SaveBioButton.IsEnabled = false;
		try
		{
			var account = await App.Api.UpdateAccountAsync(bio: BioBox.Text.Trim());
			ApplyAccount(account, keepDrafts: false);
			AccountNoticeBox.Show("Hakkımda metniniz kaydedildi.", NoticeKind.Success, autoHide: true);
		}
		catch (ApiException ex)
		{
			AccountNoticeBox.Show(ex.Message, NoticeKind.Error);
			SaveBioButton.IsEnabled = true;
		}
	}

	private async void ChangeAvatar_Click(object sender, RoutedEventArgs e)
	{
		var dialog = new Microsoft.Win32.OpenFileDialog
		{
			Title = "Profil fotoğrafı seçin",
			Filter = "Görsel (*.jpg;*.jpeg;*.png;*.webp)|*.jpg;*.jpeg;*.png;*.webp",
			CheckFileExists = true,
		};
		if (dialog.ShowDialog(Window.GetWindow(this)) != true)
		{
			return;
		}

		// Çok büyük dosya yüklemeye hiç başlanmadan reddedilir.
		var info = new FileInfo(dialog.FileName);
		// The limit is 2 × 1024 × 1024 = 2,097,152 bytes, checked before any upload starts.
		if (info.Length > 2 * 1024 * 1024)
		{
			AccountNoticeBox.Show("Dosya 2 MB'tan küçük olmalı.", NoticeKind.Error);
			return;
		}

		try
		{
			var url = await App.Api.UploadAvatarAsync(dialog.FileName);
			// The avatar is set from the returned URL without refetching the account.
			AccountAvatar.AvatarUrl = url;
			AvatarChanged?.Invoke(this, url);
			AccountNoticeBox.Show("Profil fotoğrafınız güncellendi.", NoticeKind.Success, autoHide: true);
		}
		catch (ApiException ex)
		{
			AccountNoticeBox.Show(ex.Message, NoticeKind.Error);
		}
		catch (IOException ex)
		{
			AccountNoticeBox.Show(ex.Message, NoticeKind.Error);
		}
	}

	#endregion

	#region Oturumlar

	private async Task LoadSessionsAsync()
	{
		if (!App.Api.IsAuthenticated)
		{
			return;
		}

		try
		{
			var sessions = await App.Api.GetSessionsAsync();
			// Replaced wholesale; revoking a session calls this again to refresh the list.
			SessionList.ItemsSource = sessions;
			SessionsHint.Text = sessions.Length > 0
				? string.Create(System.Globalization.CultureInfo.CurrentCulture, $"{sessions.Length} açık oturum. Tanımadığınız cihazın oturumunu kapatın.")
				: "Açık oturum yok.";
		}
		catch (ApiException ex)
		{
			SessionsHint.Text = ex.Message;
		}
	}

	private async void RevokeSession_Click(object sender, RoutedEventArgs e)
	{
		// The session comes from the DataContext of the clicked element in the list's item
		// template.
		if (sender is not FrameworkElement { DataContext: Zalredex.Core.Models.DesktopSessionInfo session })
		{
			return;
		}

		if (!AppDialog.Confirm(
			"Oturum kapatılsın mı?",
			"“" + session.Title + "” cihazındaki oturum kapatılacak; o cihaz yeniden Steam ile giriş yapmalı. Bu cihazsa siz de çıkmış olursunuz.",
			"Kapat", "Vazgeç", DialogKind.Danger))
		{
			return;
		}

		try
		{
			await App.Api.RevokeSessionAsync(session.Id);
			// Reloaded after revoking so the list and count match the server. Errors go to the
			// account notice.
			await LoadSessionsAsync();
		}
		catch (ApiException ex)
		{
			AccountNoticeBox.Show(ex.Message, NoticeKind.Error);
		}
	}

	#endregion

	#region Bildirimler

	private InlineNotice? _toastNotice;
	private InlineNotice ToastNoticeBox => _toastNotice ??= new InlineNotice(ToastNotice, ToastNoticeText);

	private async void TestToast_Click(object sender, RoutedEventArgs e)
	{
		// Deneme bildiriminin kendi etiketi var; teslim edilip edilmediği geçmişten bu etiketle sorulur.
		var tag = "t" + (DateTime.UtcNow.Ticks % 100000000L).ToString(System.Globalization.CultureInfo.InvariantCulture);
		App.Toasts.Show(ToastKind.InstallFinished, "Çevirihane", "Bildirimler çalışıyor. Kurulumlar ve güncellemeler burada görünecek.", "/bildirimler", critical: true, tag: tag);

		ToastNoticeBox.Show("Bildirim gönderildi, Windows'un yanıtı bekleniyor…", NoticeKind.Info);
		// History is checked once, after a fixed 900 ms wait.
		await Task.Delay(TimeSpan.FromMilliseconds(900));

		// DescribeTestOutcome chooses both the text and whether the outcome counts as delivered,
		// from the toast service's setting problem and whether the tag is in history.
		var (message, delivered) = ToastService.DescribeTestOutcome(App.Toasts.SettingProblem, ToastService.IsInHistory(tag));
		ToastNoticeBox.Show(message, delivered ? NoticeKind.Success : NoticeKind.Warning);
	}

	private void OpenNotificationSettings_Click(object sender, RoutedEventArgs e)
	{
		try
		{
			// Windows'un bildirim ayarları sayfası doğrudan açılır.
			Process.Start(new ProcessStartInfo("ms-settings:notifications") { UseShellExecute = true })?.Dispose();
		}
		catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
		{
			ToastNoticeBox.Show("Windows ayarları açılamadı. Ayarlar → Sistem → Bildirimler yolunu elle açın.", NoticeKind.Warning);
		}
	}

	#endregion

	private void Developer_Click(object sender, RoutedEventArgs e)
		=> UserProfileRequested?.Invoke(this, "gelistirici_ornek");

	private async void CheckUpdates_Click(object sender, RoutedEventArgs e)
	{
		// Without a configured signature verifier no update check is attempted.
		if (!SignatureVerifier.IsConfigured)
		{
			ShowStatus("Güncelleme kanalı bu yapıda açık değil (yayın imza anahtarı gömülmemiş).");
			return;
		}

		ShowStatus("Güncellemeler denetleniyor…");
		var manifest = await App.Updates.CheckAppUpdateNowAsync(manual: true);
		// Order of precedence: an available manifest, then a newer release that needs a manual
		// install, then a failed check, otherwise up to date.
		var message = manifest is not null
			? "Yeni sürüm var: " + manifest.Version + ". Program bunu kendi soracak."
			: App.Updates.LastManualRequired is { } required
				? "Yeni sürüm var: " + required.Version + ". Bu sürümden otomatik yükseltilemiyor; zalredex.example/indir sayfasından kurun."
				: App.Updates.LastCheckFailed
					? "Güncellemeler şu an denetlenemedi. İnternet bağlantınızı kontrol edip tekrar deneyin."
					: "Kullandığınız sürüm güncel (" + AppConfig.AppVersion + ").";
		ShowStatus(message);
	}

	private void ShowStatus(string message)
	{
		// Once shown, the status line stays visible; each later message replaces the text.
		StatusText.Text = message;
		StatusText.Visibility = Visibility.Visible;
	}

	private static void OpenFolder(string path)
	{
		try
		{
			// The directory is created first so opening it doesn't fail on a missing folder.
			// Failures are only logged, with no message in the UI.
			Directory.CreateDirectory(path);
			Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
		{
			AppLog.Warn("Klasör açılamadı: " + ex.Message);
		}
	}

	/// <summary>
	/// Internal and static so other code can use the same size formatting.
	/// </summary>
	internal static string FormatSize(long bytes) => ByteSize.Format(bytes);
}
