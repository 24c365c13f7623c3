/*
 * Maps a notification type string to a vector icon Geometry by looking up a resource key in the
 * running application's resources, for use in bindings. Types with no mapping, and values that are
 * not strings, fall back to the info icon.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace Zalredex.App.Theme;

/// <summary>
/// Bildirim türünü uygulamanın kaynaklarındaki simge geometrisine çevirir.
/// </summary>
public sealed class NotificationGlyphConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A non-string value becomes null and falls to the default arm; several types share one
        // key, e.g. "rating_received", "badge_earned" and "suggestion_milestone" all give
        // "IconStar".
        var key = (value as string) switch
        {
            "comment_reply" or "comment" or "reply" => "IconChat",
            "translation_update" or "new_translation" => "IconGamepad",
            "rating_received" => "IconStar",
            "suggestion_upvoted" => "IconArrowUp",
            "suggestion_approved" or "suggestion_edited_approved" => "IconCheckCircle",
            "suggestion_rejected" => "IconXCircle",
            "suggestion_outvoted" => "IconInfo",
            "badge_earned" => "IconStar",
            "trusted_granted" or "trusted_revoked" => "IconShield",
            "suggestion_deleted" => "IconTrash",
            "suggestion_edited" => "IconEdit",
            "project_contribution" => "IconUserCircle",
            "suggestion_milestone" => "IconStar",
            "mention" or "chat_mention" => "IconChat",
            "cevirimatik_note" => "IconComment",
            "suggestion_flagged" or "suggestion_review" => "IconWarning",
            "admin" => "IconShield",
            "announcement" => "IconBell",
            _ => "IconInfo",
        };

        // Yields null when there is no current Application, the key is not found, or the resource
        // is not a Geometry.
        return Application.Current?.TryFindResource(key) as Geometry;
    }

    /// <summary>
    /// Only one-way bindings can use this converter; any write-back from the target throws.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException("Simgeden türe dönüş yok.");
}
