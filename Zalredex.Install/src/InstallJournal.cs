using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zalredex.Install;

/// <summary>
/// Kurulum günlüğünün bir satırı. İşlemler: "begin", "backup", "mkdir", "write", "commit".
/// </summary>
public sealed class JournalEntry
{
  public string Operation { get; init; } = "";
  public string? RelativePath { get; init; }
  public string? BackupPath { get; init; }
  public string? BackupSha256 { get; init; }
  public string? Sha256 { get; init; }
  public string? TargetRoot { get; init; }
  public int? SteamAppId { get; init; }
  public int? TranslationId { get; init; }
  public int? Revision { get; init; }
}

/// <summary>
/// Kurulum sürerken yazılan, yalnızca sona eklenen JSON satırları günlüğü. Her satır yazılır
/// yazılmaz diske indirilir; dosya açıkken de <see cref="Read"/> ile okunabilir, böylece yarıda
/// kalan bir kurulum günlüğüne göre geri alınabilir.
/// </summary>
public sealed class InstallJournal : IDisposable
{
  private static readonly JsonSerializerOptions Json = new()
  {
    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
  };

  private readonly FileStream _stream;
  private readonly List<JournalEntry> _entries = [];
  private bool _disposed;

  private InstallJournal(string path, FileStream stream)
  {
    Path = path;
    _stream = stream;
  }

  public string Path { get; }

  /// <summary>Bu oturumda yazılan kayıtlar; kapatıldıktan sonra da okunur.</summary>
  public IReadOnlyList<JournalEntry> Entries => _entries;

  public static InstallJournal Create(string path, int translationId, int steamAppId, string targetRoot,
      int revision)
  {
    Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path))!);
    // Okuyucular (geri alma) dosya açıkken okuyabilir ve silebilir.
    var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read | FileShare.Delete);
    var journal = new InstallJournal(path, stream);
    journal.Append(new JournalEntry
    {
      Operation = "begin",
      TargetRoot = System.IO.Path.GetFullPath(targetRoot),
      SteamAppId = steamAppId,
      TranslationId = translationId,
      Revision = revision,
    });
    return journal;
  }

  public void RecordBackup(string relativePath, string backupPath, string sha256) =>
      Append(new JournalEntry { Operation = "backup", RelativePath = relativePath, BackupPath = backupPath, BackupSha256 = sha256 });

  public void RecordDirectory(string relativePath) =>
      Append(new JournalEntry { Operation = "mkdir", RelativePath = relativePath });

  public void RecordWrite(string relativePath, string sha256) =>
      Append(new JournalEntry { Operation = "write", RelativePath = relativePath, Sha256 = sha256 });

  /// <summary>Kurulumun tamamlandığını yazar; <see cref="IsComplete"/> bunu arar.</summary>
  public void Commit() => Append(new JournalEntry { Operation = "commit" });

  private void Append(JournalEntry entry)
  {
    ObjectDisposedException.ThrowIf(_disposed, this);
    var line = JsonSerializer.SerializeToUtf8Bytes(entry, Json);
    _stream.Write(line);
    _stream.WriteByte((byte)'\n');
    // Satır, sonraki adım başlamadan diske iner.
    _stream.Flush(flushToDisk: true);
    _entries.Add(entry);
  }

  public void Dispose()
  {
    if (_disposed) return;
    _disposed = true;
    _stream.Dispose();
  }

  /// <summary>
  /// Günlüğü okur. Dosya yoksa ya da okunamıyorsa boş liste döner. Yazma sırasında kesilmiş son
  /// satır yok sayılır.
  /// </summary>
  public static IReadOnlyList<JournalEntry> Read(string path) => TryRead(path) ?? [];

  /// <summary>"commit" kaydı olan günlük tamamlanmış bir kurulumdur.</summary>
  public static bool IsComplete(string path) => Read(path).Any(e => e.Operation == "commit");

  /// <summary>Dosya var ama açılamıyor ya da içindeki bir satır çözülemiyor.</summary>
  public static bool IsUnreadable(string path) => File.Exists(path) && TryRead(path) is null;

  /// <summary>Okunamayan günlükte null; eksik dosyada boş liste.</summary>
  private static List<JournalEntry>? TryRead(string path)
  {
    byte[] bytes;
    try
    {
      // Yazan taraf açık tutarken de okunabilmesi için ReadWrite|Delete paylaşımı.
      using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
          FileShare.ReadWrite | FileShare.Delete);
      using var copy = new MemoryStream();
      stream.CopyTo(copy);
      bytes = copy.ToArray();
    }
    catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
    {
      return [];
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException
        or NotSupportedException)
    {
      return null;
    }

    var entries = new List<JournalEntry>();
    var lines = Encoding.UTF8.GetString(bytes).Split('\n');
    for (var i = 0; i < lines.Length; i++)
    {
      if (string.IsNullOrWhiteSpace(lines[i])) continue;
      try
      {
        var entry = JsonSerializer.Deserialize<JournalEntry>(lines[i], Json);
        if (entry is null || entry.Operation.Length == 0) return null;
        entries.Add(entry);
      }
      catch (JsonException)
      {
        // Satır sonu olmayan son satır yazılırken kesilmiştir; öncesi geçerlidir.
        if (i == lines.Length - 1) break;
        return null;
      }
    }
    return entries;
  }
}
