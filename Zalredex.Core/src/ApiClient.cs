namespace Zalredex.Core;

using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Zalredex.Core.Models;

/// <summary>
/// The site's HTTP API. Keeps the signed-in session (restored from <see cref="SessionStore"/> at
/// start), renews the access token with the refresh token, and turns every failure into
/// <see cref="ApiException"/>.
/// </summary>
public sealed class ApiClient : IDisposable
{
    /// <summary>
    /// Web defaults use camelCase names and case-insensitive reading.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>The access token is renewed this long before its stated expiry (clock skew).</summary>
    private static readonly TimeSpan RenewAhead = TimeSpan.FromSeconds(30);

    private readonly HttpClient _http;
    private readonly SessionStore? _sessions;
    private readonly SemaphoreSlim _renewGate = new(1, 1);
    /// <summary>
    /// The field is read without a lock from any thread. Each method copies it once and works on
    /// that copy.
    /// </summary>
    private volatile StoredSession? _session;

    /// <param name="sessions">Null keeps the session in memory only.</param>
    public ApiClient(Uri baseAddress, SessionStore? sessions = null)
    {
        // The 30-second timeout surfaces as OperationCanceledException. TransmitAsync turns it
        // into ApiException.
        _http = new HttpClient { BaseAddress = baseAddress, Timeout = TimeSpan.FromSeconds(30) };
        _sessions = sessions;
        var stored = sessions?.Load();
        // A session whose refresh token has run out cannot be renewed; it is dropped at start.
        if (stored is not null && stored.RefreshExpiresAt <= DateTimeOffset.UtcNow) sessions!.Clear();
        else _session = stored;
    }

    public bool IsAuthenticated => _session is not null;

    public string? Username => _session?.Username;

    /// <summary>Raised on sign-in and when the session cannot be renewed.</summary>
    public event EventHandler? SessionChanged;

    // ── Giriş: cihaz eşleştirme ─────────────────────────────────────────────

    public Task<PairingStart> StartPairingAsync(CancellationToken ct = default) =>
        SendAsync<PairingStart>(HttpMethod.Post, "api/desktop/pair/start", new { deviceName = Environment.MachineName }, ct);

    /// <summary>Polls once; an "approved" claim becomes the session.</summary>
    public async Task<PairingClaim> ClaimPairingAsync(PairingStart pairing, CancellationToken ct = default)
    {
        var claim = await SendAsync<PairingClaim>(HttpMethod.Post, "api/desktop/pair/claim",
            new { pairing.PairId, pairing.ClaimSecret }, ct).ConfigureAwait(false);
        // Only "approved" stores a session. SessionChanged may then fire on a thread-pool thread.
        if (claim.Status == "approved")
            SetSession(new StoredSession
            {
                AccessToken = claim.AccessToken,
                RefreshToken = claim.RefreshToken,
                AccessExpiresAt = claim.AccessExpiresAt,
                RefreshExpiresAt = claim.RefreshExpiresAt,
                Username = claim.User?.Username,
            }, notify: true);
        return claim;
    }

    // ── Cihaz raporu ────────────────────────────────────────────────────────

    public Task<DeviceNonce> GetDeviceNonceAsync(CancellationToken ct = default) =>
        SendAsync<DeviceNonce>(HttpMethod.Get, "api/desktop/device/nonce", null, ct);

    public Task<DeviceAttestResult> AttestDeviceAsync(DeviceAttestationPayload payload, CancellationToken ct = default) =>
        SendAsync<DeviceAttestResult>(HttpMethod.Post, "api/desktop/device/attest", payload, ct);

    /// <summary>The pairing's id and secret identify the report; no session is needed.</summary>
    public Task AttestDeniedPairingAsync(PairingStart pairing, DeviceAttestationPayload payload, CancellationToken ct = default) =>
        SendAsync<DeviceAttestResult>(HttpMethod.Post, "api/desktop/device/attest-denied",
            payload with { PairId = pairing.PairId, ClaimSecret = pairing.ClaimSecret }, ct);

    // ── Kurulum ─────────────────────────────────────────────────────────────

    public Task<DownloadGrant> RequestDownloadAsync(int translationId, CancellationToken ct = default) =>
        SendAsync<DownloadGrant>(HttpMethod.Post, $"api/translations/{translationId}/download", null, ct);

    /// <summary>
    /// The grant's archive from <paramref name="offset"/> on: 206 when resumed, 200 when the server
    /// sends the whole file. The caller disposes the response.
    /// </summary>
    public Task<HttpResponseMessage> OpenArchiveAsync(string downloadToken, long offset, CancellationToken ct = default) =>
        SendRawAsync(() =>
        {
            var request = new HttpRequestMessage(HttpMethod.Get, "api/downloads/" + Uri.EscapeDataString(downloadToken));
            // At offset 0 no Range header is sent, and the whole file is requested.
            if (offset > 0) request.Headers.Range = new RangeHeaderValue(offset, null);
            return request;
        }, HttpCompletionOption.ResponseHeadersRead, ct);

    public Task<LibraryResponse> GetLibraryAsync(int[] steamAppIds, CancellationToken ct = default) =>
        SendAsync<LibraryResponse>(HttpMethod.Post, "api/desktop/library", new { steamAppIds }, ct);

    public Task<TranslationSummary> GetTranslationAsync(int translationId, CancellationToken ct = default) =>
        SendAsync<TranslationSummary>(HttpMethod.Get, $"api/translations/{translationId}", null, ct);

    /// <summary><paramref name="limit"/> 0 asks for the summary only.</summary>
    public Task<CevirimatikMySuggestionsResponse> GetMyCevirimatikSuggestionsAsync(string game, long after, int limit, CancellationToken ct = default) =>
        SendAsync<CevirimatikMySuggestionsResponse>(HttpMethod.Get,
            $"api/cevirimatik/my-suggestions?game={Uri.EscapeDataString(game)}&after={after}&limit={limit}", null, ct);

    // ── Canlı eşitleme ──────────────────────────────────────────────────────

    public Task<LiveChanges> GetLiveChangesAsync(CancellationToken ct = default) =>
        SendAsync<LiveChanges>(HttpMethod.Get, "api/desktop/live", null, ct);

    // ── Duyurular, istekler ─────────────────────────────────────────────────

    public Task<AnnouncementsResponse> GetAnnouncementsAsync(CancellationToken ct = default) =>
        SendAsync<AnnouncementsResponse>(HttpMethod.Get, "api/announcements", null, ct);

    /// <param name="sort">"votes" or "newest".</param>
    public Task<RequestsResponse> GetRequestsAsync(string sort, int page, CancellationToken ct = default) =>
        SendAsync<RequestsResponse>(HttpMethod.Get, $"api/requests?sort={Uri.EscapeDataString(sort)}&page={page}", null, ct);

    public Task<RequestVoteResult> ToggleRequestVoteAsync(int id, CancellationToken ct = default) =>
        SendAsync<RequestVoteResult>(HttpMethod.Post, $"api/requests/{id}/vote", null, ct);

    public Task<CreateRequestResult> CreateRequestAsync(string gameName, string? description, CancellationToken ct = default) =>
        SendAsync<CreateRequestResult>(HttpMethod.Post, "api/requests", new { gameName, description }, ct);

    // ── Hesap, tercihler, oturumlar ─────────────────────────────────────────

    public Task<UserPreferences> GetPreferencesAsync(CancellationToken ct = default) =>
        SendAsync<UserPreferences>(HttpMethod.Get, "api/me/preferences", null, ct);

    public Task UpdatePreferencesAsync(UserPreferences preferences, CancellationToken ct = default) =>
        SendAsync<UserPreferences>(HttpMethod.Put, "api/me/preferences", preferences, ct);

    public Task<UserStats> GetUserStatsAsync(CancellationToken ct = default) =>
        SendAsync<UserStats>(HttpMethod.Get, "api/me/stats", null, ct);

    public async Task<AccountInfo> GetAccountAsync(CancellationToken ct = default) =>
        (await SendAsync<AccountResponse>(HttpMethod.Get, "api/me/account", null, ct).ConfigureAwait(false)).Account;

    /// <summary>Changes only the fields given; a new username is kept in the session too.</summary>
    public async Task<AccountInfo> UpdateAccountAsync(string? username = null, string? bio = null, CancellationToken ct = default)
    {
        // Only null leaves a field out. An empty string is sent as given.
        var body = new Dictionary<string, string>();
        if (username is not null) body["username"] = username;
        if (bio is not null) body["bio"] = bio;
        var account = (await SendAsync<AccountResponse>(HttpMethod.Patch, "api/me/account", body, ct).ConfigureAwait(false)).Account;
        // The username is updated without notify, so SessionChanged is not raised.
        if (_session is { } s && s.Username != account.Username) SetSession(s with { Username = account.Username }, notify: false);
        return account;
    }

    /// <summary>Reading the file may throw IOException.</summary>
    public async Task<string> UploadAvatarAsync(string filePath, CancellationToken ct = default)
    {
        var bytes = await File.ReadAllBytesAsync(filePath, ct).ConfigureAwait(false);
        // Every extension other than .png and .webp is labelled image/jpeg.
        var type = Path.GetExtension(filePath).ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".webp" => "image/webp",
            _ => "image/jpeg",
        };
        using var response = await SendRawAsync(() =>
        {
            // The file is read once, outside the builder. A retry reuses the same bytes.
            var file = new ByteArrayContent(bytes);
            file.Headers.ContentType = new MediaTypeHeaderValue(type);
            var form = new MultipartFormDataContent { { file, "avatar", Path.GetFileName(filePath) } };
            return new HttpRequestMessage(HttpMethod.Post, "api/me/avatar") { Content = form };
        }, HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false);
        return (await ReadAsync<AvatarUploadResponse>(response, ct).ConfigureAwait(false)).AvatarUrl;
    }

    public Task<DesktopSessionInfo[]> GetSessionsAsync(CancellationToken ct = default) =>
        SendAsync<DesktopSessionInfo[]>(HttpMethod.Get, "api/desktop/sessions", null, ct);

    public async Task RevokeSessionAsync(int id, CancellationToken ct = default)
    {
        // Nothing is read. A non-success status already throws inside SendRawAsync.
        using var response = await SendRawAsync(() => new HttpRequestMessage(HttpMethod.Delete, $"api/desktop/sessions/{id}"),
            HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false);
    }

    public void Dispose()
    {
        _http.Dispose();
        _renewGate.Dispose();
    }

    // ── Gönderim ────────────────────────────────────────────────────────────

    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        using var response = await SendRawAsync(() => new HttpRequestMessage(method, path)
        {
            Content = body is null ? null : JsonContent.Create(body, body.GetType(), options: Json),
        }, HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false);
        return await ReadAsync<T>(response, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends with the session's access token, renewing it first when it has expired. A 401 for a
    /// token the client still thought valid (clock skew, revoked early) renews once and retries.
    /// </summary>
    private async Task<HttpResponseMessage> SendRawAsync(Func<HttpRequestMessage> build, HttpCompletionOption completion, CancellationToken ct)
    {
        var session = _session;
        // The token is renewed 30 seconds early. An expiry at T is renewed from T − 30 s on.
        if (session is not null && session.AccessExpiresAt - RenewAhead <= DateTimeOffset.UtcNow)
            session = await RenewAsync(session, ct).ConfigureAwait(false);
        var response = await TransmitAsync(build, session, completion, ct).ConfigureAwait(false);
        // There is only one retry. A second 401 falls through to ErrorAsync.
        if (response.StatusCode == HttpStatusCode.Unauthorized && session is not null)
        {
            response.Dispose();
            // This may return a pair another caller fetched, or null if the session ended. With
            // null, the request is resent without a token.
            session = await RenewAsync(session, ct).ConfigureAwait(false);
            response = await TransmitAsync(build, session, completion, ct).ConfigureAwait(false);
        }
        if (response.IsSuccessStatusCode) return response;
        // The response is disposed after its error body has been read into the exception.
        using (response) throw await ErrorAsync(response, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Trades the refresh token for a new pair. Only one renewal runs at a time; a caller that
    /// waited gets the pair the other one fetched. A refused refresh token ends the session.
    /// </summary>
    private async Task<StoredSession?> RenewAsync(StoredSession stale, CancellationToken ct)
    {
        await _renewGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var current = _session;
            // Every stored session is a new instance. So a reference that differs means another
            // caller already renewed, or the session ended, and no second refresh is sent.
            if (current is null || !ReferenceEquals(current, stale)) return current;
            // No bearer token is sent here; the refresh token goes in the body.
            using var response = await TransmitAsync(() => new HttpRequestMessage(HttpMethod.Post, "api/desktop/token/refresh")
            {
                Content = JsonContent.Create(new { current.RefreshToken }, options: Json),
            }, null, HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                var error = await ErrorAsync(response, ct).ConfigureAwait(false);
                // Only 401 ends the session. Other failures keep it, so a later call can renew
                // again.
                if (response.StatusCode == HttpStatusCode.Unauthorized) SetSession(null, notify: true);
                throw error;
            }
            // The refresh reply has the same shape as a pairing claim.
            var claim = await ReadAsync<PairingClaim>(response, ct).ConfigureAwait(false);
            // "with" keeps the Username from the current session.
            var renewed = current with
            {
                AccessToken = claim.AccessToken,
                RefreshToken = claim.RefreshToken,
                AccessExpiresAt = claim.AccessExpiresAt,
                RefreshExpiresAt = claim.RefreshExpiresAt,
            };
            SetSession(renewed, notify: false);
            return renewed;
        }
        finally
        {
            _renewGate.Release();
        }
    }

    private async Task<HttpResponseMessage> TransmitAsync(Func<HttpRequestMessage> build, StoredSession? session, HttpCompletionOption completion, CancellationToken ct)
    {
        // The request is disposed after sending; the returned response is not.
        using var request = build();
        if (session is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
        try
        {
            return await _http.SendAsync(request, completion, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            // HttpClient's timeout: an error of the call, not the caller's cancellation.
            throw new ApiException(ex.Message, "Sunucu zamanında yanıt vermedi. Lütfen biraz sonra yeniden deneyin.", innerException: ex);
        }
        catch (HttpRequestException ex)
        {
            throw new ApiException(ex.Message, "Sunucuya ulaşılamadı. İnternet bağlantınızı denetleyip yeniden deneyin.", innerException: ex);
        }
    }

    private static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            // A JSON "null" body counts as an error as well.
            return await response.Content.ReadFromJsonAsync<T>(Json, ct).ConfigureAwait(false)
                ?? throw new JsonException("Boş yanıt.");
        }
        catch (JsonException ex)
        {
            throw new ApiException(ex.Message, "Sunucudan beklenmeyen bir yanıt geldi.", statusCode: (int)response.StatusCode, innerException: ex);
        }
    }

    /// <summary>ApiError body → ApiException; the site's own error text is already Turkish.</summary>
    private static async Task<ApiException> ErrorAsync(HttpResponseMessage response, CancellationToken ct)
    {
        var status = (int)response.StatusCode;
        ApiError? error = null;
        // The error body may not be JSON. A read failure is ignored, and the status table supplies
        // the text.
        try { error = await response.Content.ReadFromJsonAsync<ApiError>(Json, ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or HttpRequestException or IOException) { }
        // The site's own text wins. Without it, a 503, for example, shows the server-error text.
        var display = error?.Error ?? status switch
        {
            401 => "Oturumunuz sona erdi. Lütfen yeniden giriş yapın.",
            403 => "Bu işlem için yetkiniz yok.",
            404 => "İstenen kayıt sunucuda bulunamadı.",
            429 => "Çok sık istek gönderildi. Lütfen biraz bekleyip yeniden deneyin.",
            >= 500 => "Sunucuda bir sorun oluştu. Lütfen daha sonra yeniden deneyin.",
            _ => "İstek sunucu tarafından reddedildi.",
        };
        return new ApiException(error?.Error ?? $"HTTP {status} {response.ReasonPhrase}", display, error?.Code, status);
    }

    private void SetSession(StoredSession? session, bool notify)
    {
        // The field changes before storage does. Null also clears the stored copy.
        _session = session;
        if (session is null) _sessions?.Clear();
        else _sessions?.Save(session);
        if (notify) SessionChanged?.Invoke(this, EventArgs.Empty);
    }
}
