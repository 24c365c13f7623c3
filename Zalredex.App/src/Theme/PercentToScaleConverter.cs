using System.Globalization;
using System.Windows.Data;

namespace Zalredex.App.Theme;

/// <summary>
/// 0–100 ilerlemeyi 0–1 ölçek oranına çevirir; çubuk, içerik alanının tam genişliğine
/// oranlanarak genişler (sabit piksel olmadan).
/// </summary>
public sealed class PercentToScaleConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Any other value type, null included, counts as zero; an int is widened to double so the
        // result is always a double.
        var percent = value is int i ? i : value is double d ? d : 0;
        // Out-of-range input is clamped first, so 150 gives 1.0 and -20 gives 0.0; 37 gives 0.37.
        return Math.Clamp(percent, 0, 100) / 100.0;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException("İlerleme çubuğu tek yönlü bağlanıyor.");
}
