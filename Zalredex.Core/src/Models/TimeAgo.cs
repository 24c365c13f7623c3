/*
 * Turns a past moment into a Turkish relative-time phrase against the local clock. Future moments
 * give a negative delta and read "Az önce". After four weeks it shows a short culture date.
 */
using System;

namespace Zalredex.Core.Models;

/// <summary>"17 saat önce" biçimli göreli zaman dizgisi.</summary>
public static class TimeAgo
{
    public static string Format(DateTimeOffset moment)
    {
        var delta = DateTimeOffset.Now - moment;
        if (delta.TotalSeconds < 60) return "Az önce";
        if (delta.TotalMinutes < 60) return $"{(int)delta.TotalMinutes} dakika önce";
        if (delta.TotalHours < 24) return $"{(int)delta.TotalHours} saat önce";
        if (delta.TotalDays < 7) return $"{(int)delta.TotalDays} gün önce";
        // Days 7 to 27 truncate to whole weeks, e.g. 20 days gives "2 hafta önce".
        if (delta.TotalDays < 28) return $"{(int)(delta.TotalDays / 7)} hafta önce";
        return moment.ToLocalTime().ToString("d", System.Globalization.CultureInfo.CurrentCulture);
    }
}
