/*
 * Maps an activity type string to a vector icon for data binding. KeyFor picks a resource key, and
 * Convert looks that key up in the application's resources, so the icon is whatever Geometry the
 * current theme defines under that key.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace Zalredex.App.Theme;

public sealed class ActivityGlyphConverter : IValueConverter
{
    /// <summary>
    /// Related types share one key, so "favorite_remove" still gives "IconHeart". Null, a
    /// non-string value (Convert uses "as string") or any unknown type falls to "IconInfo".
    /// </summary>
    internal static string KeyFor(string? type) => type switch
    {
        "rating" => "IconStar",
        "comment" => "IconComment",
        "download" => "IconCloudDownload",
        "favorite" or "favorite_add" or "favorite_remove" => "IconHeart",
        "subscription_add" or "subscription_remove" => "IconBell",
        "translation" or "translation_update" => "IconEdit",
        "request" => "IconClipboardList",
        _ => "IconInfo",
    };

    /// <summary>
    /// Returns null instead of throwing when there is no running Application, no resource under the
    /// key, or a resource that is not a Geometry.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Application.Current?.TryFindResource(KeyFor(value as string)) as Geometry;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException("Simgeden türe dönüş yok.");
}
