/*
 * Exchanges length-prefixed frames on a serial port from a background task, with an optional
 * two-byte trailer controlled by WithCrc. Start opens the port, optionally pulses RTS, and
 * launches the loop. Transmit queues requests, which the loop writes one per pass. Input runs
 * through a two-state parser, first the length byte and then the body. Each complete frame goes to
 * PacketReceived subscribers or, when there are none, to the queue read by Receive. Exceptions
 * inside the loop are logged and the loop carries on.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Gallanix.Logging;

namespace Gallanix.Framework.Xcp.Transport
{
    public class Rs232XTransport : IXcpTranport
    {
        private readonly SerialPort _serialPort;

        private readonly ConcurrentQueue<byte[]> _receivePackets = new ConcurrentQueue<byte[]>();
        private readonly ConcurrentQueue<byte[]> _transmitPackets = new ConcurrentQueue<byte[]>();
        private Task _communicationTask = null;
        private readonly AutoResetEvent _dataAvailableEvent = new AutoResetEvent(false);
        private readonly AutoResetEvent _dataToProcessEvent = new AutoResetEvent(false);
        private bool _run = false;
        private ReceiveState _receiveState = ReceiveState.WaitForLengthByte;
        private  ReceiveBuffer _receiveBuffer;

        /// <summary>
        /// Adds two bytes per frame in both directions. Outgoing frames get two trailing zero
        /// bytes, and incoming frames are read two bytes longer than their length byte states.
        /// </summary>
        public bool WithCrc { get; set; }

        /// <summary>
        /// When true, Start holds RTS high for 500 ms, lowers it, waits 100 ms, and discards input
        /// received in the meantime.
        /// </summary>
        public bool ConnectWithReset { get; set; }

        private static readonly ILogger Logger = Logger<Rs232XTransport>.Create();

        public Rs232XTransport(SerialPort serialPort)
        {
            _serialPort = serialPort;
        }

        public string Name => _serialPort.PortName;

        public void Start()
        {
            if (_communicationTask == null)
            {
                if (!_serialPort.IsOpen)
                {
                    _serialPort.Open();
                }

                if (ConnectWithReset)
                {
                    _serialPort.RtsEnable = true;
                    Thread.Sleep(500);
                    _serialPort.RtsEnable = false;
                    Thread.Sleep(100);
                    _serialPort.DiscardInBuffer();
                }

                _communicationTask = Task.Factory.StartNew(CommunicationTask);
            }
        }

        /// <summary>
        /// Waits up to 1 s for the loop, then closes the port. It requires a prior Start, because
        /// the task reference is used unchecked.
        /// </summary>
        public void Stop()
        {
            _run = false;
            _communicationTask.Wait(1000);
            _communicationTask = null;
            _serialPort.Close();
        }

        public void Transmit(byte[] request)
        {
            _transmitPackets.Enqueue(request);
            _dataToProcessEvent.Set();
        }

        /// <summary>
        /// Does not block. Returns the oldest frame queued while no subscriber was attached, or
        /// null when none is waiting.
        /// </summary>
        public byte[] Receive()
        {
            if (_receivePackets.TryDequeue(out var packet))
            {
                return packet;
            }

            return null;
        }

        public event EventHandler<PacketReceivedEventArgs> PacketReceived;

        public void Reset()
        {
        }

        /// <summary>
        /// A single byte is enough while waiting for a length, but the full buffer is needed while
        /// collecting. A partial frame therefore leaves the loop idle until a later 10 ms pass
        /// instead of spinning. The short-circuit keeps the null _receiveBuffer from being read in
        /// WaitForLengthByte.
        /// </summary>
        private void CommunicationTask()
        {
            _run = true;
            while (_run)
            {
                try
                {
                    _dataToProcessEvent.WaitOne(10);
                    ProcessTransmit();
                    while (_serialPort.BytesToRead > 0 &&
                           (_receiveState == ReceiveState.WaitForLengthByte ||
                            _serialPort.BytesToRead >= _receiveBuffer.Data.Length))
                    {
                        ProcessReceive();
                    }
                }
                catch (Exception e)
                {
                    Logger.Error(e.Message);
                }

            }
        }

        private void ProcessReceive()
        {
            if (_receiveState == ReceiveState.WaitForLengthByte)
            {
                if (_serialPort.BytesToRead > 0)
                {
                    byte[] receiveBuffer = new byte[1];
                    _serialPort.Read(receiveBuffer, 0, 1);
                    // A zero length byte is read and ignored, so zeros between frames are skipped.
                    // Example: with WithCrc, length 4 allocates 6 bytes, four for the payload and
                    // two for the trailer.
                    if (receiveBuffer[0] != 0)
                    {
                        if (WithCrc)
                        {
                            _receiveBuffer = new ReceiveBuffer(receiveBuffer[0] + 2);
                        }
                        else
                        {
                            _receiveBuffer = new ReceiveBuffer(receiveBuffer[0]);
                        }

                        _receiveState = ReceiveState.CollectProtocolData;
                    }
                }
            }

            // This is not an else branch, so a frame that is already fully buffered completes in
            // the same call that read its length byte.
            if (_receiveState == ReceiveState.CollectProtocolData)
            {
                if (_serialPort.BytesToRead >= _receiveBuffer.Data.Length)
                {
                    _serialPort.Read(_receiveBuffer.Data, 0, _receiveBuffer.Data.Length);
                    if (PacketReceived != null)
                    {
                        // Subscribers get the frame with its last two bytes cut off, unchecked.
                        // The queued copy below keeps those two bytes.
                        if (WithCrc)
                        {
                            PacketReceived.Invoke(this, new PacketReceivedEventArgs()
                            {
                                Packet = _receiveBuffer.Data.Take(_receiveBuffer.Data.Length - 2).ToArray()
                            });
                        }
                        else
                        {
                            PacketReceived.Invoke(this, new PacketReceivedEventArgs()
                            {
                                Packet = _receiveBuffer.Data
                            });
                        }
                    }
                    else
                    {
                        _receivePackets.Enqueue(_receiveBuffer.Data);
                        _dataAvailableEvent.Set();
                    }

                    // A new buffer is allocated for each frame, so an array already handed out is
                    // never overwritten.
                    _receiveBuffer = null;
                    _receiveState = ReceiveState.WaitForLengthByte;
                }
            }
        }

        /// <summary>
        /// Example: the request {0x10, 0x20} goes out as 02 10 20, or as 02 10 20 00 00 with
        /// WithCrc. The length byte counts only the request bytes, and the cast to byte expects
        /// requests shorter than 256 bytes.
        /// </summary>
        private void ProcessTransmit()
        {
            if (!_transmitPackets.IsEmpty)
            {
                if (_transmitPackets.TryDequeue(out var request))
                {
                    List<byte> tmp = new List<byte>();
                    tmp.Add((byte)request.Length);
                    tmp.AddRange(request);
                    if (WithCrc)
                    {
                        tmp.Add(0);
                        tmp.Add(0);
                    }

                    _serialPort.Write(tmp.ToArray(), 0, tmp.Count);
                }
            }
        }

        /// <summary>
        /// Formats each byte as two uppercase hex digits followed by a space, so {0x0A, 0xFF} gives
        /// "0A FF ".
        /// </summary>
        private static string ByteArrayToString(byte[] data)
        {
            StringBuilder sb = new StringBuilder();

            foreach (byte b in data)
            {
                sb.AppendFormat("{0:X2} ", b);
            }

            return sb.ToString();
        }
    }
}
