/*
 * Tests the install storage pieces without a server: the line-based install journal, LocalDb's
 * install records, ArchiveValidator's path check, Owlcat JSON editing and Preflight. Each test
 * instance works in its own temp folder, which Dispose deletes.
 */
using System.IO.Compression;
using System.Text;
using Zalredex.Core;
using Zalredex.Install;
using Zalredex.Install.Personal;

namespace Zalredex.Tests.Install;

public sealed class InstallStorageTests : IDisposable
{
  readonly string _dir = Directory.CreateTempSubdirectory("zalredex-storage-").FullName;

  public void Dispose() => Directory.Delete(_dir, recursive: true);

  [Fact]
  public void JournalIsReadableWhileOpenAndAfterACrash()
  {
    var path = Path.Combine(_dir, "journals", "1-2-x.jsonl");
    // A missing journal reads as empty and does not count as unreadable.
    Assert.Empty(InstallJournal.Read(path));
    Assert.False(InstallJournal.IsUnreadable(path));

    // Create takes the translation id before the Steam app id, as the begin entry read back below
    // shows.
    var journal = InstallJournal.Create(path, 2, 1, _dir, 5);
    journal.RecordDirectory("Data");
    journal.RecordWrite(Path.Combine("Data", "a.json"), new string('a', 64));
    // Yazan açıkken okunur: geri alma bunu yapar.
    Assert.Equal(["begin", "mkdir", "write"], InstallJournal.Read(path).Select(e => e.Operation));
    Assert.False(InstallJournal.IsComplete(path));
    journal.Commit();
    journal.Dispose();
    // A second Dispose must not throw.
    journal.Dispose();
    Assert.True(InstallJournal.IsComplete(path));
    // begin, mkdir and write plus the commit entry make four.
    Assert.Equal(4, journal.Entries.Count);
    var begin = InstallJournal.Read(path)[0];
    // The target root is stored as a full path.
    Assert.Equal((1, 2, 5, Path.GetFullPath(_dir)), (begin.SteamAppId, begin.TranslationId, begin.Revision, begin.TargetRoot));

    // Yazılırken kesilen son satır yok sayılır; bozuk bir ara satır günlüğü okunamaz yapar.
    File.AppendAllText(path, "{\"operation\":\"wri");
    // The fragment has no trailing newline, so as the last line it is ignored.
    Assert.Equal(4, InstallJournal.Read(path).Count);
    Assert.False(InstallJournal.IsUnreadable(path));
    File.AppendAllText(path, "\n{}\n");
    // After the newline, the broken fragment is no longer last, so the whole journal becomes
    // unreadable and Read returns nothing.
    Assert.True(InstallJournal.IsUnreadable(path));
    Assert.Empty(InstallJournal.Read(path));
  }

  [Fact]
  public void LocalDbKeepsRecordsAcrossInstancesAndThreads()
  {
    var db = new LocalDb(_dir);
    // Twenty concurrent upserts for app ids 0 to 19 must all survive.
    Parallel.For(0, 20, i => db.UpsertInstall(Record(i, 1)));
    db.UpsertInstall(Record(3, 1) with { Revision = 9 });
    db.RemoveInstall(4, 1);

    var again = new LocalDb(_dir).GetInstalls();
    // Twenty records minus app 4 give 19; the second upsert of app 3 replaces its record instead
    // of adding one.
    Assert.Equal(19, again.Count);
    Assert.Equal(9, again.Single(r => r.SteamAppId == 3).Revision);
    Assert.DoesNotContain(again, r => r.SteamAppId == 4);
    // A record read back by a new instance equals the one written, date included.
    Assert.Equal(Record(7, 1), again.Single(r => r.SteamAppId == 7));
  }

  static InstallRecord Record(int appId, int translationId) => new()
  {
    SteamAppId = appId, TranslationId = translationId, Revision = 1, ArchiveSha256 = new string('b', 64),
    InstalledAt = new DateTimeOffset(2025, 1, 2, 3, 4, 5, TimeSpan.Zero), GamePath = "/oyun", JournalPath = "/g.jsonl", GameName = "Oyun",
  };

  [Theory]
  [InlineData("Data/a.json", true)]
  [InlineData("../dışarı.txt", false)]
  [InlineData("/etc/a.txt", false)]
  public void ValidatorBlocksPathsThatLeaveTheGameFolder(string entry, bool safe)
  {
    var zip = Path.Combine(_dir, "a.zip");
    using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
      using (var stream = archive.CreateEntry(entry).Open())
        stream.WriteByte(1);

    var inspection = ArchiveValidator.Inspect(zip);
    // The blocker message names the offending entry path.
    Assert.Equal(safe ? [] : [$"Oyun klasörü dışına çıkan yol: {entry}"], inspection.Blockers);
    Assert.Equal(safe, inspection.IsSafe);
  }

  /// <summary>Edits key "k"; the rest of the file stays byte for byte.</summary>
  [Theory]
  [InlineData("{'strings':[{'Key':'k','Value':'Old'},{'Key':'x','Value':'Old'}]}", "{'strings':[{'Key':'k','Value':'Yeni \\'ş\\''},{'Key':'x','Value':'Old'}]}")]
  [InlineData("\uFEFF{'$id':'1','k':'Old'}", "\uFEFF{'$id':'1','k':'Yeni \\'ş\\''}")]
  [InlineData("{'k':'Old','strings':{}}", null)]
  [InlineData("{'strings':{'k':'Old'", null)]
  public void OwlcatJsonEditsOnlyTheKeyedStrings(string file, string? expected)
  {
    // Single quotes in the rows stand for double quotes. The replacement text checks that quotes
    // are escaped while ş is written as is. The null rows show that a top-level k is left alone
    // when strings is present, and that a truncated file gives no output.
    var (output, _) = new OwlcatJsonFormat().Apply(Encoding.UTF8.GetBytes(file.Replace('\'', '"')),
        new Dictionary<string, string> { ["k"] = "Yeni \"ş\"" });
    Assert.Equal(expected?.Replace('\'', '"'), output is null ? null : Encoding.UTF8.GetString(output));
  }

  [Fact]
  public void PreflightBlocksAnOldAppAndAMissingGameFolder()
  {
    // A required app version of 2.0 above the running 1.0.0 blocks the install.
    Assert.Contains("2.0 veya üstü sürümü gerekiyor", Preflight.Check(_dir, _dir, 10, "2.0", "1.0.0", _dir).Blocker);
    Assert.Contains("bulunamadı", Preflight.Check(Path.Combine(_dir, "yok"), _dir, 10, null, "1.0.0", _dir).Blocker);
    // With the version met and the game folder present, the check passes with no blocker.
    Assert.Equal(new PreflightResult(true, null, false), Preflight.Check(_dir, Path.Combine(_dir, "Data", "Lang"), 10, "1.0", "1.0.0", _dir));
  }

  [Fact]
  public void ValidatorRefusesAFileThatIsNotAZip()
  {
    var path = Path.Combine(_dir, "b.zip");
    File.WriteAllText(path, "zip değil");
    // A file that is not a zip throws instead of returning blockers.
    Assert.Throws<InvalidDataException>(() => ArchiveValidator.Inspect(path));
  }
}
