/*
 * Two enums: notice severity levels and panel display states.
 */
namespace Zalredex.App.Theme;

public enum NoticeKind
{
    Success,
    Info,
    Warning,
    Error,
}

public enum PanelState
{
    Hidden,
    Loading,
    Empty,
    Error,
}
