/*
 * Hardware-free measurement whose every sample reads 0.
 */
namespace NationalDaq
{
    public class SimulatedAnalogMeasurement : IAnalogMeasurement
    {
        public double Sample()
        {
            return 0;
        }
    }
}
