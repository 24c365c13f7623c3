/*
 * Downloads the update package named by a manifest the API fixture signs. The file's size and
 * SHA-256 must match the manifest, and progress must end at 100 percent of the package size.
 * Copies of the manifest with a wrong hash or size must make the download throw
 * InvalidDataException and leave the target folder empty.
 */
using System.Security.Cryptography;
using Zalredex.Updater;

namespace Zalredex.Tests.Updater;

[Collection("api")]
public class UpdateDownloadTests(ApiServerFixture server) : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("zalredex-update-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    sealed class Recorder : IProgress<UpdateDownloadProgress>
    {
        public readonly List<UpdateDownloadProgress> Reports = [];
        public void Report(UpdateDownloadProgress value) => Reports.Add(value);
    }

    async Task<UpdateManifest> SignedManifest()
    {
        // Running as 1.0.0 must be offered the fixture's update; the checker's diagnostic is shown
        // if it is not.
        var result = await new UpdateChecker(server.Http, "1.0.0").CheckAsync();
        Assert.True(result.UpdateAvailable, result.Diagnostic);
        return result.Manifest!;
    }

    [Fact]
    public async Task SignedPackageIsDownloadedWithProgressAndChecked()
    {
        var manifest = await SignedManifest();
        var progress = new Recorder();

        var path = await new UpdateDownloader(server.Http).DownloadAsync(manifest, _dir, progress);

        var bytes = await File.ReadAllBytesAsync(path);
        Assert.Equal(manifest.PackageSize, bytes.Length);
        Assert.Equal(manifest.PackageSha256, Convert.ToHexStringLower(SHA256.HashData(bytes)));
        Assert.NotEmpty(progress.Reports);
        Assert.Equal(100, progress.Reports[^1].Percent);
        Assert.Equal(manifest.PackageSize, progress.Reports[^1].TotalBytes);
    }

    [Theory]
    [InlineData(true, 0)]   // başka paketin özeti
    [InlineData(false, 1)]  // manifestodakinden kısa paket
    [InlineData(false, -1)] // manifestodakinden uzun paket: sonuna dek indirilmez
    public async Task PackageNotMatchingTheManifestIsRefusedAndDeleted(bool wrongHash, long extraSize)
    {
        var signed = await SignedManifest();
        // The with-expression copies the signed manifest and changes only the hash or the size; a
        // size one larger makes the package short, one smaller makes it long.
        var manifest = signed with
        {
            PackageSha256 = wrongHash ? new string('0', 64) : signed.PackageSha256,
            PackageSize = signed.PackageSize + extraSize,
        };

        await Assert.ThrowsAsync<InvalidDataException>(() => new UpdateDownloader(server.Http).DownloadAsync(manifest, _dir));
        // No partial or rejected package file may remain in the folder.
        Assert.Empty(Directory.GetFiles(_dir));
    }
}
