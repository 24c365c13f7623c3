/*
 * Immutable records report an automatic install's result: one names the game and translation, the
 * other holds only success and an optional error.
 */
namespace Zalredex.App.Services;

public sealed record AutoInstallResult
{
    public required string GameName { get; init; }
    public required int SteamAppId { get; init; }
    public required int TranslationId { get; init; }
    public required bool Success { get; init; }
    public string? Error { get; init; }
}

public sealed record AutoInstallOutcome(bool Success, string? Error);
