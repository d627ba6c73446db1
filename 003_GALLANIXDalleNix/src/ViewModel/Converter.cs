/*
 * WPF value converters for view bindings. Two of them turn a value into visible or hidden, one
 * from a null test and one from a bool. They throw on ConvertBack, so they only suit one-way
 * bindings. IntConverter shows a bound value as text and turns edited text back into an int. While
 * the text is incomplete or invalid, it leaves the source unchanged.
 */
using GALLANIX.DalleNix.Model;
using System;
using System.Windows;
using System.Windows.Data;

namespace GALLANIX.DalleNix.ViewModel
{
    public class NullToVisiblityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Hidden, unlike Collapsed, keeps the element's layout space, so the surrounding
            // layout does not shift when the value appears.
            if (value == null)
            {
                return Visibility.Hidden;
            }
            else
            {
                return Visibility.Visible;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public class BoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The value must be a boxed bool, because unboxing null or another type throws instead
            // of returning a visibility.
            if ((bool)value)
            {
                return Visibility.Visible;
            }
            else
            {
                return Visibility.Hidden;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }


    public class IntConverter : IValueConverter
    {

        #region IValueConverter Members

        public System.Object Convert(System.Object value, System.Type targetType, System.Object parameter, System.Globalization.CultureInfo culture)
        {
            // Returning Binding.DoNothing for null leaves the target's current text in place
            // rather than clearing it.
            if (value != null)
                return value.ToString();
            else
                return Binding.DoNothing;
        }

        public System.Object ConvertBack(System.Object value, System.Type targetType, System.Object parameter, System.Globalization.CultureInfo culture)
        {
            string digitList = value as string;

            // A non-string value is handed back unchanged so the binding can try its own
            // conversion.
            if (digitList == null)
                return value;

            // An emptied text box writes 0 to the source instead of leaving the previous number.
            if (digitList.Equals(string.Empty))
                return 0;

            if (!string.IsNullOrEmpty(digitList))
            {
                // Partial input such as "12." or "-0" returns DoNothing, so the source keeps its
                // last value while the user is still typing.
                if (digitList.EndsWith(".") || digitList.Equals("-0"))
                {
                    return Binding.DoNothing;
                }

                int number;
                // "42" becomes 42. Text such as "abc", "-" or a number outside the int range fails
                // the parse and leaves the source untouched.
                if (int.TryParse(digitList, out number))
                {
                    return number;
                }
                else
                {
                    return Binding.DoNothing;
                }
            }

            return Binding.DoNothing;
        }

        #endregion
    }
}
