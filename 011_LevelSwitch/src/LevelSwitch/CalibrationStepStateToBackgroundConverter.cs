using System;
using System.Windows.Data;

namespace LevelSwitch
{
    public class CalibrationStepStateToBackgroundConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Value must be a boxed CalibrationStepState; anything else throws on unboxing.
            CalibrationStepState state = (CalibrationStepState)value;
            if (state == CalibrationStepState.Inactive)
                return System.Drawing.Brushes.DarkGray;
            else if (state == CalibrationStepState.Running)
                return System.Drawing.Brushes.Orange;
            else if (state == CalibrationStepState.Ready)
                return System.Drawing.Brushes.GreenYellow;
            else if (state == CalibrationStepState.Finished)
                return System.Drawing.Brushes.Green;
            else if (state == CalibrationStepState.TestOk)
                return System.Drawing.Brushes.LawnGreen;
            else if (state == CalibrationStepState.TestError)
                return System.Drawing.Brushes.Red;
            else
                return System.Drawing.Brushes.Pink;
        }

        /// <summary>
        /// Only state-to-colour conversion is supported; converting back throws.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
