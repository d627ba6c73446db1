namespace GALLANIX.DalleNix.Model
{
    using System.Collections.Generic;
    using System.IO.Ports;
    using Caliburn.Micro;
    using SignalManagement;

    /// <summary>
    /// Class BubbleSensor.
    /// </summary>
    public class BubbleSensor : ISignalSource, ITriggerSource
    {
        /// <summary>
        /// serial port connection.
        /// </summary>
        public string Connection;
        private SerialPort _serialPort;

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get; set; }

        /// <summary>
        /// Gets the name of the trigger source.
        /// </summary>
        /// <value>The name of the trigger source.</value>
        public string TriggerSourceName => this.Name + ":DataReceived";

        private readonly List<ITriggerSink> _triggerSinks = new List<ITriggerSink>();

        /// <summary>
        /// Initializes a new instance of the <see cref="BubbleSensor"/> class.
        /// </summary>
        /// <param name="port">The port.</param>
        public BubbleSensor(string port)
        {
            this.Connection = port;
            // The measurement panel lists every registered source by this name.
            this.Name = "Bubble_" + port;
            // 115200 baud, with the default 8 data bits.
            this._serialPort = new SerialPort(port, 115200);
            this._serialPort.Handshake = Handshake.None;
            this._serialPort.Parity = Parity.None;
            this._serialPort.StopBits = StopBits.One;
            this._serialPort.DataReceived += port_DataReceived;
            // The port opens in the constructor, so construction throws if the port is
            // unavailable.
            this._serialPort.Open();
            // Bytes 1-2 form a big-endian frame length that includes the CRC byte. These 5 bytes
            // plus the CRC make 6.
            List<byte> start = new List<byte>{ 0xf1, 0x00, 0x06, 0x32, 0x03 }; // set frequency and time of measurement
            start.Add(this.GetCRCOut(start));
            List<byte> enableAutomaticMeasurement = new List<byte> { 0xf1, 0x00, 0x05, 0x25 }; // enable automatic measurement
            enableAutomaticMeasurement.Add(this.GetCRCOut(enableAutomaticMeasurement));

            this._serialPort.Write(start.ToArray(), 0, start.Count);
            this._serialPort.Write(enableAutomaticMeasurement.ToArray(), 0, enableAutomaticMeasurement.Count);

            IoC.Get<ISignalManager>().RegisterSignalSource(this);
            IoC.Get<ISignalManager>().RegisterTriggerSource(this);
        }

        /// <summary>
        /// Handles the DataReceived event of the SerialPort.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="SerialDataReceivedEventArgs"/> instance containing the event data.</param>
        private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            int count = ((SerialPort) sender).BytesToRead;
            byte[] bytes = new byte[count];
            ((SerialPort) sender).Read(bytes, 0, count);
        }

        /// <summary>
        /// Gets the CRC.
        /// </summary>
        /// <param name="pS">The p s.</param>
        /// <returns>System.Byte.</returns>
        private byte GetCRCOut(List<byte> pS)
        {
            byte poly = 0xd4;
            byte CRCOut;
            byte CRCIn = pS[0];
            // Bytes 1-2 hold the frame length, big-endian, including the trailing CRC byte.
            int Len = (pS[1] * 256 + pS[2]);

            // Byte 0 seeds the register, then bytes 1 to Len-2 are folded in, i.e. every byte
            // before the CRC. For {0xf1, 0x00, 0x05, 0x25} Len is 5 and bytes 1..3 are processed.
            // pS must hold at least Len-1 bytes.
            for (byte count = 1; count <= Len - 2; count++)
            {
                CRCOut = (byte)(CRCIn ^ pS[count]);
                if ((CRCOut & 0x80) != 0)
                {
                    CRCIn = (byte)((CRCOut << 1) ^ poly);
                }
                else
                {
                    CRCIn = (byte)((CRCOut << 1));
                }
            }

            // Only the low six bits are kept, so the CRC byte lies in 0x00..0x3F.
            CRCOut = (byte)(CRCIn & 0x3F);

            return CRCOut;
        }

        /// <summary>
        /// Gets the signals.
        /// </summary>
        /// <returns>IEnumerable&lt;ISignal&gt;.</returns>
        public IEnumerable<ISignal> GetSignals()
        {
            // This source publishes no signals.
            return new List<ISignal>();
        }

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
            _triggerSinks.Add(triggerSink);
        }

        /// <summary>
        /// Unsubscribes the connector for bubble-level. Called by the FillLevel connector.
        /// </summary>
        /// <param name="triggerSink">The trigger sink.</param>
        public void Unsubscribe(ITriggerSink triggerSink)
        {
            _triggerSinks.Remove(triggerSink);
        }
    }
}
