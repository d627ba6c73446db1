/*
 * Converts between raw ADC digits and percent of full scale, where full scale is 1023 when the
 * sensor's software name is null or contains STM8, and 4095 otherwise.
 */
using System;
using GALLANIX.DalleNix.Model;

namespace GALLANIX.DalleNix.ViewModel
{
    public class DaltavexAdcCalculator
    {
        private readonly int _adcMaximumValue;

        public DaltavexAdcCalculator(int adcMaximumValue)
        {
            _adcMaximumValue = adcMaximumValue;
        }

        public static DaltavexAdcCalculator Create(DaltavexSensor sensor)
        {
            if (sensor.SoftwareName == null)
            {
                return new DaltavexAdcCalculator(1023);
            }

            if (sensor.SoftwareName.Contains("STM8"))
            {
                return new DaltavexAdcCalculator(1023);
            }

            return new DaltavexAdcCalculator(4095);
        }

        public int DigitsToPercent(int digits)
        {
            // Rounds to the nearest value: 512 digits at 1023 give 50.05, so 50.
            return (int)Math.Round(digits * 100.0 / _adcMaximumValue);
        }

        public int PercentToDigits(int percent)
        {
            // Truncates: 50 percent at 4095 gives 2047.5, so 2047.
            return (int)(_adcMaximumValue / 100.0 * percent);
        }
    }
}
