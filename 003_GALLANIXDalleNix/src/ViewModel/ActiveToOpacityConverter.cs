/*
 * WPF value converter that maps a bool to an opacity, where true gives full opacity and false
 * gives half, and converting back is unsupported.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace GALLANIX.DalleNix.ViewModel;

public class ActiveToOpacityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // The unboxing cast throws on null or on a non-bool value. True returns the int 1 and
        // false returns the double 0.5, each boxed.
        return (bool)value ? 1 : 0.5;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
