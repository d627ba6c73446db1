/*
 * Drives a single-output bench supply over a serial port. The constructor opens the port at 9600
 * baud 8N1, reads both setpoints back from the device, creates the VOUT and IOUT signals,
 * registers with the signal manager and then starts the polling loop. Setters cache the value and
 * send a command, while getters return the cache without asking the device. Command and Query both
 * lock the port, so the loop and the setters never interleave bytes on the line.
 */
using Caliburn.Micro;
using Gallanix.Logging;
using SignalManagement;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Gallanix.Equipment.Korad
{
    /// <summary>
    /// Single-output supply on a serial port. Commands carry no terminator (VSET1:12.00, ISET1:1.000,
    /// OUT1/OUT0) and need a pause after them; a query (VSET1?, VOUT1?) is answered by five
    /// characters. Output voltage and current are polled every 500 ms into VOUT and IOUT.
    /// </summary>
    public class KA3005P : ISignalSource, IHaveMeasurementMetadata
    {
        /// <summary>
        /// Shared by all instances and bumped on each construction, so the first supply is named
        /// KA3005P_1 and the second KA3005P_2.
        /// </summary>
        private static int DeviceIndex = 1;
        private static readonly ILogger Logger = Logging.Logger<KA3005P>.Create();
        private readonly KA3005PConfiguration _configuration;
        private readonly SerialPort _port;
        private readonly Signal<double> _actualVoltage;
        private readonly Signal<double> _actualCurrent;
        private double _voltageSetpoint;
        private double _currentSetpoint;
        private bool _output;

        public KA3005P(KA3005PConfiguration configuration)
        {
            _configuration = configuration;
            Logger.Info("Creating KA3005P: {0}", configuration);
            Name = $"KA3005P_{DeviceIndex}";
            DeviceIndex++;
            // With these timeouts a silent supply makes ReadChar throw TimeoutException. During
            // construction that ends the constructor; in the loop it is only logged.
            _port = new SerialPort(configuration.ComPort, 9600, Parity.None, 8, StopBits.One) { ReadTimeout = 500, WriteTimeout = 500 };
            _port.Open();
            _voltageSetpoint = Query("VSET1?");
            _currentSetpoint = Query("ISET1?");
            _actualVoltage = new Signal<double>(Name, "VOUT");
            _actualCurrent = new Signal<double>(Name, "IOUT");
            IoC.Get<ISignalManager>().RegisterSignalSource(this);
            Task.Factory.StartNew(IOTask);
        }

        public string Name { get; }

        public bool Output
        {
            get => _output;
            set
            {
                _output = value;
                Command(value ? "OUT1" : "OUT0");
            }
        }

        public double VoltageSetpoint
        {
            get => _voltageSetpoint;
            set
            {
                _voltageSetpoint = value;
                // Two integer digits and two decimals in the invariant culture: 5.5 becomes
                // VSET1:05.50 and 1.5 as a current becomes ISET1:1.500, with a point even where
                // the locale uses a comma.
                Command("VSET1:" + value.ToString("00.00", CultureInfo.InvariantCulture));
            }
        }

        public double CurrentSetpoint
        {
            get => _currentSetpoint;
            set
            {
                _currentSetpoint = value;
                Command("ISET1:" + value.ToString("0.000", CultureInfo.InvariantCulture));
            }
        }

        public double ActualVoltage => _actualVoltage.Value;

        private void IOTask()
        {
            while (true)
            {
                try
                {
                    // Each query takes the lock separately, so a setter's command can slip in
                    // between them. If the voltage query throws, the current query is skipped that
                    // round.
                    _actualVoltage.AddValue(Query("VOUT1?"));
                    _actualCurrent.AddValue(Query("IOUT1?"));
                }
                catch (Exception e)
                {
                    Logger.Error(e, Name);
                }
                Thread.Sleep(500);
            }
        }

        private void Command(string command)
        {
            lock (_port)
            {
                _port.Write(command);
                Thread.Sleep(50);
            }
        }

        private double Query(string query)
        {
            lock (_port)
            {
                // Dropping leftover input keeps bytes from an earlier, timed-out reply from being
                // read as the start of this one.
                _port.DiscardInBuffer();
                _port.Write(query);
                var reply = new StringBuilder();
                // Exactly five characters are read, so "12.00" parses to 12.0. Anything after them
                // is thrown away by the next Query's discard.
                while (reply.Length < 5)
                    reply.Append((char)_port.ReadChar());
                return double.Parse(reply.ToString(), CultureInfo.InvariantCulture);
            }
        }

        public IEnumerable<ISignal> GetSignals()
        {
            yield return _actualVoltage;
            yield return _actualCurrent;
        }

        public IEnumerable<string> GetMetadata()
        {
            return new List<string> { "COM Port:\t" + _configuration.ComPort };
        }
    }
}
