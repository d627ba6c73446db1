/*
 * Drives one analog output channel through a DAQmx task created once in the constructor, and
 * writes each requested voltage immediately with the offset added.
 */
using NationalInstruments.DAQmx;
using Task = NationalInstruments.DAQmx.Task;

namespace NationalDaq
{
    // ReSharper disable once InconsistentNaming
    public class DaqVoltageOutput : IVoltageOutput
    {
        private Task _analogOutTask;
        private AnalogSingleChannelWriter _analogWriter;
        private readonly string _analogOutChannelName;
        private double _voltage;

        public double VoltageOffset { get; set; }


        public DaqVoltageOutput(string analogOutChannelName)
        {
            _analogOutChannelName = analogOutChannelName;
            _analogOutTask = new Task();
            // The channel's configured range is 0 to 10 volts.
            _analogOutTask.AOChannels.CreateVoltageChannel(_analogOutChannelName, "aoChannel", 0.0, 10.0, AOVoltageUnits.Volts);
            _analogWriter = new AnalogSingleChannelWriter(_analogOutTask.Stream);
        }

        public void Init() { }

        public void SetVoltage(double voltage)
        {
            if (_analogOutTask != null)
            {
                // Requests at or below 0.0001, negatives included, write exactly 0 and skip the
                // offset: with offset 0.5, SetVoltage(2) writes 2.5 but SetVoltage(0) writes 0.
                if (voltage > 0.0001)
                {
                    // Passing true auto-starts the task for this write.
                    _analogWriter.WriteSingleSample(true, voltage + VoltageOffset);
                }
                else
                {
                    _analogWriter.WriteSingleSample(true, 0);
                }
                _voltage = voltage;
            }
        }

    }
}
