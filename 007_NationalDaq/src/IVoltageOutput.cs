/*
 * Abstraction for setting an output voltage with an adjustable offset.
 */
namespace NationalDaq
{
    public interface IVoltageOutput
    {
        void SetVoltage(double voltage);
        double VoltageOffset { set; get; }
    }
}
