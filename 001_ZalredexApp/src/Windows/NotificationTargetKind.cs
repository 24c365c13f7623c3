namespace Zalredex.App.Windows;

public enum NotificationTargetKind
{
    Profile,
    Translation,
    Notifications,
    Requests,
    /// <summary>
    /// Pairs with ProtocolAction.OpenCevirimatik.
    /// </summary>
    Cevirimatik,
    Settings,
    News,
    External,
}
