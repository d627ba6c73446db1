/*
 * Abstraction for reading one analog value, from hardware or simulated.
 */
namespace NationalDaq
{
    public interface IAnalogMeasurement
    {
        double Sample();   
    }
}
