namespace Zalredex.Core;

/// <summary>
/// What <see cref="SessionStore"/> keeps between runs: the token pair a pairing claim hands
/// out, their expiry times, and whose they are.
/// </summary>
public sealed record StoredSession
{
    public string AccessToken { get; init; } = "";
    public string RefreshToken { get; init; } = "";
    public DateTimeOffset AccessExpiresAt { get; init; }
    public DateTimeOffset RefreshExpiresAt { get; init; }
    public string? Username { get; init; }
}
