namespace Zalredex.Install.Personal;

/// <summary>Kullanıcının bir önerisi: İngilizce kaynak metin ve kendi çevirisi.</summary>
public sealed record PersonalSuggestion(string SourceText, string Text);

/// <summary>Kurulumda kişisel yama durumu.</summary>
public enum PersonalPatchStatus
{
  NotApplied,
  Applied,
}

public sealed class PersonalPatchResult
{
  public bool Success { get; init; }
  public string? Error { get; init; }
  /// <summary>Oyun dosyalarında bulunan öneri sayısı.</summary>
  public int Applied { get; init; }
  public int FilesChanged { get; init; }
  /// <summary>Kaynak metni hiçbir İngilizce dosyada bulunmayan öneri sayısı.</summary>
  public int NotFound { get; init; }
  public IReadOnlyList<string> Warnings { get; init; } = [];
}
