using System.IO.Compression;

namespace Zalredex.Install;

/// <summary>Arşiv denetiminin sonucu: engeller kurulumu durdurur, uyarılar kullanıcıya sorulur.</summary>
public sealed class ArchiveInspection
{
  public bool IsSafe => !Blockers.Any();
  public IEnumerable<string> Blockers { get; init; } = [];
  public IReadOnlyList<string> Warnings { get; init; } = [];
}

/// <summary>Arşivi açmadan, girdi listesine bakarak denetler.</summary>
public static class ArchiveValidator
{
  private const long MaxEntryBytes = 2L * 1024 * 1024 * 1024;
  private const long MaxTotalBytes = 4L * 1024 * 1024 * 1024;

  /// <summary>Çeviri arşivinde beklenmeyen, çalıştırılabilir dosya türleri.</summary>
  private static readonly HashSet<string> Executables = new(StringComparer.OrdinalIgnoreCase)
  {
    ".exe", ".dll", ".bat", ".cmd", ".com", ".scr", ".ps1", ".vbs", ".msi", ".lnk",
  };

  /// <summary>Dosya ZIP değilse <see cref="InvalidDataException"/> atar.</summary>
  public static ArchiveInspection Inspect(string zipPath)
  {
    var blockers = new List<string>();
    var warnings = new List<string>();
    using var zip = ZipFile.OpenRead(zipPath);
    long total = 0;
    var files = 0;
    foreach (var entry in zip.Entries)
    {
      var name = entry.FullName;
      var isDirectory = name.EndsWith('/') || name.EndsWith('\\');
      // Oyun klasörü dışına çıkabilecek yollar (zip-slip).
      if (Path.IsPathRooted(name) || name.StartsWith('/') || name.StartsWith('\\') || name.Contains(':'))
        blockers.Add($"Mutlak yol: {name}");
      else if (name.Split('/', '\\').Any(part => part == ".."))
        blockers.Add($"Üst klasöre çıkan yol: {name}");
      if (isDirectory) continue;

      files++;
      total += entry.Length;
      if (entry.Length > MaxEntryBytes)
        blockers.Add($"Çok büyük dosya: {name}");
      if (Executables.Contains(Path.GetExtension(name)))
        warnings.Add($"Çalıştırılabilir dosya içeriyor: {name}");
    }
    if (files == 0) blockers.Add("Arşivde kurulacak dosya yok.");
    if (total > MaxTotalBytes) blockers.Add("Arşiv açıldığında 4 GB'tan büyük.");
    return new ArchiveInspection { Blockers = blockers, Warnings = warnings };
  }
}
