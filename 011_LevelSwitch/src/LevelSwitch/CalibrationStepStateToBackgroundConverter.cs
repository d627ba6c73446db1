/*
 * A WPF value converter that turns a CalibrationStepState into a fixed background brush, so each
 * step's state shows as a colour. It converts one way only.
 */
using System;
using System.Windows.Data;

namespace LevelSwitch
{
    public class CalibrationStepStateToBackgroundConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Unboxing throws if the bound value is null or is not this enum type.
            CalibrationStepState state = (CalibrationStepState)value;
            // A value outside the six named members, such as a cast integer, falls through to
            // Pink.
            if (state == CalibrationStepState.Inactive)
                return System.Windows.Media.Brushes.DarkGray;
            else if (state == CalibrationStepState.Running)
                return System.Windows.Media.Brushes.Orange;
            else if (state == CalibrationStepState.Ready)
                return System.Windows.Media.Brushes.GreenYellow;
            else if (state == CalibrationStepState.Finished)
                return System.Windows.Media.Brushes.Green;
            else if (state == CalibrationStepState.TestOk)
                return System.Windows.Media.Brushes.LawnGreen;
            else if (state == CalibrationStepState.TestError)
                return System.Windows.Media.Brushes.Red;
            else
                return System.Windows.Media.Brushes.Pink;
        }

        /// <summary>
        /// Converting a brush back to a state is not supported, so bindings must not push values to
        /// the source.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
