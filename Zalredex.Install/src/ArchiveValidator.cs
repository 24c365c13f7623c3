using System.IO.Compression;

namespace Zalredex.Install;

/// <summary>Arşiv denetiminin sonucu: engeller kurulumu durdurur.</summary>
public sealed class ArchiveInspection
{
  public bool IsSafe => !Blockers.Any();
  public IEnumerable<string> Blockers { get; init; } = [];
  /// <summary>Denetim uyarı üretmez; liste boş kalır.</summary>
  public IReadOnlyList<string> Warnings { get; } = [];
}

/// <summary>Arşivi açmadan, girdi listesine bakarak denetler.</summary>
public static class ArchiveValidator
{
  /// <summary>Dosya ZIP değilse <see cref="InvalidDataException"/> atar.</summary>
  public static ArchiveInspection Inspect(string zipPath)
  {
    using var zip = ZipFile.OpenRead(zipPath);
    // Mutlak ya da ".." içeren yollar oyun klasörü dışına çıkabilir (zip-slip).
    return new ArchiveInspection
    {
      Blockers = zip.Entries.Where(e => !FileApplier.IsSafeRelative(e.FullName))
          .Select(e => $"Oyun klasörü dışına çıkan yol: {e.FullName}").ToList(),
    };
  }
}
