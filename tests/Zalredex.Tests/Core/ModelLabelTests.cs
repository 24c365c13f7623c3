/*
 * Tests the text helpers and computed labels shown in the UI: relative times, one-line previews
 * and clipping, like/dislike toggling, version and status badges, level progress and the state of
 * a Çevirimatik row.
 */
using System.Globalization;
using Zalredex.Core;
using Zalredex.Core.Models;

namespace Zalredex.Tests.Core;

public class ModelLabelTests
{
    /// <summary>
    /// 30 s counts as just now. 20 days gives "2 hafta", since whole weeks are counted (20 / 7 is
    /// 2).
    /// </summary>
    [Theory]
    [InlineData(30, "Az önce")]
    [InlineData(5 * 60, "5 dakika önce")]
    [InlineData(3 * 3600, "3 saat önce")]
    [InlineData(2 * 86400, "2 gün önce")]
    [InlineData(20 * 86400, "2 hafta önce")]
    public void TimeAgoNamesTheElapsedUnit(int secondsAgo, string expected) =>
        Assert.Equal(expected, TimeAgo.Format(DateTimeOffset.Now.AddSeconds(-secondsAgo)));

    [Fact]
    public void TimeAgoGivesADateFromFourWeeksOn()
    {
        // At 40 days the label becomes the local date in the current culture's short date format.
        var moment = DateTimeOffset.Now.AddDays(-40);
        Assert.Equal(moment.ToLocalTime().ToString("d", CultureInfo.CurrentCulture), TimeAgo.Format(moment));
    }

    [Fact]
    public void TextPreviewFoldsLinesAndClips()
    {
        // Line breaks fold into a single "↵" mark, runs of spaces and tabs shrink to one space,
        // and the ends are trimmed. With a limit of 5, "abcdef" keeps five characters and adds
        // "…". Null gives an empty string.
        Assert.Equal("a ↵ b c", TextPreview.OneLine("  a\r\n\n b \t c  "));
        Assert.Equal("abcde…", TextPreview.OneLine("abcdef", 5));
        Assert.Equal(string.Empty, TextPreview.OneLine(null));
        // Clipping to 1200 adds "…", and the result may be one character over the limit to make
        // room for it.
        var clipped = TextPreview.Clip(new string('x', 1190) + " tail and more words", 1200);
        Assert.EndsWith("…", clipped);
        Assert.True(clipped.Length <= 1201);
    }

    /// <summary>
    /// Rows: switching from like to dislike moves one count across. Repeating your own reaction
    /// removes it. Removing a dislike at 0 stays at 0. With no reaction yet, a like adds one.
    /// </summary>
    [Theory]
    [InlineData(5, 2, "like", "dislike", 4, 3, "dislike")]
    [InlineData(5, 2, "like", "like", 4, 2, null)]
    [InlineData(0, 0, "dislike", "dislike", 0, 0, null)]
    [InlineData(1, 1, null, "like", 2, 1, "like")]
    public void CommentReactionTogglesAndSwitches(int likes, int dislikes, string? mine, string reaction, int l, int d, string? m) =>
        Assert.Equal((l, d, m), CommentReaction.Toggle(likes, dislikes, mine, reaction));

    [Fact]
    public void LabelsFollowTheirRules()
    {
        // A summary's version gets a "v" prefix, while the detail's "FINAL" is shown unchanged.
        Assert.Equal("v1.2", new TranslationSummary { Version = "1.2" }.VersionLabel);
        Assert.Equal("FINAL", new TranslationDetail { Version = "FINAL" }.VersionLabel);
        // A cancelled status takes the badge even when the file is available.
        Assert.Equal("İPTAL EDİLDİ", new TranslationSummary { Status = "cancelled", FileAvailable = true }.BadgeText);
        Assert.Equal("HAZIR", new TranslationSummary { FileAvailable = true }.BadgeText);
        Assert.Null(new TranslationDetail { VirusTotalMalicious = 0, VirusTotalTotalEngines = 0 }.VirusTotalSummary);
        // Progress is measured from the current level: (2200 − 1000) / (5000 − 1000) = 0.3.
        Assert.Equal(0.3, new ProfileUser { CurrentLevelXp = 1000, NextLevelXp = 5000, Xp = 2200 }.LevelProgress, 3);
        // XP beyond the next level gives 0 to go, not a negative number.
        Assert.Equal(0, new ProfileUser { NextLevelXp = 10, Xp = 20 }.XpToNext);
        // With no human approval and no suggestions the row is Machine; with one suggestion it is
        // Pending.
        Assert.Equal(CevirimatikRowState.Machine, new CevirimatikRow { Id = 1, ApprovedIsHuman = false, SuggestionCount = 0, ApprovedText = "x" }.State);
        Assert.Equal(CevirimatikRowState.Pending, new CevirimatikRow { Id = 1, ApprovedIsHuman = false, SuggestionCount = 1, SuggestedText = "y" }.State);
    }
}
