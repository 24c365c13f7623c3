using System.IO;
using System.Text.Json;
using Zalredex.Core;

namespace Zalredex.App.Services;

/// <summary>A typed setting: its name in the settings file and the value used while none is stored.</summary>
public sealed record SettingKey<T>(string Name, T Default);

/// <summary>
/// Yerel ayarlar: AppConfig.AppDataDirectory\settings.json içinde kalıcı saklanır.
/// Any thread may read and write; every Set writes the whole file.
/// </summary>
public sealed class AppSettings
{
    public static class Keys
    {
        public static readonly SettingKey<bool> AutoUpdateApp = new(nameof(AutoUpdateApp), true);
        public static readonly SettingKey<bool> AutoUpdateTranslations = new(nameof(AutoUpdateTranslations), true);
        public static readonly SettingKey<bool> UpdateOnlyWhenGamesClosed = new(nameof(UpdateOnlyWhenGamesClosed), true);
        public static readonly SettingKey<bool> UpdateWhenIdle = new(nameof(UpdateWhenIdle), false);
        public static readonly SettingKey<int> UpdateIdleMinutes = new(nameof(UpdateIdleMinutes), 10);
        public static readonly SettingKey<bool> StartMinimized = new(nameof(StartMinimized), false);
        public static readonly SettingKey<bool> CloseToTray = new(nameof(CloseToTray), true);
        public static readonly SettingKey<int> UiScale = new(nameof(UiScale), 100);
        /// <summary>"auto", "on" or "off".</summary>
        public static readonly SettingKey<string> LightMode = new(nameof(LightMode), "auto");
        /// <summary>"light", "dark" or "system".</summary>
        public static readonly SettingKey<string> ColorScheme = new(nameof(ColorScheme), "system");
        public static readonly SettingKey<bool> NotifyTranslationUpdate = new(nameof(NotifyTranslationUpdate), true);
        public static readonly SettingKey<bool> NotifyInstallFinished = new(nameof(NotifyInstallFinished), true);
        public static readonly SettingKey<bool> NotifySiteNotifications = new(nameof(NotifySiteNotifications), true);
        /// <summary>Elle seçilen Steam kütüphanesi; "" otomatik bulma demektir.</summary>
        public static readonly SettingKey<string> SteamPath = new(nameof(SteamPath), "");
    }

    private readonly string _path;
    private readonly Lock _gate = new();
    private readonly Dictionary<string, JsonElement> _values;

    public AppSettings() : this(Path.Combine(AppConfig.AppDataDirectory, "settings.json")) { }

    internal AppSettings(string path)
    {
        _path = path;
        try
        {
            _values = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(path)) ?? new();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // A missing or damaged file starts from the defaults; a damaged one is logged.
            if (ex is not FileNotFoundException and not DirectoryNotFoundException)
                AppLog.Warn("Ayarlar okunamadı, varsayılanlar kullanılıyor: " + ex.Message);
            _values = new();
        }
    }

    public T Get<T>(SettingKey<T> key)
    {
        lock (_gate)
        {
            if (!_values.TryGetValue(key.Name, out var stored)) return key.Default;
            try
            {
                return stored.Deserialize<T>() ?? key.Default;
            }
            catch (JsonException)
            {
                // A value of the wrong type (e.g. edited by hand) reads as the default.
                return key.Default;
            }
        }
    }

    public void Set<T>(SettingKey<T> key, T value)
    {
        lock (_gate)
        {
            _values[key.Name] = JsonSerializer.SerializeToElement(value);
            try
            {
                // Written beside the file and moved over it, so a crash never leaves half a file.
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                var temp = _path + ".tmp";
                File.WriteAllText(temp, JsonSerializer.Serialize(_values, new JsonSerializerOptions { WriteIndented = true }));
                File.Move(temp, _path, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The value stays in effect for this session even when it cannot be saved.
                AppLog.Warn("Ayarlar kaydedilemedi: " + ex.Message);
            }
        }
    }
}
