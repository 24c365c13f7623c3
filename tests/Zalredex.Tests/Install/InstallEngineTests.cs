/*
 * Drives the whole install pipeline against the shared API server fixture. Each test signs in,
 * builds a throwaway game folder holding the English localization file and an exe, and runs
 * InstallEngine on it. Results are checked by comparing whole-folder snapshots, the journal and
 * its backups, and the data folder's journals, backups and cache directories. A local proxy
 * between client and server can re-sign the download grant, corrupt or cut the archive, and record
 * Range headers, so signature checks, hash checks and resumed downloads can be tested. Dispose
 * deletes all temp folders.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zalredex.Core;
using Zalredex.Core.Models;
using Zalredex.Install;
using Zalredex.Install.Personal;

namespace Zalredex.Tests.Install;

/// <summary>Installs translation 101 of the stand-in server (Owlcat JSON) into game folders the tests make.</summary>
[Collection("api")]
public sealed class InstallEngineTests(ApiServerFixture server) : IDisposable
{
  /// <summary>
  /// The same id names the seed folder and goes into the forged signature message.
  /// </summary>
  const int TranslationId = 101;
  /// <summary>
  /// original/ holds the files a fresh game starts with, and files/ holds what a successful install
  /// must leave behind.
  /// </summary>
  static readonly string Seed = Path.Combine(RepoPaths.Root, "stubs", "ApiServer", "data", "translations", "101");
  /// <summary>
  /// Relative path shared by the game folder, the seed folders and the journal's backup entry.
  /// </summary>
  static readonly string Localization = Path.Combine("Wrath_Data", "StreamingAssets", "Localization", "enGB.json");
  /// <summary>
  /// xUnit builds a new instance for each test, so each test gets its own temp root.
  /// </summary>
  readonly string _temp = Directory.CreateTempSubdirectory("zalredex-install-").FullName;

  public void Dispose() => Directory.Delete(_temp, recursive: true);

  /// <summary>A game folder holding the English originals and the game's own exe.</summary>
  string MakeGame()
  {
    // A six-character random suffix lets one test make several game folders under the same root.
    var game = Path.Combine(_temp, "oyun-" + Guid.NewGuid().ToString("N")[..6]);
    Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(game, Localization))!);
    File.Copy(Path.Combine(Seed, "original", Localization), Path.Combine(game, Localization));
    File.WriteAllText(Path.Combine(game, "Wrath.exe"), "oyun");
    return game;
  }

  /// <summary>
  /// Maps each file's relative path to its text, so comparing two snapshots catches any added,
  /// removed or changed file; empty folders are not captured.
  /// </summary>
  static Dictionary<string, string> Snapshot(string folder) =>
      Directory.GetFiles(folder, "*", SearchOption.AllDirectories)
          .ToDictionary(f => Path.GetRelativePath(folder, f), File.ReadAllText);

  /// <summary>
  /// A translated folder has the seeded translated localization file, the readme the install
  /// writes, and a .zalredex marker naming translation 101.
  /// </summary>
  static void AssertTranslated(string game)
  {
    Assert.Equal(File.ReadAllText(Path.Combine(Seed, "files", Localization)), File.ReadAllText(Path.Combine(game, Localization)));
    Assert.True(File.Exists(Path.Combine(game, "Cevirihane-Okubeni.txt")));
    Assert.Contains("translationId=101", File.ReadAllText(Path.Combine(game, ".zalredex")));
  }

  [Fact]
  public async Task InstallsThenReplacesTheFirstInstall()
  {
    using var api = await server.SignInAsync();
    var translation = await api.GetTranslationAsync(TranslationId);
    var data = Path.Combine(_temp, "veri");
    var game = MakeGame();
    var engine = new InstallEngine(api, data);
    var stages = new List<InstallStage>();

    // SyncProgress calls the callback at once, unlike Progress<T>, which posts to a
    // synchronization context, so the list is complete when the await returns.
    var first = await engine.InstallAsync(translation, 1184370, game, progress: new SyncProgress<InstallStatus>(s => stages.Add(s.Stage)));

    Assert.True(first.Success, first.Error);
    AssertTranslated(game);
    var record = first.Record!;
    // The record carries the app id and translation passed in, plus the revision and the archive
    // hash the server reported.
    Assert.Equal((1184370, 101, 3, translation.ArchiveSha256), (record.SteamAppId, record.TranslationId, record.Revision, record.ArchiveSha256));
    Assert.True(InstallJournal.IsComplete(record.JournalPath));
    // Only the localization file existed before the install, so exactly one backup entry is
    // expected, and its copy must still hold the English text.
    var backup = InstallJournal.Read(record.JournalPath).Single(e => e.Operation == "backup");
    Assert.Equal(Localization, backup.RelativePath);
    Assert.Equal(File.ReadAllText(Path.Combine(Seed, "original", Localization)), File.ReadAllText(backup.BackupPath!));
    // Downloading can be reported many times with progress, so it is filtered out, and Distinct
    // collapses repeats so that only the stage order is compared.
    Assert.Equal([InstallStage.Preparing, InstallStage.Verifying, InstallStage.Applying, InstallStage.Finishing, InstallStage.Done],
        stages.Where(s => s != InstallStage.Downloading).Distinct());
    // The archive is removed from the cache after a successful install.
    Assert.Empty(Directory.GetFiles(Path.Combine(data, "cache")));

    // The same game again: the first install is rolled back, so the new backup is again the English original.
    var second = await engine.InstallAsync(translation, 1184370, game, previousJournals: [record.JournalPath]);

    Assert.True(second.Success, second.Error);
    AssertTranslated(game);
    // Passing the first journal as a previous one makes the engine roll it back first. Its journal
    // file and backup copy are deleted, and only the new journal remains.
    Assert.False(File.Exists(record.JournalPath));
    Assert.False(File.Exists(backup.BackupPath));
    var journal = Assert.Single(Directory.GetFiles(Path.Combine(data, "journals")));
    Assert.Equal(second.Record!.JournalPath, journal);
    var liveBackup = InstallJournal.Read(journal).Single(e => e.Operation == "backup").BackupPath!;
    // Had the first install not been rolled back, this backup would hold translated text instead
    // of the English original.
    Assert.Equal(File.ReadAllText(Path.Combine(Seed, "original", Localization)), File.ReadAllText(liveBackup));

    // What a crash mid-apply and older runs leave: an incomplete journal, an orphaned backup set, a stale archive.
    var crashed = Path.Combine(data, "journals", "7-101-kesik.jsonl");
    // Created and disposed without Commit, the journal holds only its begin entry and counts as
    // incomplete. Its different app id keeps it apart from the live install.
    InstallJournal.Create(crashed, 101, 7, MakeGame(), 3).Dispose();
    // A backup set that no journal refers to.
    var orphan = Directory.CreateDirectory(Path.Combine(data, "backups", "7", "101", "20240101-000000")).FullName;
    File.WriteAllText(Path.Combine(orphan, "a.bak"), "eski");
    // A 64-character name shaped like a SHA-256 hex archive name.
    File.WriteAllText(Path.Combine(data, "cache", new string('c', 64) + ".zip"), "eski");

    // Only the uncommitted journal is reported; the second install's committed journal is not.
    Assert.Equal([crashed], engine.FindIncompleteInstalls());
    // Pruning removes the orphaned backup set and the stale cache file, but keeps the backup that
    // the live journal names.
    engine.PruneStorage([]);
    Assert.False(Directory.Exists(orphan));
    Assert.True(File.Exists(liveBackup));
    Assert.Empty(Directory.GetFiles(Path.Combine(data, "cache")));
  }

  /// <summary>
  /// Runs with the default data folder: the static Uninstall and the personal patch service use it,
  /// as the app does. A random Steam app id keeps the run apart from anything else there.
  /// </summary>
  [Fact]
  public async Task PersonalPatchAppliesAndRevertsThenUninstallRestoresTheOriginals()
  {
    using var api = await server.SignInAsync();
    var game = MakeGame();
    var before = Snapshot(game);
    var outcome = await new InstallEngine(api).InstallAsync(await api.GetTranslationAsync(TranslationId), Random.Shared.Next(1 << 30, int.MaxValue), game);
    Assert.True(outcome.Success, outcome.Error);
    var journal = outcome.Record!.JournalPath;
    var installed = File.ReadAllText(Path.Combine(game, Localization));
    // Suggestions fetched for the game become source/replacement pairs. One extra pair has a
    // source text no localization string holds, so it must be counted as not found.
    var suggestions = (await api.GetMyCevirimatikSuggestionsAsync("pathfinder-wotr", 0, 1000)).Suggestions
        .Select(s => new PersonalSuggestion(s.SourceText, s.Text)).Append(new PersonalSuggestion("Not in the game.", "Yok.")).ToList();
    var patch = new PersonalPatchEngine();

    Assert.True(PersonalPatchEngine.IsSupported(journal));
    var applied = patch.Apply(journal, suggestions, null, default);

    Assert.True(applied.Success, applied.Error);
    // Two replacements land in the single localization file, and the extra pair is the one not
    // found.
    Assert.Equal((2, 1, 1), (applied.Applied, applied.FilesChanged, applied.NotFound));
    Assert.Equal(PersonalPatchStatus.Applied, patch.GetStatus(journal));
    var strings = JsonNode.Parse(File.ReadAllText(Path.Combine(game, Localization)))!["strings"]!;
    // All three strings of the file are compared in file order after the patch.
    Assert.Equal(["Kenabres'e hoş geldin.", "Sefer başlıyor.", "Kapıyı aç."],
        strings.AsObject().Select(p => (string)p.Value!));

    // Revert must give back the file exactly as the install left it, not the English original.
    var reverted = patch.Revert(journal);
    Assert.True(reverted.Success, reverted.Error);
    Assert.Equal(installed, File.ReadAllText(Path.Combine(game, Localization)));
    Assert.Equal(PersonalPatchStatus.NotApplied, patch.GetStatus(journal));

    // Uninstall reverts a patch still applied, then restores the English originals.
    Assert.True(patch.Apply(journal, suggestions, null, default).Success);
    // Uninstall is static and gets only the record, yet it must still revert the patch applied
    // just before.
    var removed = InstallEngine.Uninstall(outcome.Record);

    Assert.True(removed.Success, removed.Error);
    // The before snapshot predates the install, so equality means the readme and marker are gone
    // and the English file is back byte for byte.
    Assert.Equal(before, Snapshot(game));
    Assert.False(File.Exists(journal));
    // With the journal deleted, the patch status falls back to not applied.
    Assert.Equal(PersonalPatchStatus.NotApplied, patch.GetStatus(journal));
  }

  [Fact]
  public async Task AFailedApplyIsRolledBack()
  {
    using var api = await server.SignInAsync();
    var data = Path.Combine(_temp, "veri");
    var game = MakeGame();
    // The old readme is backed up and overwritten first; the localization file's place is taken by a folder, so its move fails.
    File.WriteAllText(Path.Combine(game, "Cevirihane-Okubeni.txt"), "eski");
    File.Delete(Path.Combine(game, Localization));
    Directory.CreateDirectory(Path.Combine(game, Localization));
    // The snapshot includes the old readme, so rollback must restore its text, not just delete the
    // new one.
    var before = Snapshot(game);

    var outcome = await new InstallEngine(api, data).InstallAsync(await api.GetTranslationAsync(TranslationId), 1184370, game);

    Assert.False(outcome.Success);
    Assert.True(outcome.RolledBack);
    // A failed apply reports a rollback message rather than the raw move error.
    Assert.StartsWith("Kurulum geri alındı, oyununuz değişmedi.", outcome.Error);
    Assert.Equal(before, Snapshot(game));
    // After a rollback the journal is gone and the backups folder is removed entirely.
    Assert.Empty(Directory.GetFiles(Path.Combine(data, "journals")));
    Assert.False(Directory.Exists(Path.Combine(data, "backups")));
  }

  [Fact]
  public async Task ACancelBeforeTheDownloadEndsCancelled()
  {
    using var api = await server.SignInAsync();
    var game = MakeGame();
    var before = Snapshot(game);

    // An already cancelled token stops the install before any download. The result is a Cancelled
    // outcome with the fixed message, not an exception.
    var outcome = await new InstallEngine(api, Path.Combine(_temp, "veri"))
        .InstallAsync(await api.GetTranslationAsync(TranslationId), 1184370, game, ct: new CancellationToken(canceled: true));

    Assert.True(outcome.Cancelled);
    Assert.Equal("Kurulum iptal edildi; oyununuz değişmedi.", outcome.Error);
    Assert.Equal(before, Snapshot(game));
  }

  [Theory]
  [InlineData(true)]
  [InlineData(false)]
  public async Task ForgedSignatureOrTamperedArchiveIsRefused(bool forgeSignature)
  {
    // The client is given only the proxy's address; the proxy forwards everything to the fixture
    // server.
    using var proxy = new MiddleProxy(server.BaseAddress);
    if (forgeSignature) proxy.Grant = ForgeSignature;
    else proxy.Archive = bytes => { bytes[^30] ^= 0xFF; return bytes; };
    using var api = await SignInThrough(proxy);
    var data = Path.Combine(_temp, "veri");
    var game = MakeGame();
    var before = Snapshot(game);

    var outcome = await new InstallEngine(api, data).InstallAsync(await api.GetTranslationAsync(TranslationId), 1184370, game);

    Assert.False(outcome.Success);
    // The error text tells a signature failure apart from a hash mismatch.
    Assert.Contains(forgeSignature ? "imzası doğrulanamadı" : "bütünlük özeti", outcome.Error);
    Assert.Equal(before, Snapshot(game));
    // The journals folder may not exist at all; either way it must hold no journal.
    Assert.False(Directory.Exists(Path.Combine(data, "journals")) && Directory.EnumerateFiles(Path.Combine(data, "journals")).Any());
    // A forged grant is refused before any archive request, while a tampered archive is fetched
    // once and then rejected.
    Assert.Equal(forgeSignature ? 0 : 1, proxy.ArchiveRequests.Count);
    // Nothing from the refused archive may stay in the cache, which may also not exist.
    Assert.Empty(Directory.Exists(Path.Combine(data, "cache")) ? Directory.GetFiles(Path.Combine(data, "cache")) : []);
  }

  /// <summary>Re-signs the grant with a key that is not the release key.</summary>
  static byte[] ForgeSignature(byte[] body)
  {
    // A fresh P-256 key gives a well-formed signature that does not verify against the release
    // key.
    var grant = JsonNode.Parse(body)!;
    using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    // The message is built from the grant's own hash and size fields, so only the signing key
    // differs from a valid grant.
    var message = Encoding.UTF8.GetBytes($"{TranslationId}|{grant["archiveSha256"]}|{grant["archiveSize"]}");
    // DER-encoded ECDSA signature, stored base64 in the grant's signature field.
    grant["archiveSignature"] = Convert.ToBase64String(key.SignData(message, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
    return JsonSerializer.SerializeToUtf8Bytes(grant);
  }

  [Fact]
  public async Task InterruptedDownloadResumesWhereItStopped()
  {
    // While CutArchive is set, the proxy sends half of each archive body and then aborts the
    // connection.
    using var proxy = new MiddleProxy(server.BaseAddress) { CutArchive = true };
    using var api = await SignInThrough(proxy);
    var translation = await api.GetTranslationAsync(TranslationId);
    var data = Path.Combine(_temp, "veri");
    var game = MakeGame();
    var before = Snapshot(game);
    var engine = new InstallEngine(api, data);

    var cut = await engine.InstallAsync(translation, 1184370, game);

    Assert.False(cut.Success);
    Assert.Contains("kaldığı yerden devam eder", cut.Error);
    Assert.Equal(before, Snapshot(game));
    var partial = new FileInfo(Path.Combine(data, "cache", translation.ArchiveSha256 + ".part"));
    // The partial file is named after the archive hash and holds at least one byte but not the
    // whole archive.
    Assert.InRange(partial.Length, 1, translation.ArchiveSize!.Value - 1);

    proxy.CutArchive = false;
    var resumed = await engine.InstallAsync(translation, 1184370, game);

    Assert.True(resumed.Success, resumed.Error);
    AssertTranslated(game);
    // The first request carries no Range header. The retry asks for bytes from the partial file's
    // length onward; an N-byte part gives bytes=N-.
    Assert.Equal([null, $"bytes={partial.Length}-"], proxy.ArchiveRequests);
  }

  /// <summary>
  /// Signs in through the proxy by pairing. The client starts a pairing, the fixture approves it on
  /// the server, and only then does the client claim it.
  /// </summary>
  async Task<ApiClient> SignInThrough(MiddleProxy proxy)
  {
    var api = new ApiClient(proxy.Address);
    var pairing = await api.StartPairingAsync();
    await server.DecideAsync(pairing, approve: true);
    await api.ClaimPairingAsync(pairing);
    return api;
  }

  /// <summary>
  /// Runs the callback synchronously on the reporting thread.
  /// </summary>
  sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
  {
    public void Report(T value) => report(value);
  }

  /// <summary>
  /// A man in the middle on 127.0.0.1: forwards every request to the stand-in server and can
  /// alter the download grant or the archive on the way back, or cut the archive off halfway.
  /// </summary>
  sealed class MiddleProxy : IDisposable
  {
    readonly HttpListener _listener = new();
    readonly HttpClient _http = new();
    readonly Uri _target;

    public MiddleProxy(Uri target)
    {
      _target = target;
      // Binding to port 0 lets the OS pick a free port. That port is then released and handed to
      // HttpListener.
      var probe = new TcpListener(IPAddress.Loopback, 0);
      probe.Start();
      var port = ((IPEndPoint)probe.LocalEndpoint).Port;
      probe.Stop();
      Address = new Uri($"http://127.0.0.1:{port}/");
      _listener.Prefixes.Add(Address.ToString());
      _listener.Start();
      // A background loop accepts requests and starts each handler without awaiting it, so
      // requests are served concurrently. Dispose closes the listener, which ends the loop through
      // the exception filter.
      _ = Task.Run(async () =>
      {
        while (_listener.IsListening)
          try { _ = Handle(await _listener.GetContextAsync()); }
          catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }
      });
    }

    public Uri Address { get; }
    /// <summary>
    /// Rewrites the body of a successful response whose path ends in /download, which is the grant.
    /// </summary>
    public Func<byte[], byte[]>? Grant { get; set; }
    /// <summary>
    /// Rewrites each response body under /api/downloads/, which is the archive.
    /// </summary>
    public Func<byte[], byte[]>? Archive { get; set; }
    public bool CutArchive { get; set; }
    /// <summary>The Range header of each archive request (null when none).</summary>
    public List<string?> ArchiveRequests { get; } = [];

    async Task Handle(HttpListenerContext ctx)
    {
      // Path and query are resent unchanged against the fixture's base address.
      var path = ctx.Request.Url!.PathAndQuery;
      using var request = new HttpRequestMessage(new HttpMethod(ctx.Request.HttpMethod), new Uri(_target, path));
      if (ctx.Request.HasEntityBody)
      {
        // The request body is fully buffered before forwarding, and its Content-Type is copied.
        request.Content = new ByteArrayContent(await new StreamContent(ctx.Request.InputStream).ReadAsByteArrayAsync());
        request.Content.Headers.TryAddWithoutValidation("Content-Type", ctx.Request.ContentType);
      }
      // Only these two headers are copied. Authorization keeps the session, and Range lets resumed
      // downloads reach the server.
      foreach (var name in new[] { "Authorization", "Range" })
        if (ctx.Request.Headers[name] is { } value) request.Headers.TryAddWithoutValidation(name, value);
      using var response = await _http.SendAsync(request);
      var body = await response.Content.ReadAsByteArrayAsync();
      var isArchive = path.StartsWith("/api/downloads/", StringComparison.Ordinal);
      // Locked because concurrent handlers may add at once; a missing Range header is recorded as
      // null.
      if (isArchive) lock (ArchiveRequests) ArchiveRequests.Add(ctx.Request.Headers["Range"]);
      if (isArchive && Archive is not null) body = Archive(body);
      if (path.EndsWith("/download", StringComparison.Ordinal) && response.IsSuccessStatusCode && Grant is not null) body = Grant(body);

      ctx.Response.StatusCode = (int)response.StatusCode;
      ctx.Response.ContentType = response.Content.Headers.ContentType?.ToString();
      // Set to the full length even when cutting, so the client sees fewer bytes than announced.
      ctx.Response.ContentLength64 = body.Length;
      if (isArchive && CutArchive)
      {
        await ctx.Response.OutputStream.WriteAsync(body.AsMemory(0, body.Length / 2));
        await ctx.Response.OutputStream.FlushAsync();
        // Abort resets the connection instead of closing it cleanly, so the client's read fails
        // mid-body.
        ctx.Response.Abort();
        return;
      }
      await ctx.Response.OutputStream.WriteAsync(body);
      ctx.Response.Close();
    }

    public void Dispose()
    {
      _listener.Close();
      _http.Dispose();
    }
  }
}
