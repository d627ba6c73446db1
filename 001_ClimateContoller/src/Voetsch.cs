/*
 * Polls a chamber over a serial port on a background task. It sends the read command I, prefixed
 * with $ and the bus address, and parses four space-separated numbers into desired and actual
 * temperature and humidity. Each full reading updates the properties and is appended to four named
 * signals. GetMetadata reports the current port name and baud rate. Execute holds a lock around
 * each write-and-read pair, so the polling task and Test do not interleave on the port. The caller
 * supplies the port; only Test opens one itself.
 */
using Gallanix.Logging;
using SignalManagement;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;

namespace ClimateContoller
{
    public class Voetsch: ISignalSource, IClimateChamber, IHaveMeasurementMetadata
    {
        static ILogger Logger = Gallanix.Logging.Logger<Voetsch>.Create();

        private ISignal _desiredTemperature;
        private ISignal _actualTemperature;
        private ISignal _desiredHumidty;
        private ISignal _actualHumidtiy;

        public SerialPort SerialPort { get; private set; }

        private readonly object _executeLock = new object();

        public Voetsch(SerialPort serialPort)
        {
            this.SerialPort = serialPort;
            _desiredTemperature = new Signal<double>(Name, "T_Desired");
            _actualTemperature = new Signal<double>(Name, "T_Actual");
            _desiredHumidty = new Signal<double>(Name, "H_Desired");
            _actualHumidtiy = new Signal<double>(Name, "H_Actual");
            // Polling starts at once. While the port is not open, each Execute throws and
            // ReadActualValues logs the error.
            var task = Task.Factory.StartNew(ObserverTask);
        }

        private void ObserverTask()
        {
            while (true)
            {
                // Each pass waits 900 ms plus one command round trip.
                Thread.Sleep(900);
                ReadActualValues();
            }
        }

        /// <summary>
        /// Replaces SerialPort with COM1 at 115200 baud and CR line ends. It sends the read command
        /// 100 times and prints the timing and the four values to the console, then closes COM1
        /// and gives the polling task the chamber's port back.
        /// </summary>
        public void Test()
        {
            var serialPort = new SerialPort("COM1", 115200);
            serialPort.NewLine = "\r";
            serialPort.Open();
            var chamberPort = SerialPort;
            // SerialPort is swapped before the loop, so polls that run during Test also go to COM1
            // and share the lock with the calls Test makes.
            SerialPort = serialPort;

            for (int i = 0; i < 100; i++)
            {
                var sw = Stopwatch.StartNew();
                var result = Execute("I");
                sw.Stop();

                var values = result.Split(' ');
                Console.WriteLine($"{sw.ElapsedMilliseconds} ms");

                Dictionary<string, string> measurements = new Dictionary<string, string>();
                // Values are reformatted with one decimal place, so a reply field of 23 prints as
                // 23.0.
                measurements.Add("T_Desired", $"{double.Parse(values[0], CultureInfo.InvariantCulture):F1}");
                measurements.Add("T_Actual", $"{double.Parse(values[1], CultureInfo.InvariantCulture):F1}");
                measurements.Add("H_Desired", $"{double.Parse(values[2], CultureInfo.InvariantCulture):F1}");
                measurements.Add("H_Actual", $"{double.Parse(values[3], CultureInfo.InvariantCulture):F1}");

                foreach (var kvp in measurements)
                {
                    Console.WriteLine(kvp.Key + "\t" + kvp.Value);
                }
            }
            SerialPort.Close();
            SerialPort = chamberPort;
        }
        private void ReadActualValues()
        {
            // The response starts empty so that the log line still has a value when Execute itself
            // throws.
            var response = "";
            try
            {
                response = Execute("I");
                // Example: "23.0 22.8 50.0 49.5" gives desired temperature 23.0, actual 22.8,
                // desired humidity 50.0 and actual 49.5. A doubled space produces an empty field
                // that double.Parse rejects. Fewer than four fields throws. A failure part way
                // leaves the properties set before it updated but adds no signal values.
                var values = response.Split(' ');
                DesiredTemperature = double.Parse(values[0], CultureInfo.InvariantCulture);
                ActualTemperature = double.Parse(values[1], CultureInfo.InvariantCulture);
                DesiredHumidty = double.Parse(values[2], CultureInfo.InvariantCulture);
                ActualHumidty = double.Parse(values[3], CultureInfo.InvariantCulture);

                _actualTemperature.AddValue(ActualTemperature);
                _desiredTemperature.AddValue(DesiredTemperature);
                _desiredHumidty.AddValue(DesiredHumidty);
                _actualHumidtiy.AddValue(ActualHumidty);
            }
            catch (Exception ex)
            {
                Logger.Error($"{response}\t{ex.Message}");
            }
        }

        /// <summary>
        /// These characters are inserted after $ in every command, so changing the address
        /// redirects all later polls.
        /// </summary>
        public string BusAddress { get; set; } = "01";

        public double DesiredTemperature { get; private set; }

        public double ActualTemperature { get; private set; }

        public double DesiredHumidty { get; private set; }

        public double ActualHumidty { get; private set; }

        public string Execute(string command)
        {
            // Example: with address "01", the command "I" goes out as "$01I" followed by
            // SerialPort.NewLine. ReadLine then blocks until NewLine arrives or ReadTimeout
            // expires. The polling task and Test take turns, so each reads its own reply.
            command = "$" + BusAddress + command;
            lock (_executeLock)
            {
                SerialPort.WriteLine(command);
                return SerialPort.ReadLine();
            }
        }

        public IEnumerable<ISignal> GetSignals()
        {
            return new List<ISignal> { _desiredTemperature, _actualTemperature, _desiredHumidty, _actualHumidtiy };
        }
        public string Name { get { return "VC7018"; } }

        public IEnumerable<string> GetMetadata()
        {
            // The current SerialPort is read here, so during Test this reports COM1 at 115200.
            return new List<string>() { "COM-Port:\t"+this.SerialPort.PortName, $"Baudrate:\t{SerialPort.BaudRate}" };
        }
    }
}
