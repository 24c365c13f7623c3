/*
 * One enum of five dialog kinds, informational through error.
 */
namespace Zalredex.App.Windows;

public enum DialogKind
{
    Info,
    Warning,
    Danger,
    Question,
    Error,
}
