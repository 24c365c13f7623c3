/*
 * Seven toast kinds covering translations, installs, quota, app updates and site notices.
 */
namespace Zalredex.App.Windows;

public enum ToastKind
{
    NewTranslation,
    TranslationUpdate,
    InstallFinished,
    InstallFailed,
    QuotaReset,
    AppUpdate,
    SiteNotification,
}
