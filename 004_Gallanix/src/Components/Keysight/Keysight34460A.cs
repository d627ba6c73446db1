/*
 * Polls a digital multimeter over a VISA USB session and stores voltage, current, resistance and
 * capacitance readings in four named signals. The constructor opens the USB resource whose name
 * contains the configured address, registers the instance and creates the signals.
 * StartMeasurement launches a background loop that runs one scan at a time until TokenSource is
 * cancelled. Each scan measures only the quantities whose Enabled flags are set, and the flags are
 * read on every scan, so they can be changed while the loop runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Gallanix.Logging;
using SignalManagement;
using Caliburn.Micro;
using NationalInstruments.VisaNS;

namespace Gallanix.Components.Keysight
{
    /// <summary>
    /// VisaAddress selects the resource; the two ranges are sent with the parameterless voltage and
    /// current queries.
    /// </summary>
    public class KeySight34460AConfiguration
    {
        public string VisaAddress { get; set; }
        public double CurrentMeasurementRange { get; set; }
        public double VoltageMeasurementRange { get; set; }
    }

    public class KeySight34460A : ISignalSource, IHaveMeasurementMetadata
    {
        private readonly MessageBasedSession _session;
        private readonly KeySight34460AConfiguration _configuration;

        public bool IsMeasurementActive = false;
        public CancellationTokenSource TokenSource { get; set; }
        private CancellationToken Token { get; set; }

        public bool VoltageEnabled {get;set;}
        public bool CurrentEnabled { get; set; }
        public bool ResistanceEnabled { get; set; }
        public bool CapacityEnabled { get; set; }

        /// <summary>
        /// Shared by all instances; each constructor takes the current number for its name and then
        /// increments it, giving 34460A_1, 34460A_2 and so on.
        /// </summary>
        private static int DeviceIndex = 1;
        private static ILogger Logger = Gallanix.Logging.Logger<KeySight34460A>.Create();

        public double Voltage => _voltage.Value;
        public double Current => _current.Value;
        public double Resistance => _resistance.Value;
        public double Capacity => _capacity.Value;

        /// <summary>
        /// Pause after each enabled measurement.
        /// </summary>
        public int MilliSecondsBetweenMeasurements { get; set; } = 100;
        /// <summary>
        /// Pause at the end of every scan, even when no quantity is enabled.
        /// </summary>
        public int MilliSecondsBetweenScans { get; set; } = 1000;

        private Signal<double> _voltage;
        private Signal<double> _current;
        private Signal<double> _resistance;
        private Signal<double> _capacity;

        public KeySight34460A(KeySight34460AConfiguration configuration)
        {
            _configuration = configuration;

            Logger.Info($"Creating KeySight34460A: ", configuration);

            Name = $"34460A_{DeviceIndex}";
            DeviceIndex++;

            // Opens the first USB resource whose name contains VisaAddress; if there is none,
            // construction fails with ArgumentException.
            string visaAddress = ResourceManager.GetLocalManager().FindResources("USB?*").FirstOrDefault(n => n.Contains(_configuration.VisaAddress));

            if (visaAddress != null)
            {
                _session = new MessageBasedSession(visaAddress);
            }
            else
            {
                throw new ArgumentException(string.Format("VISA address {0} does not exist!", _configuration.VisaAddress));
            }

            IoC.Get<SignalManagement.ISignalManager>().RegisterSignalSource(this);

            _voltage = new Signal<double>(Name, "Voltage");
            _current = new Signal<double>(Name, "Current");
            _resistance = new Signal<double>(Name, "Resistance");
            _capacity = new Signal<double>(Name, "Capacity");
        }

        public void StartMeasurement()
        {

            try
            {
                TokenSource = new CancellationTokenSource();
                Token = TokenSource.Token;
                // The token is checked only between scans, so a cancellation takes effect after
                // the current scan and its pauses finish. An exception while starting the task is
                // swallowed by the catch below.
                Task.Run(() =>
                    {
                        while (!Token.IsCancellationRequested)
                        {
                            MeasurementTask();
                        }
                        return;
                    },
                    Token
                );
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// One scan. With voltage and current enabled and the default pauses, a scan takes 100 +
        /// 100 + 1000 = 1200 ms plus the instrument's own time.
        /// </summary>
        private void MeasurementTask()
        {
            if (VoltageEnabled)
            {
                _voltage.AddValue(MeasureVoltage());
                Thread.Sleep(MilliSecondsBetweenMeasurements);
            }
            if (CurrentEnabled)
            {
                _current.AddValue(MeasureCurrent());
                Thread.Sleep(MilliSecondsBetweenMeasurements);
            }
            if (ResistanceEnabled)
            {
                _resistance.AddValue(MeasureResistance());
                Thread.Sleep(MilliSecondsBetweenMeasurements);
            }
            if (CapacityEnabled)
            {
                _capacity.AddValue(MeasureCapacity());
                Thread.Sleep(MilliSecondsBetweenMeasurements);
            }
            Thread.Sleep(MilliSecondsBetweenScans);
        }

        /// <summary>
        /// As in the other measure methods, a failed query is logged and returns 0, and the scan
        /// stores that 0 as a reading.
        /// </summary>
        private double MeasureCapacity()
        {
            try
            {
                _session.Write("MEAS:CAP?");
                return double.Parse(_session.ReadString(), CultureInfo.InvariantCulture);
            }
            catch (Exception e)
            {
                Logger.Error(e, "MeasureCapacity");
            }

            return 0;
        }
        public double MeasureVoltage()
        {
            try
            {
                // Range is sent with one decimal; for example, 10 gives "MEAS:VOLT? 10.0".
                _session.Write("MEAS:VOLT? " + _configuration.VoltageMeasurementRange.ToString("F1", CultureInfo.InvariantCulture));
                return double.Parse(_session.ReadString(), CultureInfo.InvariantCulture);
            }
            catch (Exception e)
            {
                Logger.Error(e, "MeasureVoltage");
            }

            return 0;
        }

        /// <summary>
        /// Sends range and precision as given; for example, (10, 0.0001) gives "MEAS:VOLT? 10,
        /// 0.0001". The scan does not use this overload.
        /// </summary>
        public double MeasureVoltage(double range, double precision)
        {
            try
            {
                _session.Write("MEAS:VOLT? " + range.ToString(CultureInfo.InvariantCulture) + ", " + precision.ToString(CultureInfo.InvariantCulture));
                return double.Parse(_session.ReadString(), CultureInfo.InvariantCulture);
            }
            catch (Exception e)
            {
                Logger.Error(e, "MeasureVoltage");                
            }

            return 0;
        }
        public double MeasureCurrent()
        {
            try
            {
                // Range is sent with four decimals; for example, 0.1 gives "MEAS:CURR? 0.1000".
                _session.Write("MEAS:CURR? " + _configuration.CurrentMeasurementRange.ToString("F4", CultureInfo.InvariantCulture));

                return double.Parse(_session.ReadString(), CultureInfo.InvariantCulture);
            }
            catch (Exception e)
            {
                Logger.Error(e, "MeasureCurrent");
            }

            return 0;
        }

        public double MeasureResistance()
        {
            try
            {
                _session.Write("MEAS:RES?");
                return double.Parse(_session.ReadString(), CultureInfo.InvariantCulture);
            }
            catch (Exception e)
            {
                Logger.Error(e, "MeasureResistance");
            }

            return 0;
        }

        /// <summary>
        /// Yields the same four signal objects every time, since the constructor creates them once.
        /// </summary>
        public IEnumerable<ISignal> GetSignals()
        {
            yield return _voltage;
            yield return _current;
            yield return _resistance;
            yield return _capacity;
        }

        public string Name { get; }

        public IEnumerable<string> GetMetadata()
        {
            return new List<string>()
            {
                "VISA Address:\t" + _configuration.VisaAddress
            };
        }
    }
}
