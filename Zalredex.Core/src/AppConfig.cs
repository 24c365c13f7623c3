namespace Zalredex.Core;

/// <summary>
/// Where the program keeps its data, which version it is, and which site it talks to.
/// </summary>
public static class AppConfig
{
    /// <summary>%LOCALAPPDATA%\Zalredex — the folder the setup's uninstaller removes.</summary>
    public static string AppDataDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zalredex");

    public static string AppVersion { get; } =
        typeof(AppConfig).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>The site's API base address; ZALREDEX_API_BASE points it elsewhere (the stand-in server).</summary>
    public static Uri ApiBaseAddress { get; } = new(
        Environment.GetEnvironmentVariable("ZALREDEX_API_BASE") is { Length: > 0 } v ? v : "https://zalredex.example/");
}
