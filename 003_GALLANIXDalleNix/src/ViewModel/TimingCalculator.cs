/*
 * Converts between clock ticks of a fixed frequency and micro- or nanoseconds, using the tick
 * period 1/frequency computed once in the constructor.
 */
using System;

namespace GALLANIX.DalleNix.ViewModel
{
    public class TimingCalculator
    {
        private uint _frequency;
        private double _tick;

        public TimingCalculator(uint frequency)
        {
            _frequency = frequency;
            _tick = 1.0 / _frequency;
        }

        public uint TicksToMicroSeconds(uint ticks)
        {
            return (uint)Math.Round((_tick * 1e6 * ticks));
        }

        /// <summary>
        /// The tick-to-time conversions round to the nearest value, but the reverse ones truncate
        /// toward zero: at 16 MHz, 4 ticks give 250 ns, while 100 ns gives 1.6, returned as 1 tick.
        /// </summary>
        public uint MicroSecondsToTicks(uint microSeconds)
        {
            return (uint)((microSeconds / _tick) / 1e6);
        }

        public uint TicksToNanoSeconds(uint ticks)
        {
            return (uint)Math.Round(ticks * _tick * 1e9);
        }

        public uint NanoSecondsToTicks(uint nanoSeconds)
        {
            return (uint)((nanoSeconds / _tick) / 1e9);
        } 
    }
}
