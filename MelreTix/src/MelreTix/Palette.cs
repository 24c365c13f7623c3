using System.Drawing;

namespace MelreTix
{
    /// <summary>
    /// Programın koyu zemin üzerine düz kırmızı görünümü. İlerleme çubuğunun geçişi Red'den
    /// #FF1744'e gider.
    /// </summary>
    internal static class Palette
    {
        public static readonly Color Background = Color.FromArgb(30, 30, 30);
        public static readonly Color Track = Color.FromArgb(58, 58, 62);
        public static readonly Color Red = Color.FromArgb(213, 0, 0);
        public static readonly Color RedHover = Color.FromArgb(255, 23, 68);
        public static readonly Color RedDisabled = Color.FromArgb(110, 40, 44);
        public static readonly Color Ink = Color.FromArgb(240, 240, 240);
        public static readonly Color Muted = Color.FromArgb(160, 160, 166);
        public static readonly Color Faint = Color.FromArgb(96, 96, 102);
    }
}
