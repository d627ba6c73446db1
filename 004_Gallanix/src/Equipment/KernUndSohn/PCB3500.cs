using Caliburn.Micro;
using Gallanix.Logging;
using SignalManagement;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Text.RegularExpressions;

namespace Gallanix.Equipment.KernUndSohn
{
    /// <summary>
    /// Kern PCB 3500 scale on a serial port: "w" asks for the weight (a line such as "   12.34 g"),
    /// "t" tares. Weight asks on every get and keeps the answer in the signal "Weight".
    /// </summary>
    public class PCB3500 : ISignalSource, IHaveMeasurementMetadata, IDisposable
    {
        private static int DeviceIndex = 1;
        private static readonly ILogger Logger = Logging.Logger<PCB3500>.Create();
        private SerialPort _port;
        private readonly Signal<double> _weight;

        public PCB3500()
        {
            Name = $"PCB3500_{DeviceIndex}";
            DeviceIndex++;
            _weight = new Signal<double>(Name, "Weight");
        }

        public string Name { get; }

        public void Init(string comPort)
        {
            _port = new SerialPort(comPort, 9600, Parity.None, 8, StopBits.One) { NewLine = "\r\n", ReadTimeout = 1000, WriteTimeout = 1000 };
            _port.Open();
            IoC.Get<ISignalManager>().RegisterSignalSource(this);
        }

        /// <summary>
        /// A reply that does not come or holds no number is logged, and the last weight is returned.
        /// </summary>
        public double Weight
        {
            get
            {
                try
                {
                    string reply;
                    lock (_port)
                    {
                        _port.DiscardInBuffer();
                        _port.Write("w");
                        reply = _port.ReadLine();
                    }
                    var number = Regex.Match(reply.Replace(" ", ""), @"-?\d+(\.\d+)?");
                    _weight.AddValue(double.Parse(number.Value, CultureInfo.InvariantCulture));
                }
                catch (Exception e)
                {
                    Logger.Error(e, Name + " Weight");
                }
                return _weight.Value;
            }
        }

        public void TaraRequest()
        {
            lock (_port)
            {
                _port.Write("t");
            }
        }

        public IEnumerable<ISignal> GetSignals()
        {
            yield return _weight;
        }

        public IEnumerable<string> GetMetadata()
        {
            return new List<string> { "COM Port:\t" + _port?.PortName };
        }

        public void Dispose()
        {
            _port?.Close();
        }
    }
}
