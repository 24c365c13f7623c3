using System.Security;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;
using Zalredex.App.Windows;
using Zalredex.Core;

namespace Zalredex.App.Services;

/// <summary>
/// Windows bildirimleri, kayıtta yazılan bildirim kimliği (AppUserModelId) üzerinden gösterilir.
/// Each kind follows its Notify* setting; a critical toast is shown whatever the settings say.
/// </summary>
public sealed class ToastService
{
    /// <summary>The id WindowsIntegration.Register writes and the setup's RemoveRegistration removes.</summary>
    public const string AppUserModelId = "Zalredex.Desktop";

    private readonly AppSettings _settings;
    private ToastNotifier? _notifier;

    public ToastService(AppSettings settings)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
    }

    private ToastNotifier Notifier => _notifier ??= ToastNotificationManager.CreateToastNotifier(AppUserModelId);

    /// <param name="link">Site path or address opened when the toast is clicked.</param>
    /// <param name="tag">Lets <see cref="IsInHistory"/> find this toast later.</param>
    public void Show(ToastKind kind, string title, string body, string? link = null, bool critical = false, string? tag = null)
    {
        if (!critical && !IsEnabled(kind)) return;
        try
        {
            // Clicking opens the link on the site; a toast with an unreadable link still shows.
            var launch = link is not null && Uri.TryCreate(AppConfig.ApiBaseAddress, link, out var target)
                ? $" activationType=\"protocol\" launch=\"{SecurityElement.Escape(target.AbsoluteUri)}\"" : "";
            var xml = new XmlDocument();
            xml.LoadXml($"<toast{launch}><visual><binding template=\"ToastGeneric\"><text>{SecurityElement.Escape(title)}</text>" +
                $"<text>{SecurityElement.Escape(body)}</text></binding></visual></toast>");
            var toast = new ToastNotification(xml);
            if (tag is not null) toast.Tag = tag;
            Notifier.Show(toast);
        }
        catch (Exception ex)
        {
            // A toast is a courtesy; Windows refusing it never stops the program.
            AppLog.Warn("Bildirim gösterilemedi: " + ex.Message);
        }
    }

    private bool IsEnabled(ToastKind kind) => kind switch
    {
        ToastKind.TranslationUpdate => _settings.Get(AppSettings.Keys.NotifyTranslationUpdate),
        ToastKind.InstallFinished or ToastKind.InstallFailed => _settings.Get(AppSettings.Keys.NotifyInstallFinished),
        ToastKind.AppUpdate => true,
        _ => _settings.Get(AppSettings.Keys.NotifySiteNotifications),
    };

    /// <summary>Why Windows would not show our toasts; null when they are allowed.</summary>
    public NotificationSetting? SettingProblem
    {
        get
        {
            try
            {
                var setting = Notifier.Setting;
                return setting == NotificationSetting.Enabled ? null : setting;
            }
            catch (Exception)
            {
                // Windows throws when the id is not registered (no --kayit run).
                return NotificationSetting.DisabledByManifest;
            }
        }
    }

    /// <summary>Whether Windows keeps a toast with this tag in the program's notification history.</summary>
    public static bool IsInHistory(string tag)
    {
        try
        {
            return ToastNotificationManager.History.GetHistory(AppUserModelId).Any(t => t.Tag == tag);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>Deneme bildiriminin sonucu, kullanıcıya gösterilecek metinle.</summary>
    public static (string message, bool delivered) DescribeTestOutcome(NotificationSetting? problem, bool inHistory) => problem switch
    {
        NotificationSetting.DisabledForApplication => ("Windows, Çevirihane'nin bildirimlerini kapatmış. Bildirim ayarlarından Çevirihane'yi açın.", false),
        NotificationSetting.DisabledForUser => ("Windows'ta bildirimler tümden kapalı. Bildirim ayarlarından açın.", false),
        NotificationSetting.DisabledByGroupPolicy => ("Bildirimler bir kurumsal ilkeyle kapatılmış.", false),
        NotificationSetting.DisabledByManifest => ("Çevirihane'nin bildirim kaydı yok. Programı yeniden kurmak bunu düzeltir.", false),
        _ when inHistory => ("Bildirim gösterildi. Görmediyseniz Odaklanma (Rahatsız etmeyin) açık olabilir.", true),
        _ => ("Windows bildirimi kaydetmedi. Bildirim ayarlarında Çevirihane'ye izin verildiğini denetleyin.", false),
    };
}
