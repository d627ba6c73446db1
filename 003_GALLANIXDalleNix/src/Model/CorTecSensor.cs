namespace GALLANIX.DalleNix.Model
{
    using System.Collections.Generic;
    using System.IO.Ports;
    using System.Threading.Tasks;
    using Caliburn.Micro;
    using SignalManagement;

    /// <summary>
    /// Class CorTecSensor.
    /// </summary>
    /// <seealso cref="SignalManagement.ISignalSource" />
    public class CorTecSensor : ISignalSource, ITriggerSource
    {
        private readonly SerialPort _port;
        private bool _measurementRunning;

        private ISignal _valueSignal;
        private ISignal _vrefSignal;
        private readonly List<ITriggerSink> _triggerSinks = new List<ITriggerSink>();

        /// <summary>
        /// Initializes a new instance of the <see cref="CorTecSensor"/> class.
        /// </summary>
        /// <param name="serialPort">The serial port.</param>
        public CorTecSensor(SerialPort serialPort)
        {
            // Must be set first because Name, and with it the signal names below, comes from the
            // port name. "COM3" gives "CorTEC_COM3".
            this._port = serialPort;

            this._valueSignal = new Signal<int>(this.Name, "Transmission");
            this._vrefSignal = new Signal<int>(this.Name, "VRef");
        }

        /// <summary>
        /// Gets the connection.
        /// </summary>
        /// <value>The connection.</value>
        public string Connection => _port.PortName;

        /// <summary>
        /// Initializes this instance.
        /// </summary>
        public void Init()
        {
            // Signal and trigger registration happens here, not in the constructor.
            IoC.Get<ISignalManager>().RegisterSignalSource(this);
            IoC.Get<ISignalManager>().RegisterTriggerSource(this);
        }

        /// <summary>
        /// Deinitializes this instance.
        /// </summary>
        public void DeInit()
        {
            this._port.Close();
        }

        /// <summary>
        /// Starts the measurement.
        /// </summary>
        public void StartMeasurement()
        {
            this._measurementRunning = true;
            // The task reads lines until the flag is cleared. This class never opens _port, so it
            // must already be open, or every read fails silently.
            Task.Factory.StartNew(MeasurementTask);
        }

        /// <summary>
        /// Stops the measurement.
        /// </summary>
        public void StopMeasurement()
        {
            // Only clears the flag. The task ends once its current ReadLine returns and the 50 ms
            // pause has passed.
            this._measurementRunning = false;

        }

        /// <summary>
        /// Measurements the task.
        /// </summary>
        private void MeasurementTask()
        {
            while (this._measurementRunning)
            {
                PollComPort();
                System.Threading.Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Polls the com port.
        /// </summary>
        private void PollComPort()
        {
            try
            {
                // Blocks until a newline or the port's read timeout. Timeouts and other errors are
                // swallowed so the loop keeps running.
                var line = this._port.ReadLine();
                Process(line);
            }
            catch (System.Exception)
            {
                
            }
        }

        /// <summary>
        /// Processes the specified line.
        /// </summary>
        /// <param name="line">The line.</param>
        private void Process(string line)
        {
            // The expected form is "RF:<n> V:<n>". "RF:1234 V:3300\r\n" adds 1234 to Transmission
            // and 3300 to VRef.
            line = line.Trim(new[] {'\r', '\n'});
            var splitted = line.Split(' ');

            // Lines that do not split into exactly two parts on a space are dropped without
            // triggering.
            if (splitted.Length == 2)
            {
                if (splitted[0].Contains("RF:"))
                {
                    int value = 0;
                    // TryParse leaves 0 on failure, so an unparsable number is published as 0.
                    int.TryParse(splitted[0].Replace("RF:", ""), out value);

                    _valueSignal.AddValue(value);
                }

                if (splitted[1].Contains("V:"))
                {
                    int value = 0;
                    int.TryParse(splitted[1].Replace("V:", ""), out value);

                    _vrefSignal.AddValue(value);
                }

                // Sinks are triggered for every two-part line, even when neither prefix matched.
                ITriggerSink[] sinks;
                lock (this._triggerSinks) sinks = this._triggerSinks.ToArray();
                foreach (var s in sinks)
                {
                    s.Trigger();
                }

            }
        }

        /// <summary>
        /// Gets the signals.
        /// </summary>
        /// <returns>IEnumerable&lt;ISignal&gt;.</returns>
        public IEnumerable<ISignal> GetSignals()
        {
            return new List<ISignal>
                   {
                       this._valueSignal,
                       this._vrefSignal
                   };
        }

        /// <summary>
        /// Gets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name => "CorTEC_" + Connection;


        /// <summary>
        /// Starts the signal source. Implementations may use the start of a trigger
        /// to start esults.
        /// </summary>
        public void StartTrigger()
        {
        }

        /// <summary>
        /// Stops the signal source. Implementations may use the start of a trigger
        /// to stop results.
        /// </summary>
        public void StopTrigger()
        {
        }

        /// <summary>
        /// Subscribes the connector for bubble-level. Called by the FillLevel connector.
        /// </summary>
        /// <param name="triggerSink">The trigger sink.</param>
        public void Subscribe(ITriggerSink triggerSink)
        {
            lock (_triggerSinks) _triggerSinks.Add(triggerSink);
        }

        /// <summary>
        /// Unsubscribes the connector for bubble-level. Called by the FillLevel connector.
        /// </summary>
        /// <param name="triggerSink">The trigger sink.</param>
        public void Unsubscribe(ITriggerSink triggerSink)
        {
            lock (_triggerSinks) _triggerSinks.Remove(triggerSink);
        }

        /// <summary>
        /// Gets the name of the trigger source.
        /// </summary>
        /// <value>The name of the trigger source.</value>
        public string TriggerSourceName => this.Name + ":DataReceived";

        /// <summary>
        /// Gets a value indicating whether [measurement running].
        /// </summary>
        /// <value><c>true</c> if [measurement running]; otherwise, <c>false</c>.</value>
        public bool MeasurementRunning => this._measurementRunning;
    }
}
