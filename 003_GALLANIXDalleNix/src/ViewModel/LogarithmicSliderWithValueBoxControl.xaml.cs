/*
 * Maps an integer value to its base-10 logarithm and back again.
 */
using System;
using System.Windows.Data;

namespace GALLANIX.DalleNix.ViewModel
{
    public class LogScaleConverter : IValueConverter
    {

        #region IValueConverter Members

        public object Convert(
            object value,
            Type targetType,
            object parameter,
            System.Globalization.CultureInfo culture)
        {
            string val = value.ToString();
            if (string.IsNullOrWhiteSpace(val))
            {
                return null;
            }

            // Int32.Parse throws on non-integer text such as "2.5"; "1000" gives 3 and "0" gives
            // negative infinity.
            var result = Math.Log10(Int32.Parse(val));
            return result;
        }

        public object ConvertBack(
            object value,
            Type targetType,
            object parameter,
            System.Globalization.CultureInfo culture)
        {
            // The value must be a boxed double, and the result is truncated rather than rounded:
            // 2.5 gives about 316.2, returned as 316.
            return (int)System.Math.Pow(10, (double)value);
        }

        #endregion
    }

}
