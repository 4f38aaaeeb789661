using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace LorraVia.UI;

/// <summary>
/// Half the element's height, so a control with fully rounded ends comes
/// out as a true pill at any height.
/// </summary>
public sealed class CapsuleRadius : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter,
        CultureInfo culture)
    {
        // 0 on the first layout pass, before the element has a size of its own.
        double height = value is double h && h > 0 ? h : 0;
        // A 30-high element gets a radius of 15; a height of 0 gives square corners until layout
        // supplies the real height.
        return new CornerRadius(height / 2);
    }

    public object ConvertBack(object value, Type targetType, object parameter,
        CultureInfo culture) => throw new NotSupportedException();
}
