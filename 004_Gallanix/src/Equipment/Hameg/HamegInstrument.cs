using Caliburn.Micro;
using Gallanix.Logging;
using SignalManagement;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;

namespace Gallanix.Equipment.Hameg
{
    /// <summary>
    /// What HMS8123 and HMS3010 share: SCPI lines over a serial port, command execution and the
    /// measurement loop, which repeats MeasureOnce until StopMeasurement.
    /// </summary>
    public abstract class HamegInstrument : ISignalSource, IHaveMeasurementMetadata
    {
        protected static readonly ILogger Logger = Logging.Logger<HamegInstrument>.Create();
        private readonly SerialPort _port;
        private readonly string _comPort;
        private CancellationTokenSource _tokenSource;

        protected HamegInstrument(string name, string comPort, string initSequence)
        {
            Logger.Info("Creating {0} on {1}", name, comPort);
            Name = name;
            _comPort = comPort;
            InitSequence = initSequence;
            _port = new SerialPort(comPort, 9600, Parity.None, 8, StopBits.One) { ReadTimeout = 1000, WriteTimeout = 1000 };
            _port.Open();
        }

        public string Name { get; }
        public string InitSequence { get; }
        public bool MeasurementRunning { get; private set; }

        /// <summary>
        /// Sends one line; a query (containing '?') returns the instrument's reply line, a command
        /// returns "". No reply within the timeout throws.
        /// </summary>
        public string ExecuteCommand(string command)
        {
            lock (_port)
            {
                _port.DiscardInBuffer();
                _port.WriteLine(command);
                return command.Contains("?") ? _port.ReadLine().Trim('\r', '\n', ' ') : "";
            }
        }

        public void StartMeasurement()
        {
            if (MeasurementRunning)
                return;
            MeasurementRunning = true;
            _tokenSource = new CancellationTokenSource();
            var token = _tokenSource.Token;
            Task.Run(() =>
            {
                while (!token.IsCancellationRequested)
                    MeasureOnce(token);
            });
        }

        public void StopMeasurement()
        {
            _tokenSource?.Cancel();
            MeasurementRunning = false;
        }

        protected abstract void MeasureOnce(CancellationToken token);

        /// <summary>
        /// Queries one reading into the signal; a failed or unreadable reply is logged and leaves
        /// the signal as it was.
        /// </summary>
        protected void Read(string query, Signal<double> signal)
        {
            try
            {
                signal.AddValue(double.Parse(ExecuteCommand(query), System.Globalization.CultureInfo.InvariantCulture));
            }
            catch (Exception e)
            {
                Logger.Error(e, $"{Name} {query}");
            }
        }

        public abstract IEnumerable<ISignal> GetSignals();

        public IEnumerable<string> GetMetadata()
        {
            return new List<string> { "COM Port:\t" + _comPort };
        }

        protected void Register()
        {
            IoC.Get<ISignalManager>().RegisterSignalSource(this);
        }
    }
}
