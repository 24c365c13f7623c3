using System.Text.Json;
using Zalredex.Core;

namespace Zalredex.Install.Personal;

/// <summary>
/// Kullanıcının kendi önerilerini (İngilizce kaynak metin → kendi metni) bir kurulumun Türkçe
/// dosyalarına uygular ve geri alır. Hangi dosyaların kurulduğunu ve İngilizce asıllarını kurulum
/// günlüğünden ve onun yedeklerinden bulur: öneri, İngilizce asılda hangi anahtarın metniyse
/// Türkçe dosyada o anahtara yazılır. Yamadan önceki Türkçe dosyalar kökte, günlüğün adını taşıyan
/// klasörde saklanır; geri alma onları yerine koyar.
/// </summary>
public sealed class PersonalPatchEngine
{
  private const string StateFileName = "patch.json";

  private readonly string _root;

  /// <param name="root">Yama kayıtlarının kökü; varsayılan program verisindeki "personal".</param>
  public PersonalPatchEngine(string? root = null)
  {
    _root = root ?? Path.Combine(AppConfig.AppDataDirectory, "personal");
  }

  /// <summary>Yama kaydı: yamalanan dosya, yamadan önceki kopyası ve yazılan içeriğin özeti.</summary>
  private sealed record PatchedFile(string Path, string Original, string Sha256);

  private sealed record Target(string RelativePath, string FullPath, string InstalledSha256,
      string EnglishPath, string? EnglishSha256, ILocalizationFormat Format);

  /// <summary>"backups" klasörünün yanındaki "personal" klasörü; null verilirse null (varsayılan kök).</summary>
  public static string? RootBesideBackups(string? backupRoot)
  {
    if (backupRoot is null) return null;
    var full = Path.GetFullPath(backupRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    return Path.Combine(Path.GetDirectoryName(full) ?? full, "personal");
  }

  /// <summary>Tamamlanmış kurulumda İngilizce aslı yedeklenmiş, desteklenen bir dosya var mı.</summary>
  public static bool IsSupported(string journalPath) =>
      InstallJournal.IsComplete(journalPath) && Targets(InstallJournal.Read(journalPath)).Count > 0;

  public PersonalPatchStatus GetStatus(string journalPath)
  {
    // Okunamayan bir kayıt da uygulanmış bir yamanın izidir.
    try { return LoadState(StateDirectory(journalPath)) is { Count: > 0 } ? PersonalPatchStatus.Applied : PersonalPatchStatus.NotApplied; }
    catch (JsonException) { return PersonalPatchStatus.Applied; }
  }

  public PersonalPatchResult Apply(string journalPath, IReadOnlyList<PersonalSuggestion> suggestions,
      IProgress<double>? progress, CancellationToken ct)
  {
    ArgumentNullException.ThrowIfNull(suggestions);
    if (!InstallJournal.IsComplete(journalPath))
      return Failed("Kurulum kaydı eksik ya da okunamıyor; önce çeviriyi yeniden kurun.");
    var targets = Targets(InstallJournal.Read(journalPath));
    if (targets.Count == 0)
      return Failed("Bu kurulumda kişisel yamanın uygulanabileceği bir dosya yok.");

    // Önceki yama önce geri alınır; öneriler her seferinde kurulan çeviriye uygulanır.
    var reverted = Revert(journalPath);
    if (!reverted.Success) return reverted;

    // Aynı kaynak metne birden çok öneri varsa sonuncusu geçerlidir.
    var wanted = new Dictionary<string, string>(StringComparer.Ordinal);
    foreach (var suggestion in suggestions)
      if (!string.IsNullOrWhiteSpace(suggestion.SourceText) && !string.IsNullOrEmpty(suggestion.Text))
        wanted[suggestion.SourceText] = suggestion.Text;

    var directory = StateDirectory(journalPath);
    var found = new HashSet<string>(StringComparer.Ordinal);
    var warnings = new List<string>();
    var patched = new List<PatchedFile>();
    try
    {
      for (var i = 0; i < targets.Count; i++)
      {
        ct.ThrowIfCancellationRequested();
        progress?.Report(i / (double)targets.Count);
        var target = targets[i];
        // Kurulumdan sonra değişen (ör. oyun güncellemesinin yazdığı) dosyaya dokunulmaz.
        if (!File.Exists(target.FullPath) || !SameHash(FileApplier.HashFile(target.FullPath), target.InstalledSha256))
        {
          warnings.Add($"{target.RelativePath}: dosya kurulumdan sonra değişmiş; atlandı.");
          continue;
        }
        if (!File.Exists(target.EnglishPath)
            || (target.EnglishSha256 is not null && !SameHash(FileApplier.HashFile(target.EnglishPath), target.EnglishSha256)))
        {
          warnings.Add($"{target.RelativePath}: İngilizce aslının yedeği bulunamadı; atlandı.");
          continue;
        }

        var index = target.Format.ReadIndex(File.ReadAllBytes(target.EnglishPath));
        var edits = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (source, text) in wanted)
        {
          if (!index.TryGetValue(source, out var keys)) continue;
          found.Add(source);
          foreach (var key in keys) edits[key] = text;
        }
        if (edits.Count == 0) continue;

        var turkish = File.ReadAllBytes(target.FullPath);
        var (output, _) = target.Format.Apply(turkish, edits);
        if (output is null) continue;

        // Önce yamasız Türkçe dosya saklanıp kayda geçer, sonra yamalı dosya tek adımda yerine konur.
        Directory.CreateDirectory(directory);
        var original = Path.Combine(directory, $"{patched.Count}.orig");
        File.WriteAllBytes(original, turkish);
        patched.Add(new PatchedFile(target.FullPath, original, Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(output))));
        SaveState(directory, patched);
        var temp = target.FullPath + ".zalredex-yama";
        File.WriteAllBytes(temp, output);
        File.Move(temp, target.FullPath, overwrite: true);
      }
    }
    catch (OperationCanceledException)
    {
      Revert(journalPath);
      return Failed("Kişisel yama iptal edildi; dosyalar önceki hâline döndü.");
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
    {
      var undo = Revert(journalPath);
      return Failed($"Kişisel yama uygulanamadı: {ex.Message}" + (undo.Success ? " Yapılan değişiklikler geri alındı." : ""));
    }

    progress?.Report(1);
    return new PersonalPatchResult
    {
      Success = true,
      Applied = found.Count,
      FilesChanged = patched.Count,
      NotFound = wanted.Count - found.Count,
      Warnings = warnings,
    };
  }

  /// <summary>Yamalanan dosyaları yamadan önceki hâline döndürür; yama yoksa başarılı sayılır.</summary>
  public PersonalPatchResult Revert(string journalPath)
  {
    var directory = StateDirectory(journalPath);
    List<PatchedFile>? state;
    try { state = LoadState(directory); }
    catch (JsonException) { return Failed("Kişisel yama kaydı okunamadı; yama geri alınamadı."); }
    if (state is null) return new PersonalPatchResult { Success = true };

    var warnings = new List<string>();
    var restored = 0;
    try
    {
      foreach (var file in state)
      {
        var current = File.Exists(file.Path) ? FileApplier.HashFile(file.Path) : null;
        if (current is not null && SameHash(current, file.Sha256))
        {
          File.Copy(file.Original, file.Path, overwrite: true);
          restored++;
        }
        // Yamalı içerik yazılmadan kesilmişse dosya zaten yamasızdır; başka bir içerik ise
        // yamadan sonra değişmiştir ve olduğu gibi kalır.
        else if (current is null || !SameHash(current, FileApplier.HashFile(file.Original)))
          warnings.Add($"{Path.GetFileName(file.Path)}: yamadan sonra değişmiş; olduğu gibi bırakıldı.");
      }
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
    {
      return Failed($"Kişisel yama geri alınamadı: {ex.Message} Oyunu kapatıp tekrar deneyin.");
    }

    try { Directory.Delete(directory, recursive: true); }
    catch (IOException) { }
    catch (UnauthorizedAccessException) { }
    return new PersonalPatchResult { Success = true, FilesChanged = restored, Warnings = warnings };
  }

  /// <summary>Günlükte yazılan, İngilizce aslı yedeklenmiş ve bir biçimin işlediği dosyalar.</summary>
  private static List<Target> Targets(IReadOnlyList<JournalEntry> entries)
  {
    var root = entries.FirstOrDefault(e => e.Operation == "begin")?.TargetRoot;
    if (root is null) return [];
    var backups = new Dictionary<string, JournalEntry>(StringComparer.OrdinalIgnoreCase);
    foreach (var entry in entries)
      if (entry.Operation == "backup" && entry.RelativePath is not null && entry.BackupPath is not null)
        backups.TryAdd(entry.RelativePath, entry);

    var writes = new Dictionary<string, JournalEntry>(StringComparer.OrdinalIgnoreCase);
    foreach (var entry in entries)
      if (entry.Operation == "write" && entry.RelativePath is not null && entry.Sha256 is not null)
        writes[entry.RelativePath] = entry;

    var targets = new List<Target>();
    foreach (var (relative, write) in writes)
    {
      var full = Path.Combine(root, relative);
      if (LocalizationFormats.For(relative) is not { } format
          || !backups.TryGetValue(relative, out var backup)
          || !FileApplier.IsSafeRelative(relative) || !FileApplier.IsInside(root, full))
        continue;
      targets.Add(new Target(relative, full, write.Sha256!, backup.BackupPath!, backup.BackupSha256, format));
    }
    return targets;
  }

  private string StateDirectory(string journalPath) =>
      Path.Combine(_root, Path.GetFileNameWithoutExtension(journalPath));

  private static List<PatchedFile>? LoadState(string directory)
  {
    var path = Path.Combine(directory, StateFileName);
    return File.Exists(path) ? JsonSerializer.Deserialize<List<PatchedFile>>(File.ReadAllBytes(path)) : null;
  }

  private static void SaveState(string directory, List<PatchedFile> state) =>
      File.WriteAllBytes(Path.Combine(directory, StateFileName), JsonSerializer.SerializeToUtf8Bytes(state));

  private static bool SameHash(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

  private static PersonalPatchResult Failed(string error) => new() { Success = false, Error = error };
}
