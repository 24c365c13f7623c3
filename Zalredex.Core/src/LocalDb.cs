namespace Zalredex.Core;

using System.Text.Json;

/// <summary>
/// The app's local records of installed translations, kept as <c>installs.json</c> in the data
/// folder. One record per (Steam app id, translation id); every call reads or rewrites the file
/// under one lock, so it is safe from several threads.
/// </summary>
public sealed class LocalDb
{
    private readonly object _gate = new();
    private readonly string _path;

    /// <param name="directory">Defaults to <see cref="AppConfig.AppDataDirectory"/>.</param>
    public LocalDb(string? directory = null)
    {
        string dir = directory ?? AppConfig.AppDataDirectory;
        Directory.CreateDirectory(dir);
        _path = Path.Combine(dir, "installs.json");
    }

    public IReadOnlyList<InstallRecord> GetInstalls()
    {
        lock (_gate) return Load();
    }

    /// <summary>Adds the record, or replaces the one with the same app and translation id.</summary>
    public void UpsertInstall(InstallRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        lock (_gate)
        {
            var installs = Load();
            installs.RemoveAll(i => i.SteamAppId == record.SteamAppId && i.TranslationId == record.TranslationId);
            installs.Add(record);
            Save(installs);
        }
    }

    public void RemoveInstall(int steamAppId, int translationId)
    {
        lock (_gate)
        {
            var installs = Load();
            if (installs.RemoveAll(i => i.SteamAppId == steamAppId && i.TranslationId == translationId) > 0)
                Save(installs);
        }
    }

    private List<InstallRecord> Load()
    {
        if (!File.Exists(_path)) return [];
        try
        {
            return JsonSerializer.Deserialize<List<InstallRecord>>(File.ReadAllBytes(_path)) ?? [];
        }
        catch (JsonException)
        {
            // Bozuk dosya boş kayıt sayılır; bir sonraki yazma onu düzeltir.
            return [];
        }
    }

    private void Save(List<InstallRecord> installs)
    {
        // Write to a temporary file and move it over, so a crash never leaves half a file.
        string temp = _path + ".tmp";
        File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(installs));
        File.Move(temp, _path, overwrite: true);
    }
}
