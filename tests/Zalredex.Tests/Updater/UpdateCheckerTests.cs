/*
 * Tests UpdateChecker over a one-shot local HttpListener. A manifest object is serialised, signed
 * with a given ECDSA key, and served base64-encoded with its signature to a single version-check
 * request. The release key PEM in stubs/ makes a valid signature and a fresh P-256 key makes one
 * that must be refused. UpdateManifest's version rules are also tested directly.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Zalredex.Updater;

namespace Zalredex.Tests.Updater;

public class UpdateCheckerTests
{
    /// <summary>The private half of ReleaseKey, kept only in stubs/ for the stand-in server.</summary>
    static ECDsa StubReleaseKey()
    {
        var key = ECDsa.Create();
        key.ImportFromPem(File.ReadAllText(Path.Combine(RepoPaths.Root, "stubs", "release-key.pem")));
        return key;
    }

    static async Task<UpdateCheckResult> CheckAgainst(object manifest, string current, ECDsa signer, string? dismissed = null)
    {
        // The signature covers these exact bytes, which are sent base64-encoded so they reach the
        // checker unchanged.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(manifest);
        var body = JsonSerializer.Serialize(new
        {
            manifest = Convert.ToBase64String(bytes),
            signature = Convert.ToBase64String(signer.SignData(bytes, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)),
        });
        // Random.Next's upper bound is exclusive, so the port falls between 20000 and 59999.
        var port = Random.Shared.Next(20000, 60000);
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // Serves exactly one request and asserts its path; awaiting serve afterwards surfaces any
        // assertion failure raised there.
        var serve = Task.Run(async () =>
        {
            var ctx = await listener.GetContextAsync();
            Assert.Equal("/api/desktop/version-check", ctx.Request.Url!.AbsolutePath);
            var data = Encoding.UTF8.GetBytes(body);
            ctx.Response.ContentType = "application/json";
            await ctx.Response.OutputStream.WriteAsync(data);
            ctx.Response.Close();
        });
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/") };
        var checker = new UpdateChecker(http, current);
        // The dismissal is recorded before the check runs.
        if (dismissed is not null) checker.Dismiss(dismissed);
        var result = await checker.CheckAsync();
        await serve;
        return result;
    }

    static object Manifest(string version, string? min = null, bool mandatory = false) =>
        new { schema = 1, channel = "stable", version, minUpgradableFrom = min, mandatory };

    [Fact]
    public async Task SignedNewerManifestIsOffered()
    {
        using var key = StubReleaseKey();
        var result = await CheckAgainst(Manifest("1.2.0"), "1.0.0", key);
        Assert.True(result.UpdateAvailable);
        Assert.Equal("1.2.0", result.Manifest!.Version);
    }

    [Fact]
    public async Task OutcomesFollowTheManifestRules()
    {
        using var key = StubReleaseKey();
        // The same version as the running one is not offered.
        Assert.False((await CheckAgainst(Manifest("1.0.0"), "1.0.0", key)).UpdateAvailable);

        // The current 1.0.0 is below minUpgradableFrom 2.0.0, so the update is marked as a manual
        // download and not as available.
        var manual = await CheckAgainst(Manifest("3.0.0", min: "2.0.0"), "1.0.0", key);
        Assert.True(manual.ManualDownloadRequired);
        Assert.False(manual.UpdateAvailable);

        var dismissed = await CheckAgainst(Manifest("1.2.0"), "1.0.0", key, dismissed: "1.2.0");
        // A dismissed version is skipped without counting as a failed check.
        Assert.False(dismissed.UpdateAvailable);
        Assert.False(dismissed.CheckFailed);
        // Mandatory overrides a dismissal of the same version.
        Assert.True((await CheckAgainst(Manifest("1.2.0", mandatory: true), "1.0.0", key, dismissed: "1.2.0")).UpdateAvailable);
    }

    [Fact]
    public async Task ManifestSignedWithAnotherKeyIsRefused()
    {
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var result = await CheckAgainst(Manifest("9.0.0"), "1.0.0", other);
        // A bad signature marks the check as failed rather than quietly offering nothing.
        Assert.True(result.CheckFailed);
        Assert.False(result.UpdateAvailable);
    }

    /// <summary>
    /// 1.2 equals 1.2.0, so it is not newer. 1.10.0 beats 1.9.0 numerically, where text order would
    /// not. An unparsable current version counts as older.
    /// </summary>
    [Theory]
    [InlineData("1.2", "1.2.0", false)]
    [InlineData("1.10.0", "1.9.0", true)]
    [InlineData("1.0.0", "garbage", true)]
    public void IsNewerThanComparesVersionsNumerically(string manifest, string current, bool newer) =>
        Assert.Equal(newer, new UpdateManifest { Version = manifest }.IsNewerThan(current));

    /// <summary>
    /// A null lower bound allows any version, the bound itself is included, and an unparsable
    /// current version is refused.
    /// </summary>
    [Theory]
    [InlineData(null, "0.1.0", true)]
    [InlineData("1.5.0", "1.5.0", true)]
    [InlineData("1.5.0", "1.4.9", false)]
    [InlineData("1.5.0", "garbage", false)]
    public void CanUpgradeFromHonoursTheLowerBound(string? min, string current, bool can) =>
        Assert.Equal(can, new UpdateManifest { Version = "2.0.0", MinUpgradableFrom = min }.CanUpgradeFrom(current));

    [Fact]
    public void ParseRefusesBrokenJsonAndUnreadableVersions()
    {
        // Broken JSON and a version that does not parse both give null instead of throwing.
        Assert.Null(UpdateManifest.Parse("{"u8.ToArray()));
        Assert.Null(UpdateManifest.Parse("""{"schema":1,"version":"x.y"}"""u8.ToArray()));
        Assert.Equal(1, UpdateManifest.Parse("""{"schema":1,"channel":"stable","version":"2.0.1"}"""u8.ToArray())!.Schema);
    }
}
