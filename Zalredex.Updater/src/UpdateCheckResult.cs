/*
 * Carries the outcome of one update check: None sets every flag false with no manifest, Failed
 * sets only CheckFailed, and both keep the diagnostic text.
 */
namespace Zalredex.Updater;

/// <summary>Bir güncelleme denetiminin sonucu; <see cref="Diagnostic"/> günlüğe yazılır.</summary>
public sealed record UpdateCheckResult
{
    public bool UpdateAvailable { get; init; }
    public bool ManualDownloadRequired { get; init; }
    public bool CheckFailed { get; init; }
    public UpdateManifest? Manifest { get; init; }
    public string? Diagnostic { get; init; }

    public static UpdateCheckResult None(string diagnostic) => new() { Diagnostic = diagnostic };

    public static UpdateCheckResult Failed(string diagnostic) => new() { CheckFailed = true, Diagnostic = diagnostic };
}
