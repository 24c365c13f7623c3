using Zalredex.Core;

namespace Zalredex.Install;

/// <summary>Bir kurulumun, kaldırmanın ya da geri almanın sonucu.</summary>
public sealed class InstallOutcome
{
  public bool Success { get; init; }
  public bool Cancelled { get; init; }
  public bool RolledBack { get; init; }
  /// <summary>Yeni kurulum başarısız oldu, ama önceki çeviri çoktan kaldırılmıştı.</summary>
  public bool PreviousRemoved { get; init; }
  public bool RequiresElevation { get; init; }
  public bool JournalUnavailable { get; init; }
  public string? Error { get; init; }
  public InstallRecord? Record { get; init; }
  public IReadOnlyList<string> Warnings { get; init; } = [];
  /// <summary>Kaldırmadan sonra boşalmayan, kurulumun açtığı klasörler (tam yollar).</summary>
  public IReadOnlyList<string> LeftoverDirectories { get; init; } = [];
}

/// <summary><see cref="FileApplier"/> sonucu.</summary>
public sealed class ApplyResult
{
  public bool Success { get; init; }
  public bool RolledBack { get; init; }
  public bool Cancelled { get; init; }
  public bool JournalUnavailable { get; init; }
  public int FilesWritten { get; init; }
  public int FilesBackedUp { get; init; }
  public string? Error { get; init; }
  public IReadOnlyList<string> RollbackFailures { get; init; } = [];
  /// <summary>Hedef köke göre yollar.</summary>
  public IReadOnlyList<string> LeftoverDirectories { get; init; } = [];
}

/// <summary>Geri alınamayan dosyalar ve boşalmayan klasörler, hedef köke göre.</summary>
public sealed record RollbackReport(IReadOnlyList<string> Failures, IReadOnlyList<string> LeftoverDirectories);
