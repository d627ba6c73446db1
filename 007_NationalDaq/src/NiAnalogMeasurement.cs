/*
 * Reads single voltage samples from one analog input channel through a DAQmx task built in the
 * constructor. The terminal configuration comes from a local enum that is mapped onto the DAQmx
 * one. Read failures are returned as NaN rather than thrown.
 */
using System;
using NationalInstruments.DAQmx;

namespace NationalDaq
{
    public enum AnalogTerminalConfiguration
    {
        Nrse, Rse, Differential
    }

    public class NiAnalogMeasurement : IAnalogMeasurement
    {

        private Task _analogInTask;
        private AnalogSingleChannelReader _analogReader;
        private string _channelName = "";

        public NiAnalogMeasurement(string channelName, AnalogTerminalConfiguration terminalConfiguration = AnalogTerminalConfiguration.Rse)
        {
            _analogInTask = new Task();
            // Each enum value maps to the DAQmx configuration of the same name, and every branch
            // uses a 0 to 10 volt range.
            if (terminalConfiguration == AnalogTerminalConfiguration.Nrse)
            {
                _analogInTask.AIChannels.CreateVoltageChannel(channelName, "aiChannel", AITerminalConfiguration.Nrse, 0.0, 10.0, AIVoltageUnits.Volts);
            }
            if (terminalConfiguration == AnalogTerminalConfiguration.Rse)
            {
                _analogInTask.AIChannels.CreateVoltageChannel(channelName, "aiChannel", AITerminalConfiguration.Rse, 0.0, 10.0, AIVoltageUnits.Volts);
            }
            if (terminalConfiguration == AnalogTerminalConfiguration.Differential)
            {
                _analogInTask.AIChannels.CreateVoltageChannel(channelName, "aiChannel", AITerminalConfiguration.Differential, 0.0, 10.0, AIVoltageUnits.Volts);
            }

            _analogReader = new AnalogSingleChannelReader(_analogInTask.Stream);
        }


        public double Sample()
        {
            // Locking on the reader serializes concurrent Sample calls on one instance.
            lock (_analogReader)
            {
                double ret = 0.0;
                try
                {
                    ret = _analogReader.ReadSingleSample();
                }
                catch (Exception)
                {
                    // Any read exception becomes NaN, so callers detect a failure with
                    // double.IsNaN rather than by catching.
                    ret = double.NaN;
                }

                return ret;
            }
        }
    }
}
