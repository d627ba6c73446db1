/*
 * Returns each input minus the one before it. The first call subtracts 0, so an input of 5 returns
 * 5.
 */
namespace PelveVo
{
    public class Differential
    {
        private double _lastValue;

        public double Calculate(double value)
        {
            double diff = value - _lastValue;
            _lastValue = value;
            return diff;
        }
    }
}
