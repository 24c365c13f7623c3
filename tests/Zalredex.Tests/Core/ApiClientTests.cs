/*
 * Integration tests of ApiClient against the shared stub API server. The tests cover signing in
 * through device pairing, refused pairings, access token renewal and session revocation. They also
 * cover game requests and votes, announcements, account edits, refusals while signed out, and
 * resumable signed archive downloads. The last test checks that a refused connection reaches
 * callers as an ApiException. Most tests start from server.SignInAsync, which gives a client that
 * is already signed in.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Zalredex.Core;
using Zalredex.Updater;

namespace Zalredex.Tests.Core;

/// <summary>
/// Shares the "api" collection's server, so these tests run one after another with the update
/// tests.
/// </summary>
[Collection("api")]
public class ApiClientTests(ApiServerFixture server)
{
    [Fact]
    public async Task ApprovedPairingSignsIn()
    {
        using var api = new ApiClient(server.BaseAddress);
        var changed = 0;
        api.SessionChanged += (_, _) => changed++;
        // The claim stays "pending" until the server side decides. Only the second claim, made
        // after approval, signs the client in.
        var pairing = await api.StartPairingAsync();
        Assert.Equal("pending", (await api.ClaimPairingAsync(pairing)).Status);
        await server.DecideAsync(pairing, approve: true);

        Assert.Equal("approved", (await api.ClaimPairingAsync(pairing)).Status);
        Assert.True(api.IsAuthenticated);
        Assert.Equal("deneme_kullanici", api.Username);
        // SessionChanged fires exactly once, on the approved claim; the pending claim does not
        // raise it.
        Assert.Equal(1, changed);
        Assert.True((await api.GetUserStatsAsync()).MaxQuota > 0);
    }

    [Fact]
    public async Task DeniedPairingStaysSignedOutAndCanBeReported()
    {
        using var api = new ApiClient(server.BaseAddress);
        var pairing = await api.StartPairingAsync();
        await server.DecideAsync(pairing, approve: false);

        Assert.Equal("denied", (await api.ClaimPairingAsync(pairing)).Status);
        Assert.False(api.IsAuthenticated);
        var nonce = await api.GetDeviceNonceAsync();
        // After a denial, a nonce from the server goes into the attestation together with a
        // 64-character install id. The test passes if the call does not throw.
        await api.AttestDeniedPairingAsync(pairing, new() { Nonce = nonce.Nonce, InstallId = new string('a', 64), Consent = true, Trigger = "login_denied" });
    }

    [Fact]
    public async Task ExpiredAccessTokenIsRenewed()
    {
        using var api = await server.SignInAsync();
        (await server.Http.PostAsync("stub/expire-access-tokens", null)).EnsureSuccessStatusCode();

        Assert.Equal("deneme_kullanici", (await api.GetAccountAsync()).Username);
        Assert.True(api.IsAuthenticated);
    }

    [Fact]
    public async Task RevokedSessionEndsTheSignIn()
    {
        using var api = await server.SignInAsync();
        var changed = 0;
        api.SessionChanged += (_, _) => changed++;
        // The highest session id is taken as this client's own, the newest sign-in.
        var mine = (await api.GetSessionsAsync()).Max(s => s.Id);
        await api.RevokeSessionAsync(mine);

        // Once its own session is revoked, the next call gets 401, the client counts as signed
        // out, and SessionChanged fires once.
        var ex = await Assert.ThrowsAsync<ApiException>(() => api.GetSessionsAsync());
        Assert.Equal(401, ex.StatusCode);
        Assert.False(api.IsAuthenticated);
        Assert.Equal(1, changed);
        // A fresh sign-in no longer lists the revoked session.
        Assert.DoesNotContain(await (await server.SignInAsync()).GetSessionsAsync(), s => s.Id == mine);
    }

    [Fact]
    public async Task RequestsListVoteAndCreate()
    {
        using var api = await server.SignInAsync();
        var first = (await api.GetRequestsAsync("votes", 1)).Requests[0];
        var voted = await api.ToggleRequestVoteAsync(first.Id);
        // Two toggles add one vote and then remove it, ending at the starting count.
        var unvoted = await api.ToggleRequestVoteAsync(first.Id);
        Assert.Equal((first.VoteCount + 1, true), (voted.VoteCount, voted.IsVoted));
        Assert.Equal((first.VoteCount, false), (unvoted.VoteCount, unvoted.IsVoted));

        // A random suffix keeps the name unused on the long-lived stub server.
        var name = "Deneme Oyunu " + Guid.NewGuid().ToString("N")[..6];
        Assert.False(string.IsNullOrEmpty((await api.CreateRequestAsync(name, null)).Message));
        Assert.Contains((await api.GetRequestsAsync("newest", 1)).Requests, r => r.GameName == name && r.RequesterUsername == "deneme_kullanici");

        // Asking again for the same game is refused with code DUPLICATE_REQUEST and status 409,
        // and DisplayMessage carries the server's explanation.
        var refused = await Assert.ThrowsAsync<ApiException>(() => api.CreateRequestAsync(name, "ikinci kez"));
        Assert.Equal(("DUPLICATE_REQUEST", 409), (refused.ErrorCode, refused.StatusCode));
        Assert.Contains("bekleyen bir istek", refused.DisplayMessage);
    }

    [Fact]
    public async Task AnnouncementsAreListedWithoutSignIn()
    {
        using var api = new ApiClient(server.BaseAddress);
        var news = (await api.GetAnnouncementsAsync()).Announcements;
        Assert.Contains(news, a => a.Id == 3 && a.Link == "https://example.com/kur/101" && a.CreatedAt is not null
            && a.Title == "Yeni çeviri: Pathfinder" && a.Content == "Wrath of the Righteous çevirisi güncellendi.");
    }

    [Fact]
    public async Task AccountBioAndAvatarAreSaved()
    {
        using var api = await server.SignInAsync();
        var image = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
        // A few bytes in a file with a .png name are enough for the upload.
        await File.WriteAllBytesAsync(image, [0x89, 0x50, 0x4E, 0x47]);
        try
        {
            Assert.Equal("Yeni hakkında", (await api.UpdateAccountAsync(bio: "Yeni hakkında")).Bio);
            var avatar = await api.UploadAvatarAsync(image);
            var account = await api.GetAccountAsync();
            // AvatarUrl matches exactly the value the upload returned.
            Assert.Equal(("Yeni hakkında", avatar, "deneme_kullanici"), (account.Bio, account.AvatarUrl, account.Username));
        }
        finally
        {
            File.Delete(image);
        }
    }

    [Fact]
    public async Task SignedOutCallIsRefused()
    {
        using var api = new ApiClient(server.BaseAddress);
        // Listing requests works while signed out, but CanCreate is false.
        Assert.False((await api.GetRequestsAsync("votes", 1)).CanCreate);

        var ex = await Assert.ThrowsAsync<ApiException>(() => api.ToggleRequestVoteAsync(1));
        Assert.Equal(("UNAUTHORIZED", 401), (ex.ErrorCode, ex.StatusCode));
    }

    [Fact]
    public async Task ArchiveDownloadResumesFromAnOffset()
    {
        using var api = await server.SignInAsync();
        var grant = await api.RequestDownloadAsync(101);
        // The signature covers the text "id|sha256|size" for translation 101.
        Assert.True(SignatureVerifier.Verify(Encoding.UTF8.GetBytes($"101|{grant.ArchiveSha256}|{grant.ArchiveSize}"), grant.ArchiveSignature!));

        using var whole = await api.OpenArchiveAsync(grant.DownloadToken, 0);
        var bytes = await whole.Content.ReadAsByteArrayAsync();
        // The full download hashes to the granted SHA-256, compared as lower-case hex.
        Assert.Equal(grant.ArchiveSha256, Convert.ToHexStringLower(SHA256.HashData(bytes)));
        // Asking from offset 100 gives 206 Partial Content and exactly the bytes from index 100
        // onward.
        using var rest = await api.OpenArchiveAsync(grant.DownloadToken, 100);
        Assert.Equal(HttpStatusCode.PartialContent, rest.StatusCode);
        Assert.Equal(bytes[100..], await rest.Content.ReadAsByteArrayAsync());
    }

    [Fact]
    public async Task TransportFailureIsAnApiException()
    {
        // A port that was just free on 127.0.0.1: nothing listens there, so the connection is refused.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // Stopping the listener frees the port, so nothing accepts the connection below.
        listener.Stop();
        using var api = new ApiClient(new Uri($"http://127.0.0.1:{port}/"));

        var ex = await Assert.ThrowsAsync<ApiException>(() => api.GetAnnouncementsAsync());
        // No HTTP response arrived, so StatusCode is null while DisplayMessage is still filled.
        Assert.Null(ex.StatusCode);
        Assert.False(string.IsNullOrEmpty(ex.DisplayMessage));
    }
}
