/*
 * Hardware-free voltage output that prints each requested voltage to the console and ignores the
 * offset. GetVoltage always returns 0.
 */
using System;

namespace NationalDaq
{
    public class SimulatedVoltageOutput : IVoltageOutput
    {
        public void SetVoltage(double voltage)
        {
            Console.WriteLine(voltage);
        }

        public double GetVoltage()
        {
            return 0;
        }

        public double VoltageOffset { get; set; }
    }
}
