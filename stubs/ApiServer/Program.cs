// Stand-in for the Çevirihane (Zalredex) site's HTTP API, which cannot be had here. A small ASP.NET Core
// minimal API on 127.0.0.1 with in-memory state, seeded from data/ (seed.json; translations/<id>/translation.json,
// whose files/ folder is zipped at start). Only the endpoints that ApiClient and the updater call.
//   dotnet run --project stubs/ApiServer -- <port> [--access-seconds N]
// Port 0 picks a free port; the bound address is printed as "ApiServer: http://127.0.0.1:N/".
// /cihaz is the site's page where the seeded (only) user approves or denies a device pairing.
// Test-only: POST /stub/expire-access-tokens makes every issued access token expired; --exit-with-stdin makes the
// server stop when its standard input closes, so it ends with the test process that started it, however that ends.
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Zalredex.Core.Models;

var port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 5080;
var accessIndex = Array.IndexOf(args, "--access-seconds");
var accessLifetime = TimeSpan.FromSeconds(accessIndex >= 0 ? int.Parse(args[accessIndex + 1]) : 900);
var refreshLifetime = TimeSpan.FromDays(30);
const int PageSize = 10;

var dataDir = Path.Combine(AppContext.BaseDirectory, "data");
var web = new JsonSerializerOptions(JsonSerializerDefaults.Web);
var seed = JsonNode.Parse(File.ReadAllText(Path.Combine(dataDir, "seed.json")))!;
using var releaseKey = ECDsa.Create();
releaseKey.ImportFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "release-key.pem")));

var gate = new object();
var user = seed["user"].Deserialize<User>(web)!;
var maxQuota = (int)seed["maxQuota"]!;
var requests = seed["requests"].Deserialize<List<Req>>(web)!;
var notifications = seed["notifications"].Deserialize<AppNotification[]>()!;
var suggestions = seed["suggestions"].Deserialize<Dictionary<string, CevirimatikMySuggestion[]>>()!;
var translations = Directory.GetDirectories(Path.Combine(dataDir, "translations")).Order(StringComparer.Ordinal).Select(LoadTranslation).ToList();
var pairings = new Dictionary<string, Pairing>();
var sessions = new Dictionary<int, Session>();
var accessTokens = new Dictionary<string, Access>();
var grants = new Dictionary<string, (Translation Translation, DateTimeOffset ExpiresAt)>();
var nonces = new Dictionary<string, DateTimeOffset>();
var requestsStamp = 1;
var nextSessionId = 1;

var builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
app.Urls.Add($"http://127.0.0.1:{port}");

// Errors always come back as ApiError JSON: unreadable bodies as 400, unknown paths as 404.
app.Use(async (ctx, next) =>
{
    try { await next(ctx); }
    catch (Exception ex) when (ex is JsonException or BadHttpRequestException or InvalidOperationException or FormatException)
    {
        ctx.Response.StatusCode = 400;
        await ctx.Response.WriteAsJsonAsync(new ApiError { Error = "İstek okunamadı.", Code = "BAD_REQUEST" });
    }
});
app.MapFallback(() => Error(404, "NOT_FOUND", "Böyle bir uç nokta yok."));

// ── Eşleştirme, belirteçler, oturumlar ───────────────────────────────────────
app.MapPost("/api/desktop/pair/start", async (HttpRequest req) =>
{
    var body = await req.ReadFromJsonAsync<JsonObject>();
    var pairing = new Pairing
    {
        Id = NewToken(), Secret = NewToken(),
        UserCode = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 8).Insert(4, "-"),
        DeviceName = (string?)body?["deviceName"] ?? "Bilinmeyen cihaz",
        ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(10),
    };
    lock (gate) pairings[pairing.Id] = pairing;
    return Results.Json(new PairingStart { PairId = pairing.Id, ClaimSecret = pairing.Secret, UserCode = pairing.UserCode, ExpiresInSeconds = 600 });
});

app.MapPost("/api/desktop/pair/claim", async (HttpRequest req) =>
{
    var body = await req.ReadFromJsonAsync<JsonObject>();
    lock (gate)
    {
        if (FindPairing((string?)body?["pairId"], (string?)body?["claimSecret"]) is not { } pairing)
            return Error(404, "PAIRING_NOT_FOUND", "Eşleştirme bulunamadı.");
        switch (pairing.Status)
        {
            case "approved":
                pairing.Status = "claimed";
                var session = new Session { Id = nextSessionId++, Title = pairing.DeviceName };
                sessions[session.Id] = session;
                return Results.Json(Issue(session));
            case "claimed": return Results.Json(new PairingClaim { Status = "expired", Message = "Bu eşleştirme zaten kullanıldı." });
            case "denied": return Results.Json(new PairingClaim { Status = "denied", Message = "Eşleştirme sitede reddedildi." });
            case "expired": return Results.Json(new PairingClaim { Status = "expired", Message = "Eşleştirme kodunun süresi doldu." });
            default: return Results.Json(new PairingClaim { Status = "pending" });
        }
    }
});

app.MapGet("/cihaz", (string? code) =>
{
    string pending;
    lock (gate)
        pending = string.Concat(pairings.Values.Where(x => Current(x).Status == "pending")
            .Select(x => $"<li><code>{x.UserCode}</code> — {WebUtility.HtmlEncode(x.DeviceName)}</li>"));
    return Page(200, "Cihaz eşleştirme", $"""
        <p>Oturum: <b>{WebUtility.HtmlEncode(user.Username)}</b>. Uygulamanın gösterdiği kodu girin.</p>
        <form method="post" action="/cihaz">
          <label>Kod <input name="userCode" value="{WebUtility.HtmlEncode(code ?? "")}" autofocus></label>
          <button name="action" value="approve">Onayla</button>
          <button name="action" value="deny">Reddet</button>
        </form>
        <h2>Bekleyen eşleştirmeler</h2><ul>{pending}</ul>
        """);
});

app.MapPost("/cihaz", async (HttpRequest req) =>
{
    var form = await req.ReadFormAsync();
    var code = Regex.Replace(form["userCode"].ToString(), "[^A-Za-z0-9]", "").ToUpperInvariant();
    var action = form["action"].ToString();
    if (action is not ("approve" or "deny")) return Page(400, "Geçersiz istek", "<p>Onayla ya da Reddet seçilmeli.</p>");
    lock (gate)
    {
        var pairing = pairings.Values.FirstOrDefault(x => x.UserCode.Replace("-", "") == code && Current(x).Status == "pending");
        if (pairing is null) return Page(404, "Kod bulunamadı", "<p>Kod bulunamadı ya da süresi doldu.</p>");
        pairing.Status = action == "approve" ? "approved" : "denied";
        return Page(200, "Tamam", action == "approve" ? "<p>Cihaz onaylandı. Uygulamaya dönebilirsiniz.</p>" : "<p>Eşleştirme reddedildi.</p>");
    }
});

app.MapPost("/api/desktop/token/refresh", async (HttpRequest req) =>
{
    var token = (string?)(await req.ReadFromJsonAsync<JsonObject>())?["refreshToken"];
    lock (gate)
    {
        var session = sessions.Values.FirstOrDefault(x => !x.Revoked && token is not null && x.RefreshToken == token);
        if (session is null || session.RefreshExpiresAt <= DateTimeOffset.UtcNow)
            return Error(401, "INVALID_REFRESH_TOKEN", "Oturumunuz sona erdi. Lütfen yeniden giriş yapın.");
        return Results.Json(Issue(session));
    }
});

app.MapGet("/api/desktop/sessions", (HttpRequest req) =>
{
    if (RequireUser(req, out _) is { } e) return e;
    lock (gate) return Results.Json(sessions.Values.Where(x => !x.Revoked).Select(x => new DesktopSessionInfo { Id = x.Id, Title = x.Title }).ToArray());
});

app.MapDelete("/api/desktop/sessions/{id:int}", (HttpRequest req, int id) =>
{
    if (RequireUser(req, out _) is { } e) return e;
    lock (gate)
    {
        if (!sessions.TryGetValue(id, out var session) || session.Revoked) return Error(404, "SESSION_NOT_FOUND", "Oturum bulunamadı.");
        session.Revoked = true;
        return Results.NoContent();
    }
});

// Test-only: every access token issued so far expires now (the client still thinks it valid).
app.MapPost("/stub/expire-access-tokens", () =>
{
    lock (gate) foreach (var access in accessTokens.Values) access.ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(-1);
    return Results.NoContent();
});

// ── Duyurular, istekler ─────────────────────────────────────────────────────
app.MapGet("/api/announcements", () => Results.Json(new JsonObject { ["announcements"] = seed["announcements"]!.DeepClone() }));

app.MapGet("/api/requests", (HttpRequest req, string? sort, int? page) =>
{
    var (session, error) = Caller(req);
    if (error is not null) return error;
    if (sort is not ("votes" or "newest")) return Error(400, "INVALID_SORT", "Geçersiz sıralama.");
    lock (gate)
    {
        var ordered = sort == "votes"
            ? requests.OrderByDescending(r => r.VoteCount).ThenByDescending(r => r.CreatedAt)
            : requests.OrderByDescending(r => r.CreatedAt);
        return Results.Json(new RequestsResponse
        {
            Requests = ordered.Skip((Math.Max(1, page ?? 1) - 1) * PageSize).Take(PageSize)
                .Select(r => new RequestItem { Id = r.Id, GameName = r.GameName, Description = r.Description, RequesterUsername = r.RequesterUsername, VoteCount = r.VoteCount, IsVoted = session is not null && r.IsVoted })
                .ToArray(),
            Pages = Math.Max(1, (requests.Count + PageSize - 1) / PageSize),
            CanCreate = session is not null,
            CreateBlockReason = session is null ? "İstek açmak için giriş yapın." : null,
        });
    }
});

app.MapPost("/api/requests/{id:int}/vote", (HttpRequest req, int id) =>
{
    if (RequireUser(req, out _) is { } e) return e;
    lock (gate)
    {
        if (requests.FirstOrDefault(r => r.Id == id) is not { } request) return Error(404, "REQUEST_NOT_FOUND", "İstek bulunamadı.");
        request.IsVoted = !request.IsVoted;
        request.VoteCount += request.IsVoted ? 1 : -1;
        requestsStamp++;
        return Results.Json(new RequestVoteResult { VoteCount = request.VoteCount, IsVoted = request.IsVoted });
    }
});

app.MapPost("/api/requests", async (HttpRequest req) =>
{
    if (RequireUser(req, out _) is { } e) return e;
    var body = await req.ReadFromJsonAsync<JsonObject>();
    var name = ((string?)body?["gameName"])?.Trim() ?? "";
    var description = ((string?)body?["description"])?.Trim();
    if (name.Length is < 2 or > 100) return Error(400, "INVALID_GAME_NAME", "Oyun adı 2–100 karakter olmalı.");
    if (description?.Length > 500) return Error(400, "DESCRIPTION_TOO_LONG", "Açıklama en fazla 500 karakter olabilir.");
    lock (gate)
    {
        if (requests.Any(r => string.Equals(r.GameName, name, StringComparison.OrdinalIgnoreCase)))
            return Error(409, "DUPLICATE_REQUEST", "Bu oyun için bekleyen bir istek zaten var.");
        requests.Add(new Req { Id = requests.Max(r => r.Id) + 1, GameName = name, Description = string.IsNullOrEmpty(description) ? null : description, RequesterUsername = user.Username, CreatedAt = DateTimeOffset.UtcNow });
        requestsStamp++;
    }
    return Results.Json(new CreateRequestResult { Message = "İsteğiniz oluşturuldu ve oylamaya açıldı." }, statusCode: 201);
});

// ── Hesap, tercihler, kota ──────────────────────────────────────────────────
app.MapGet("/api/me/preferences", (HttpRequest req) =>
{
    if (RequireUser(req, out _) is { } e) return e;
    lock (gate) return Results.Json(user.Preferences);
});

app.MapPut("/api/me/preferences", async (HttpRequest req) =>
{
    if (RequireUser(req, out _) is { } e) return e;
    var prefs = await req.ReadFromJsonAsync<UserPreferences>();
    if (prefs?.ProfileVisibility is not ("public" or "members" or "hidden")) return Error(400, "INVALID_VISIBILITY", "Geçersiz profil görünürlüğü.");
    lock (gate) user.Preferences = prefs;
    return Results.Json(prefs);
});

app.MapGet("/api/me/stats", (HttpRequest req) =>
{
    if (RequireUser(req, out _) is { } e) return e;
    lock (gate) return Results.Json(new UserStats { DownloadQuota = maxQuota - user.Downloaded.Count, MaxQuota = maxQuota });
});

app.MapGet("/api/me/account", (HttpRequest req) =>
{
    if (RequireUser(req, out _) is { } e) return e;
    lock (gate) return Results.Json(new AccountResponse { Account = user.Account() });
});

app.MapPatch("/api/me/account", async (HttpRequest req) =>
{
    if (RequireUser(req, out _) is { } e) return e;
    var body = await req.ReadFromJsonAsync<JsonObject>();
    var username = (string?)body?["username"];
    var bio = (string?)body?["bio"];
    if (bio?.Length > 500) return Error(400, "BIO_TOO_LONG", "Hakkında yazısı en fazla 500 karakter olabilir.");
    lock (gate)
    {
        if (username is not null && username != user.Username)
        {
            if (!Regex.IsMatch(username, "^[A-Za-z0-9_]{3,20}$"))
                return Error(400, "INVALID_USERNAME", "Kullanıcı adı 3–20 harf, rakam ya da alt çizgi olmalı.");
            if (user.CanChangeUsernameAt > DateTimeOffset.UtcNow)
                return Error(403, "USERNAME_CHANGE_TOO_SOON", "Kullanıcı adınızı 30 günde bir değiştirebilirsiniz.");
            user.Username = username;
            user.CanChangeUsernameAt = DateTimeOffset.UtcNow.AddDays(30);
        }
        if (bio is not null) user.Bio = bio;
        return Results.Json(new AccountResponse { Account = user.Account() });
    }
});

app.MapPost("/api/me/avatar", async (HttpRequest req) =>
{
    if (RequireUser(req, out _) is { } e) return e;
    var file = req.HasFormContentType ? (await req.ReadFormAsync()).Files["avatar"] : null;
    if (file is null) return Error(400, "NO_FILE", "Görsel dosyası gönderilmedi.");
    if (file.Length > 2 * 1024 * 1024) return Error(413, "FILE_TOO_LARGE", "Görsel en fazla 2 MB olabilir.");
    if (file.ContentType is not ("image/png" or "image/jpeg" or "image/webp")) return Error(415, "UNSUPPORTED_IMAGE", "Yalnız JPG, PNG ya da WEBP yüklenebilir.");
    // The image itself is not kept or served: only the account's new address is.
    lock (gate)
    {
        user.AvatarUrl = $"{req.Scheme}://{req.Host}/media/avatars/{NewToken()}";
        return Results.Json(new AvatarUploadResponse { AvatarUrl = user.AvatarUrl });
    }
});

// ── Çeviriler, kütüphane, indirme ───────────────────────────────────────────
app.MapGet("/api/translations/{id:int}", (int id) =>
    translations.FirstOrDefault(t => t.Summary.Id == id) is { } t ? Results.Json(t.Summary) : Error(404, "TRANSLATION_NOT_FOUND", "Çeviri bulunamadı."));

app.MapPost("/api/desktop/library", async (HttpRequest req) =>
{
    if (RequireUser(req, out _) is { } e) return e;
    var ids = (await req.ReadFromJsonAsync<JsonObject>())?["steamAppIds"].Deserialize<int[]>() ?? [];
    var games = ids.Distinct().Select(id => new LibraryMatch { SteamAppId = id, Translations = translations.Where(t => t.Summary.SteamAppIds.Contains(id)).Select(t => t.Summary).ToArray() }).ToArray();
    return Results.Json(new LibraryResponse
    {
        Games = games.Where(g => g.Translations.Length > 0).ToArray(),
        UnmatchedAppIds = games.Where(g => g.Translations.Length == 0).Select(g => g.SteamAppId).ToArray(),
    });
});

app.MapPost("/api/translations/{id:int}/download", (HttpRequest req, int id) =>
{
    if (RequireUser(req, out _) is { } e) return e;
    if (translations.FirstOrDefault(t => t.Summary.Id == id) is not { } t) return Error(404, "TRANSLATION_NOT_FOUND", "Çeviri bulunamadı.");
    if (t.Archive is null || !t.Summary.FileAvailable) return Error(409, "FILE_NOT_AVAILABLE", "Bu çevirinin dosyası henüz hazır değil.");
    lock (gate)
    {
        // Aynı çeviriyi yeniden indirmek hak harcamaz.
        var consumes = !user.Downloaded.Contains(id);
        if (consumes && user.Downloaded.Count >= maxQuota) return Error(429, "QUOTA_EXCEEDED", "Bugünkü indirme hakkınız doldu.");
        user.Downloaded.Add(id);
        var token = NewToken();
        grants[token] = (t, DateTimeOffset.UtcNow.AddHours(1));
        var sha = t.Summary.ArchiveSha256!;
        return Results.Json(new DownloadGrant
        {
            DownloadToken = token,
            DownloadUrl = $"{req.Scheme}://{req.Host}/api/downloads/{token}",
            ArchiveSha256 = sha,
            ArchiveSize = t.Archive.Length,
            ArchiveSignature = Sign(Encoding.UTF8.GetBytes($"{id}|{sha}|{t.Archive.Length}")),
            Revision = t.Summary.Revision,
            Quota = maxQuota - user.Downloaded.Count,
            MaxQuota = maxQuota,
            WillConsumeQuota = consumes,
        });
    }
});

// The grant's token is the only credential; Range requests get 206 (416 past the end).
app.MapGet("/api/downloads/{token}", (string token) =>
{
    lock (gate)
        if (!grants.TryGetValue(token, out var g) || g.ExpiresAt <= DateTimeOffset.UtcNow)
            return Error(404, "DOWNLOAD_NOT_FOUND", "İndirme bağlantısı geçersiz ya da süresi dolmuş.");
        else
            return Results.File(g.Translation.Archive!, "application/zip", g.Translation.Summary.Slug + ".zip", enableRangeProcessing: true);
});

app.MapGet("/api/cevirimatik/my-suggestions", (HttpRequest req, string? game, long? after, int? limit) =>
{
    if (RequireUser(req, out _) is { } e) return e;
    if (limit is < 0 or > 1000) return Error(400, "INVALID_LIMIT", "Sayfa boyutu 0–1000 olmalı.");
    var all = suggestions.GetValueOrDefault(game ?? "") ?? [];
    var page = all.Where(s => s.Id > (after ?? 0)).OrderBy(s => s.Id).Take(limit ?? 0).ToArray();
    var more = page.Length > 0 && all.Any(s => s.Id > page[^1].Id);
    return Results.Json(new CevirimatikMySuggestionsResponse
    {
        Game = game ?? "",
        TranslationIds = translations.Where(t => t.Game == game).Select(t => t.Summary.Id).ToArray(),
        Count = all.Length,
        Suggestions = page,
        NextAfter = more ? page[^1].Id : null,
    });
});

// ── Canlı değişiklikler, cihaz raporu, sürüm ────────────────────────────────
app.MapGet("/api/desktop/live", (HttpRequest req) =>
{
    var (session, error) = Caller(req);
    if (error is not null) return error;
    AppNotification[] unread = session is null ? [] : notifications.Where(n => !n.IsRead).ToArray();
    lock (gate)
        return Results.Json(new LiveChanges
        {
            PollSeconds = 45,
            Stamps = new LiveStamps { Catalog = "c1", News = "n1", Requests = $"r{requestsStamp}" },
            UnreadCount = unread.Length,
            LatestUnread = unread.LastOrDefault(),
        });
});

app.MapGet("/api/desktop/device/nonce", () =>
{
    var nonce = NewToken();
    lock (gate) nonces[nonce] = DateTimeOffset.UtcNow.AddSeconds(300);
    return Results.Json(new DeviceNonce { Nonce = nonce, ExpiresInSeconds = 300 });
});

app.MapPost("/api/desktop/device/attest", async (HttpRequest req) =>
{
    if (RequireUser(req, out _) is { } e) return e;
    return CheckAttestation(await req.ReadFromJsonAsync<DeviceAttestationPayload>()) ?? Results.Json(new DeviceAttestResult { Status = "normal", Consent = true });
});

// A denied pairing is reported without a session; the pairing's id and secret identify it.
app.MapPost("/api/desktop/device/attest-denied", async (HttpRequest req) =>
{
    var payload = await req.ReadFromJsonAsync<DeviceAttestationPayload>();
    lock (gate)
        if (FindPairing(payload?.PairId, payload?.ClaimSecret) is not { Status: "denied" })
            return Error(404, "PAIRING_NOT_FOUND", "Reddedilmiş bir eşleştirme bulunamadı.");
    return CheckAttestation(payload) ?? Results.Json(new DeviceAttestResult { Status = "normal", Consent = true });
});

app.MapGet("/api/desktop/version-check", (HttpRequest req) =>
{
    var release = seed["release"]!;
    var package = File.ReadAllBytes(Path.Combine(dataDir, "media", (string)release["packageFile"]!));
    var manifest = JsonSerializer.SerializeToUtf8Bytes(new JsonObject
    {
        ["schema"] = release["schema"]!.DeepClone(),
        ["channel"] = release["channel"]!.DeepClone(),
        ["version"] = release["version"]!.DeepClone(),
        ["minUpgradableFrom"] = release["minUpgradableFrom"]?.DeepClone(),
        ["mandatory"] = release["mandatory"]!.DeepClone(),
        ["packageUrl"] = $"{req.Scheme}://{req.Host}/media/{release["packageFile"]}",
        ["packageSha256"] = Convert.ToHexStringLower(SHA256.HashData(package)),
        ["packageSize"] = package.Length,
    });
    return Results.Json(new { manifest = Convert.ToBase64String(manifest), signature = Sign(manifest) });
});

app.MapGet("/media/{name}", (string name) =>
{
    var path = Path.Combine(dataDir, "media", Path.GetFileName(name));
    return File.Exists(path) ? Results.File(path, "application/octet-stream", enableRangeProcessing: true) : Error(404, "NOT_FOUND", "Dosya bulunamadı.");
});

await app.StartAsync();
Console.WriteLine("ApiServer: " + app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First() + "/");
if (args.Contains("--exit-with-stdin")) _ = Task.Run(() => { Console.In.ReadToEnd(); app.Lifetime.StopApplication(); });
await app.WaitForShutdownAsync();

// ── Yardımcılar ─────────────────────────────────────────────────────────────
static IResult Error(int status, string code, string message) =>
    Results.Json(new ApiError { Error = message, Code = code }, statusCode: status);

static IResult Page(int status, string title, string body) =>
    Results.Content($"<!doctype html><html lang=\"tr\"><meta charset=\"utf-8\"><title>{title} — Çevirihane</title><body><h1>{title}</h1>{body}</body></html>",
        "text/html; charset=utf-8", statusCode: status);

static string NewToken() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));

string Sign(byte[] data) =>
    Convert.ToBase64String(releaseKey.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));

// Who is calling: no bearer token is anonymous; a token that is not valid (any more) is a 401.
(Session? Session, IResult? Error) Caller(HttpRequest req)
{
    var header = req.Headers.Authorization.ToString();
    if (!header.StartsWith("Bearer ", StringComparison.Ordinal)) return (null, null);
    lock (gate)
    {
        if (!accessTokens.TryGetValue(header[7..], out var access)) return (null, Error(401, "INVALID_TOKEN", "Oturum geçersiz. Lütfen yeniden giriş yapın."));
        if (sessions[access.SessionId].Revoked) return (null, Error(401, "SESSION_REVOKED", "Bu oturum kapatıldı."));
        if (access.ExpiresAt <= DateTimeOffset.UtcNow) return (null, Error(401, "TOKEN_EXPIRED", "Oturum süresi doldu."));
        return (sessions[access.SessionId], null);
    }
}

IResult? RequireUser(HttpRequest req, out Session? session)
{
    var (caller, error) = Caller(req);
    session = caller;
    return error ?? (caller is null ? Error(401, "UNAUTHORIZED", "Bu işlem için giriş yapmalısınız.") : null);
}

// A new access token and a rotated refresh token for the session (the old refresh token stops working).
PairingClaim Issue(Session session)
{
    var now = DateTimeOffset.UtcNow;
    var access = new Access { SessionId = session.Id, ExpiresAt = now + accessLifetime };
    var token = NewToken();
    accessTokens[token] = access;
    session.RefreshToken = NewToken();
    session.RefreshExpiresAt = now + refreshLifetime;
    return new PairingClaim
    {
        Status = "approved", AccessToken = token, RefreshToken = session.RefreshToken,
        AccessExpiresAt = access.ExpiresAt, RefreshExpiresAt = session.RefreshExpiresAt,
        User = new UserSummary { Username = user.Username },
    };
}

Pairing? FindPairing(string? id, string? secret) =>
    id is not null && pairings.TryGetValue(id, out var pairing) && pairing.Secret == secret ? Current(pairing) : null;

static Pairing Current(Pairing pairing)
{
    if (pairing.Status == "pending" && pairing.ExpiresAt <= DateTimeOffset.UtcNow) pairing.Status = "expired";
    return pairing;
}

// An unexpired nonce once only, a 64-hex install id and consent; null when the report is acceptable.
IResult? CheckAttestation(DeviceAttestationPayload? payload)
{
    lock (gate)
        if (payload is null || !nonces.Remove(payload.Nonce, out var expiresAt) || expiresAt <= DateTimeOffset.UtcNow) return Error(400, "INVALID_NONCE", "Cihaz doğrulamasının süresi doldu; yeniden deneyin.");
    if (!Regex.IsMatch(payload.InstallId, "^[0-9a-f]{64}$")) return Error(400, "INVALID_INSTALL_ID", "Kurulum kimliği geçersiz.");
    return payload.Consent ? null : Error(400, "CONSENT_REQUIRED", "Cihaz raporu için onay gerekiyor.");
}

static Translation LoadTranslation(string dir)
{
    var node = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "translation.json")))!;
    var summary = node.Deserialize<TranslationSummary>()!;
    var files = Path.Combine(dir, "files");
    if (!Directory.Exists(files)) return new Translation(summary, (string?)node["cevirimatikGame"], null);
    // The zip is built from the plain files at start; fixed entry times keep its SHA-256 stable.
    using var zipBytes = new MemoryStream();
    using (var zip = new ZipArchive(zipBytes, ZipArchiveMode.Create, leaveOpen: true))
        foreach (var file in Directory.GetFiles(files, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            var entry = zip.CreateEntry(Path.GetRelativePath(files, file).Replace('\\', '/'));
            entry.LastWriteTime = new DateTimeOffset(2025, 1, 1, 0, 0, 0, TimeSpan.Zero);
            using var stream = entry.Open();
            stream.Write(File.ReadAllBytes(file));
        }
    var archive = zipBytes.ToArray();
    return new Translation(summary with
    {
        ArchiveSha256 = Convert.ToHexStringLower(SHA256.HashData(archive)),
        ArchiveSize = archive.Length,
        FileSizeLabel = $"{archive.Length / 1024.0:0.0} KB",
    }, (string?)node["cevirimatikGame"], archive);
}

sealed record Translation(TranslationSummary Summary, string? Game, byte[]? Archive);

sealed class User
{
    public string Username { get; set; } = "";
    public string? Email { get; set; }
    public string? Bio { get; set; }
    public string? AvatarUrl { get; set; }
    public string? SteamId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset? CanChangeUsernameAt { get; set; }
    public UserPreferences Preferences { get; set; } = new();
    public HashSet<int> Downloaded { get; } = [];

    public AccountInfo Account() => new()
    {
        Username = Username, Email = Email, Bio = Bio, AvatarUrl = AvatarUrl, SteamId = SteamId,
        CreatedAt = CreatedAt, CanChangeUsernameAt = CanChangeUsernameAt,
    };
}

sealed class Req
{
    public int Id { get; set; }
    public string GameName { get; set; } = "";
    public string? Description { get; set; }
    public string? RequesterUsername { get; set; }
    public int VoteCount { get; set; }
    public bool IsVoted { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}

sealed class Pairing
{
    public string Id { get; init; } = "";
    public string Secret { get; init; } = "";
    public string UserCode { get; init; } = "";
    public string DeviceName { get; init; } = "";
    public DateTimeOffset ExpiresAt { get; init; }
    public string Status { get; set; } = "pending";
}

sealed class Session
{
    public int Id { get; init; }
    public string Title { get; init; } = "";
    public string RefreshToken { get; set; } = "";
    public DateTimeOffset RefreshExpiresAt { get; set; }
    public bool Revoked { get; set; }
}

sealed class Access
{
    public int SessionId { get; init; }
    public DateTimeOffset ExpiresAt { get; set; }
}
