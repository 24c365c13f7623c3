namespace Zalredex.App.Services;

/// <summary>Ortak odaklar: katalog, site duyuruları, kendi talepleri.</summary>
[Flags]
public enum LiveArea
{
    /// <summary>
    /// Values are powers of two so a view can combine areas, e.g. Catalog | News = 3.
    /// </summary>
    None = 0,
    Catalog = 1,
    News = 2,
    Requests = 4,
}

/// <summary>Pencerenin görünürlük ve odak durumu.</summary>
public enum WindowActivity
{
    /// <summary>Görünür ve uygulama odaklı.</summary>
    Active,

    /// <summary>Görünür fakat başka pencere odaklı.</summary>
    Background,

    /// <summary>Simge durumunda veya gizli.</summary>
    Hidden,
}

/// <summary>
/// Paylaşılan sayfa yenileme sözleşmesi: sayfa eskimiş olarak işaretlenebilir
/// ve sessizce yeniden yüklenebilir.
/// </summary>
public interface IRefreshableView
{
    LiveArea Areas { get; }

    void MarkStale();

    Task RefreshQuietlyAsync();
}
