using Zalredex.App;
using Zalredex.App.Windows;

namespace Zalredex.Tests.App;

public class LogicLinkTests
{
    /// <summary>
    /// Scheme and host compare without case, and the host picks the action. ceviri carries a slug.
    /// kur carries a numeric id and lands on the site root. cevirimatik turns an optional game
    /// segment into a game query ahead of stringId.
    /// </summary>
    [Theory]
    [InlineData("zalredex://ceviri/pathfinder-wotr", ProtocolAction.OpenTranslation, "/pathfinder-wotr")]
    [InlineData("ZALREDEX://KUR/42", ProtocolAction.ConfirmInstall, "/")]
    [InlineData("zalredex://cevirimatik", ProtocolAction.OpenCevirimatik, "/cevirimatik")]
    [InlineData("zalredex://cevirimatik/rogue_trader?stringId=7", ProtocolAction.OpenCevirimatik, "/cevirimatik?game=rogue_trader&stringId=7")]
    public void ProtocolLinkBecomesRequestAndSitePath(string link, ProtocolAction action, string sitePath)
    {
        var request = ProtocolParser.Parse(link);
        Assert.NotNull(request);
        Assert.Equal(action, request.Action);
        Assert.Equal(sitePath, ProtocolParser.ToSitePath(request));
        if (action == ProtocolAction.ConfirmInstall) Assert.Equal(42, request.TranslationId);
    }

    /// <summary>
    /// Rejected links include blank input and other schemes or hosts. Dot segments are refused even
    /// when percent-encoded, as are a second segment, an encoded slash and non-ASCII slugs. Ids or
    /// stringIds that are not positive numbers fail, and so do extra segments after the game.
    /// </summary>
    [Theory]
    [InlineData(" ")]
    [InlineData("https://ceviri/abc")]
    [InlineData("zalredex://baska/abc")]
    [InlineData("zalredex://ceviri/../ayarlar")]
    [InlineData("zalredex://ceviri/%2E%2E")]
    [InlineData("zalredex://ceviri/a/b")]
    [InlineData("zalredex://ceviri/a%2Fb")]
    [InlineData("zalredex://ceviri/çeviri")]
    [InlineData("zalredex://kur/abc")]
    [InlineData("zalredex://kur/0")]
    [InlineData("zalredex://cevirimatik/a/b")]
    [InlineData("zalredex://cevirimatik/oyun?stringId=x")]
    [InlineData("zalredex://cevirimatik/oyun?stringId=0")]
    public void ProtocolParserRejectsUnsafeOrMalformedLinks(string link) => Assert.Null(ProtocolParser.Parse(link));

    [Fact]
    public void ProtocolParserEnforcesLengthLimits()
    {
        // A 120-character slug is the longest accepted; 121 fails, and a 2048-character query
        // fails as well.
        Assert.NotNull(ProtocolParser.Parse("zalredex://ceviri/" + new string('a', 120)));
        Assert.Null(ProtocolParser.Parse("zalredex://ceviri/" + new string('a', 121)));
        Assert.Null(ProtocolParser.Parse("zalredex://cevirimatik?x=" + new string('a', 2048)));
    }

    /// <summary>
    /// Each row lists the fields as Slug|CommentId|Game|StringId|Username|AnnouncementId. The user
    /// name is percent-decoded and the leading zeros of 007 are dropped. A #comment- fragment wins
    /// over the comment query. A stringId past the 32-bit int range is kept whole. Unknown,
    /// mixed-case or empty paths fall back to Home.
    /// </summary>
    [Theory]
    [InlineData("/u/ali%20veli", NotificationTargetKind.User, "||||ali veli|")]
    [InlineData("/translations/007?comment=5", NotificationTargetKind.Translation, "7|5||||")]
    [InlineData("/pathfinder?comment=5#comment-12", NotificationTargetKind.Translation, "pathfinder|12||||")]
    [InlineData("/bildirimler", NotificationTargetKind.Notifications, "|||||")]
    [InlineData("/istekler/5", NotificationTargetKind.Requests, "|||||")]
    [InlineData("/topluluk?game=wotr&stringId=3000000000", NotificationTargetKind.Community, "||wotr|3000000000||")]
    [InlineData("/haberler?duyuru=4", NotificationTargetKind.Announcements, "|||||4")]
    [InlineData("/giris", NotificationTargetKind.Home, "|||||")]
    [InlineData("/Buyuk-Harf", NotificationTargetKind.Home, "|||||")]
    [InlineData("", NotificationTargetKind.Home, "|||||")]
    public void NotificationTargetMapsSiteLinks(string link, NotificationTargetKind kind, string fields)
    {
        var t = NotificationTarget.Parse(link);
        Assert.Equal(kind, t.Kind);
        Assert.Equal(fields, $"{t.Slug}|{t.CommentId}|{t.Game}|{t.StringId}|{t.Username}|{t.AnnouncementId}");
    }

    /// <summary>
    /// Only http and https pass. A link with user info before @ is refused, because its real host
    /// is the part after the @.
    /// </summary>
    [Theory]
    [InlineData("https://site.example/haberler", true)]
    [InlineData("http://site.example/", true)]
    [InlineData("ftp://site.example/dosya", false)]
    [InlineData("javascript:alert(1)", false)]
    [InlineData("https://site.example@sahte.example/", false)]
    public void ExternalLinkOpensOnlyPlainWebLinks(string link, bool safe)
        => Assert.Equal(safe, ExternalLink.IsSafeWebLink(new Uri(link)));

    [Fact]
    public void ExternalLinkRejectsOverlongLinksAndMatchesOwnSiteWithoutWww()
    {
        // A 2048-character query makes the link too long.
        Assert.False(ExternalLink.IsSafeWebLink(new Uri("https://site.example/?q=" + new string('a', 2048))));
        var site = new Uri("https://site.example/");
        Assert.True(ExternalLink.IsOwnSite(new Uri("https://WWW.Site.example/x"), site));
        Assert.False(ExternalLink.IsOwnSite(new Uri("https://site.example.evil/"), site));
    }
}
