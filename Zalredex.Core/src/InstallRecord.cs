namespace Zalredex.Core;

/// <summary>
/// One translation installed into one game folder: what <c>InstallEngine</c> returns after a
/// successful install and what <see cref="LocalDb"/> keeps.
/// </summary>
public sealed record InstallRecord
{
    public int SteamAppId { get; init; }
    public int TranslationId { get; init; }
    public int Revision { get; init; }
    public string ArchiveSha256 { get; init; } = "";
    public DateTimeOffset InstalledAt { get; init; }
    public string GamePath { get; init; } = "";
    /// <summary>The install journal; uninstall and the personal patch read it.</summary>
    public string JournalPath { get; init; } = "";
    public string? GameName { get; init; }
}
