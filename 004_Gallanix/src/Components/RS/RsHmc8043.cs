/*
 * Controls a three-channel programmable DC power supply through the RsHmc804x driver and exposes
 * voltage and current per channel as six signals. The driver addresses one channel at a time
 * through Outputs.SelectedChannel. Every method therefore selects a channel before it reads or
 * writes a per-channel setting, and the selection stays wherever the last call left it.
 * StartMeasurement takes one reading pass and records a channel only when both that channel and
 * the master output are on, so callers repeat it to sample. The setters swallow driver errors, so
 * a failed write returns normally.
 */
using System;
using System.Collections.Generic;
using Gallanix.Logging;
using RohdeSchwarz.RsHmc804x;
using SignalManagement;
using Caliburn.Micro;

namespace Gallanix.Components.RS
{
    public class RsHmc8043Configuration
    {
        /// <summary>
        /// Both values go into the USB resource string that the constructor builds.
        /// </summary>
        public string SerialNumber { get; set; }
        public string PID { get; set; }
    }

    /// <summary>
    /// Rohde&amp;Schwarz HMC8043 Programmable DC Power Supply
    /// </summary>

    public class RsHmc8043: ISignalSource, IHaveMeasurementMetadata
    {
        private readonly RsHmc8043Configuration _configuration;
        private RsHmc804x device = null;
        /// <summary>
        /// Shared by all instances; each constructor takes the current number for its name and then
        /// increments it, giving RsHmc8043_1, RsHmc8043_2 and so on.
        /// </summary>
        private static int DeviceIndex = 1;
        private static ILogger Logger = Gallanix.Logging.Logger<RsHmc8043>.Create();

        private Signal<double> _voltageCH1;
        private Signal<double> _voltageCH2;
        private Signal<double> _voltageCH3;
        private Signal<double> _currentCH1;
        private Signal<double> _currentCH2;
        private Signal<double> _currentCH3;

        public double VoltageCH1 => _voltageCH1.Value;
        public double VoltageCH2 => _voltageCH2.Value;
        public double VoltageCH3 => _voltageCH3.Value;
        public double CurrentCH1 => _currentCH1.Value;
        public double CurrentCH2 => _currentCH2.Value;
        public double CurrentCH3 => _currentCH3.Value;

        /// <summary>
        /// Refreshed from the device on each StartMeasurement and set by the enable and disable
        /// methods.
        /// </summary>
        public bool IsCH1Checked { get; set; }
        public bool IsCH2Checked { get; set; }
        public bool IsCH3Checked { get; set; }
        public bool IsMasterEnabled { get; set; }

        public RsHmc8043(RsHmc8043Configuration configuration)
        {
            _configuration = configuration;

            Logger.Info($"Creating RsHmc8043: ", configuration);

            Name = $"RsHmc8043_{DeviceIndex}";
            DeviceIndex++;

            // The resource string has the form USB::0x0AAD::<PID>::<SerialNumber>::INSTR. The
            // driver opens the device here without a catch, so its errors surface from the
            // constructor.
            device = new RsHmc804x($"USB::0x0AAD::{_configuration.PID}::{_configuration.SerialNumber}::INSTR", true, true, "Simulate=False");
            IoC.Get<ISignalManager>().RegisterSignalSource(this);

            _voltageCH1 = new Signal<double>(Name, "VoltageCH1");
            _voltageCH2 = new Signal<double>(Name, "VoltageCH2");
            _voltageCH3 = new Signal<double>(Name, "VoltageCH3");
            _currentCH1 = new Signal<double>(Name, "CurrentCH1");
            _currentCH2 = new Signal<double>(Name, "CurrentCH2");
            _currentCH3 = new Signal<double>(Name, "CurrentCH3");
        }

        public void StartMeasurement()
        {
            try
            {
                // Master state is read once per pass and applies to all three channels.
                IsMasterEnabled = device.Outputs.MasterEnabled;

                // Selecting first makes ChannelOnlyEnabled and Measure refer to channel 1.
                device.Outputs.SelectedChannel = 1;
                IsCH1Checked = device.Outputs.ChannelOnlyEnabled;
                // A channel that is off, or any channel while master is off, gets no new value, so
                // its signal keeps its previous reading.
                if ((IsCH1Checked) && (IsMasterEnabled))
                {
                    _voltageCH1.AddValue(device.Outputs.Measure(MeasurementType.Voltage));
                    _currentCH1.AddValue(device.Outputs.Measure(MeasurementType.Current));
                }

                device.Outputs.SelectedChannel = 2;
                IsCH2Checked = device.Outputs.ChannelOnlyEnabled;
                if ((IsCH2Checked) && (IsMasterEnabled))
                {
                    _voltageCH2.AddValue(device.Outputs.Measure(MeasurementType.Voltage));
                    _currentCH2.AddValue(device.Outputs.Measure(MeasurementType.Current));
                }

                // After this pass the device is left with channel 3 selected.
                device.Outputs.SelectedChannel = 3;
                IsCH3Checked = device.Outputs.ChannelOnlyEnabled;
                if ((IsCH3Checked) && (IsMasterEnabled))
                {
                    _voltageCH3.AddValue(device.Outputs.Measure(MeasurementType.Voltage));
                    _currentCH3.AddValue(device.Outputs.Measure(MeasurementType.Current));
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// The channel is not range-checked, and any exception from the driver is swallowed.
        /// </summary>
        public void SetVoltage(int channel, double voltage)
        {
            try
            {
                device.Outputs.SelectedChannel = channel;
                device.Outputs.VoltageLevel = voltage;
            }
            catch { }
        }

        public void SetCurrent(int channel, double current)
        {
            try
            {
                device.Outputs.SelectedChannel = channel;
                device.Outputs.CurrentLimit = current;
            }
            catch { }
        }

        /// <summary>
        /// Only 1, 2 and 3 have an effect; other values do nothing. The flag is set before the
        /// device write, so if the write throws, the flag shows the channel as on while the device
        /// may not be.
        /// </summary>
        public void EnableChannel(int channel)
        {
            try
            {
                if (channel == 1)
                {
                    IsCH1Checked = true;
                    device.Outputs.SelectedChannel = channel;
                    device.Outputs.ChannelOnlyEnabled = IsCH1Checked;
                }

                if (channel == 2)
                {
                    IsCH2Checked = true;
                    device.Outputs.SelectedChannel = channel;
                    device.Outputs.ChannelOnlyEnabled = IsCH2Checked;
                }

                if (channel == 3)
                {
                    IsCH3Checked = true;
                    device.Outputs.SelectedChannel = channel;
                    device.Outputs.ChannelOnlyEnabled = IsCH3Checked;
                }
            }
            catch { }
        }

        /// <summary>
        /// Mirrors EnableChannel but clears the flag, which is likewise changed before the device
        /// write.
        /// </summary>
        public void DisableChannel(int channel)
        {
            try
            {
                if (channel == 1)
                {
                    IsCH1Checked = false;
                    device.Outputs.SelectedChannel = channel;
                    device.Outputs.ChannelOnlyEnabled = IsCH1Checked;
                }

                if (channel == 2)
                {
                    IsCH2Checked = false;
                    device.Outputs.SelectedChannel = channel;
                    device.Outputs.ChannelOnlyEnabled = IsCH2Checked;
                }

                if (channel == 3)
                {
                    IsCH3Checked = false;
                    device.Outputs.SelectedChannel = channel;
                    device.Outputs.ChannelOnlyEnabled = IsCH3Checked;
                }
            }
            catch { }
        }

        /// <summary>
        /// StartMeasurement records readings only while master is on, in addition to the channel.
        /// </summary>
        public void EnableMaster()
        {
            try
            {
                IsMasterEnabled = true;
                device.Outputs.MasterEnabled = true;
            }
            catch { }
        }

        public void DisableMaster()
        {
            try
            {
                IsMasterEnabled = false;
                device.Outputs.MasterEnabled = false;
            }
            catch { }
        }

        public string Name { get; }

        /// <summary>
        /// Order is voltages CH1 to CH3, then currents CH1 to CH3.
        /// </summary>
        public IEnumerable<ISignal> GetSignals()
        {
            yield return _voltageCH1;
            yield return _voltageCH2;
            yield return _voltageCH3;
            yield return _currentCH1;
            yield return _currentCH2;
            yield return _currentCH3;
        }

        public IEnumerable<string> GetMetadata()
        {
            return new List<string>()
            {
                "Serial Number:\t" + _configuration.SerialNumber
            };
        }
    }
}
