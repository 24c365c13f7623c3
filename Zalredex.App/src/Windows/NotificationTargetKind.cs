/*
 * Names the kinds of destination a notification can point to.
 */
namespace Zalredex.App.Windows;

public enum NotificationTargetKind
{
    /// <summary>
    /// Implicit numbering runs Profile = 0 to Home = 9, so inserting a member shifts later values.
    /// </summary>
    Profile,
    User,
    Translation,
    Notifications,
    Requests,
    /// <summary>
    /// Pairs with ProtocolAction.OpenCevirimatik.
    /// </summary>
    Community,
    Settings,
    Announcements,
    External,
    Home,
}
