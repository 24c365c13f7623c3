/*
 * Immutable records for a library lookup response: LibraryResponse holds the matched games, each a
 * LibraryMatch pairing one app id with its translations, plus the app ids left unmatched.
 */
using System.Text.Json.Serialization;

namespace Zalredex.Core.Models;

/// <summary>Tek bir oyunun uygulama kimliğine karşılık eşleşen çeviriler.</summary>
public sealed record LibraryMatch
{
    [JsonPropertyName("steamAppId")]    public int SteamAppId { get; init; }
    [JsonPropertyName("translations")]  public TranslationSummary[] Translations { get; init; } = [];
}

public sealed record LibraryResponse
{
    [JsonPropertyName("games")]            public LibraryMatch[] Games { get; init; } = [];
    [JsonPropertyName("unmatchedAppIds")]  public int[] UnmatchedAppIds { get; init; } = [];
}
