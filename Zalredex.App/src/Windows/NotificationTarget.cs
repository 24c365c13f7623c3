/*
 * Turns a notification link into a NotificationTarget naming the app screen to open and its
 * parameters. Parse splits off the fragment, then the query, then the path segments, and takes a
 * comment id from either the fragment or the query. It then tries a user profile, a translation by
 * numeric id and a bare slug, in that order, before switching on the first segment, with Home as
 * the fallback.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Web;

namespace Zalredex.App.Windows;

internal sealed record NotificationTarget(
    NotificationTargetKind Kind,
    string? Slug = null,
    int? CommentId = null,
    string? Game = null,
    long? StringId = null,
    string? Username = null,
    int? AnnouncementId = null)
{
    /// <summary>
    /// Matching is ordinal and case-sensitive; a single segment listed here is never read as a
    /// translation slug, so "haberler" reaches the Announcements case instead.
    /// </summary>
    internal static readonly HashSet<string> SitePages = new(StringComparer.Ordinal)
    {
        "bildirimler", "istekler", "topluluk", "ayarlar", "cevirimatik",
        "giris", "kayit", "kosullar", "gizlilik", "indir", "cihaz", "moderasyon",
        "yonetim", "admin", "cevirmen", "cevirmen-basvuru", "profil", "translations",
        "devam-eden-ceviriler", "tamamlanan-ceviriler", "en-cok-indirilenler",
        "populer-cevirmenler", "eposta-dogrula", "sifre-sifirla", "sifremi-unuttum",
        "rate-limited", "haberler"
    };

    /// <summary>
    /// Only lowercase letters, digits and hyphens pass, so "Oyun" or a percent-encoded segment
    /// falls through to Home.
    /// </summary>
    private static readonly Regex SlugPattern = new(
        "^[a-z0-9-]+$", RegexOptions.Compiled);

    public static NotificationTarget Parse(string link)
    {
        ArgumentNullException.ThrowIfNull(link);

        // Split fragment first — anchor-only links (#comment-123) have no path.
        var hashIdx = link.IndexOf('#', StringComparison.Ordinal);
        // Example: "/oyun-adi?comment=5#comment-12" gives fragment "comment-12" and beforeHash
        // "/oyun-adi?comment=5".
        var fragment = hashIdx >= 0 ? link[(hashIdx + 1)..] : string.Empty;
        var beforeHash = hashIdx >= 0 ? link[..hashIdx] : link;

        // Split path ↔ query
        var queryIdx = beforeHash.IndexOf('?', StringComparison.Ordinal);
        var queryString = queryIdx >= 0 ? beforeHash[(queryIdx + 1)..] : string.Empty;
        var path = queryIdx >= 0 ? beforeHash[..queryIdx] : beforeHash;

        // Percent-decoded query parameters via HttpUtility.ParseQueryString
        var query = HttpUtility.ParseQueryString(queryString);

        // Trimming and dropping empty entries makes "//u//ali/" yield ["u", "ali"]; an empty or
        // anchor-only path yields no segments.
        var segments = path.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);

        // Comment ID: prefer #comment-{id} fragment, fall back to ?comment=
        int? commentId = null;
        // The fragment wins only when it parses to a positive number, so "#comment-0" falls back
        // to the query; a missing query key is null and fails TryParse.
        if (fragment.StartsWith("comment-", StringComparison.Ordinal) &&
            int.TryParse(fragment["comment-".Length..], out var fragmentCommentId) && fragmentCommentId > 0)
            commentId = fragmentCommentId;
        else if (int.TryParse(query["comment"], out var queryCommentId) && queryCommentId > 0)
            commentId = queryCommentId;

        // u/{Username} — User profile (kind=User)
        if (segments.Length == 2 && segments[0] == "u")
        {
            // Path segments are not decoded by ParseQueryString, so the username is unescaped
            // here: "a%20b" becomes "a b".
            var username = Uri.UnescapeDataString(segments[1]);
            return new NotificationTarget(NotificationTargetKind.User, Username: username);
        }

        // translations/{Id} — Translation by ID
        if (segments.Length == 2 && segments[0] == "translations" && int.TryParse(segments[1], out var tid) && tid > 0)
        {
            // The id is stored in Slug in invariant form, so "translations/007" becomes "7"; a
            // non-positive or non-numeric id falls through to the switch and gives Home.
            var translationId = tid.ToString(CultureInfo.InvariantCulture);
            return new NotificationTarget(NotificationTargetKind.Translation, Slug: translationId, CommentId: commentId);
        }

        // {slug} alone — Translation page by slug (kind=Translation)
        // Must not match known site page segments.
        if (segments.Length == 1 && !SitePages.Contains(segments[0]) && SlugPattern.IsMatch(segments[0]))
        {
            var slug = segments[0];
            return new NotificationTarget(NotificationTargetKind.Translation, Slug: slug, CommentId: commentId);
        }

        var top = segments.Length > 0 ? segments[0] : string.Empty;
        // Only the first segment counts here, so "istekler/5" still opens Requests; the comment id
        // is kept only for Translation targets.
        return top switch
        {
            "bildirimler" => new NotificationTarget(NotificationTargetKind.Notifications),
            "istekler" => new NotificationTarget(NotificationTargetKind.Requests),
            "cevirimatik" or "topluluk" =>
                new NotificationTarget(
                    NotificationTargetKind.Community,
                    Game: string.IsNullOrWhiteSpace(query["game"]) ? null : query["game"],
                    StringId: long.TryParse(query["stringId"], out var sid) && sid > 0 ? sid : null),
            "ayarlar" => new NotificationTarget(NotificationTargetKind.Settings),
            "profil" => new NotificationTarget(NotificationTargetKind.Profile),
            "haberler" => new NotificationTarget(
                NotificationTargetKind.Announcements,
                AnnouncementId: int.TryParse(query["duyuru"], out var aid) && aid > 0 ? aid : null),
            _ => new NotificationTarget(NotificationTargetKind.Home),
        };
    }
}
