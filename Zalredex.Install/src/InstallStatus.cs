namespace Zalredex.Install;

/// <summary>Kurulumun aşaması; <see cref="InstallEngine"/> bu sırayla bildirir.</summary>
public enum InstallStage
{
  Preparing,
  Downloading,
  Verifying,
  Applying,
  Finishing,
  Done,
}

/// <summary>Kurulum ilerlemesinin bir anı.</summary>
public sealed class InstallStatus
{
  public InstallStage Stage { get; init; }
  public string? Message { get; init; }
  /// <summary>Yalnızca indirme aşamasında dolu.</summary>
  public DownloadProgress? Download { get; init; }
  /// <summary>Uygulanan dosyaların oranı, 0–1.</summary>
  public double? ApplyProgress { get; init; }
}

/// <summary>Arşiv indirmesinin ilerlemesi; boyut bilinmiyorsa yüzde ve kalan süre yoktur.</summary>
public sealed record DownloadProgress(long BytesReceived, long? TotalBytes, double BytesPerSecond, TimeSpan? Remaining)
{
  /// <summary>0–100.</summary>
  public double? Percent => TotalBytes is > 0 ? Math.Min(100.0, BytesReceived * 100.0 / TotalBytes.Value) : null;
}
