namespace Zalredex.Updater;

/// <summary>Güncelleme paketinin indirme ilerlemesi; boyut bilinmiyorsa yüzde yoktur.</summary>
public sealed record UpdateDownloadProgress(long BytesReceived, long? TotalBytes)
{
    public double? Percent => TotalBytes is > 0 ? Math.Min(100.0, BytesReceived * 100.0 / TotalBytes.Value) : null;
}
