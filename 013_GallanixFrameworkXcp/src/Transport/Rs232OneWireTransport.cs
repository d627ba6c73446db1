/*
 * Sends requests and reads replies on a serial port from a background task, skipping as many
 * received bytes as it last wrote before parsing a reply. Start opens the port, optionally pulses
 * RTS, and launches the loop. Transmit queues requests, which the loop writes one per pass as a
 * length byte plus payload while recording the byte count. The parser drops that count, takes a
 * length byte of at most 50, and then reads that many payload bytes. Each payload goes to
 * PacketReceived, or to the Receive queue when there is no subscriber. A stopwatch lets stalled
 * frames be abandoned after 500 ms.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Gallanix.Logging;

namespace Gallanix.Framework.Xcp.Transport
{
    /// <summary>
    /// Holds one expected payload. Data is allocated at exactly the byte count that a length byte
    /// announced.
    /// </summary>
    internal class ReceiveBuffer
    {
        public ReceiveBuffer(int size)
        {
            Data = new byte[size];
        }

        public int Length { get; set; }
        public byte[] Data { get; set; }
    }

    public class Rs232OneWireTransport : IXcpTranport
    {
        private readonly SerialPort _serialPort;

        private ConcurrentQueue<byte[]> _receivePackets = new ConcurrentQueue<byte[]>();
        private ConcurrentQueue<byte[]> _transmitPackets = new ConcurrentQueue<byte[]>();
        private Task _communicationTask = null;
        private readonly AutoResetEvent _dataAvailableEvent = new AutoResetEvent(false);
        private readonly AutoResetEvent _dataToProcessEvent = new AutoResetEvent(false);
        private bool _run = false;
        /// <summary>
        /// Starts in SkipTransmittedBytes with _bytesToSkip at 0. The first receive call therefore
        /// reads zero bytes and moves straight to WaitForLengthByte.
        /// </summary>
        private ReceiveState _receiveState = ReceiveState.SkipTransmittedBytes;
        /// <summary>
        /// Restarted on every write and every accepted length byte. Both 500 ms timeouts measure
        /// from the later of those two events.
        /// </summary>
        private Stopwatch _timeout = new Stopwatch();
        private ReceiveBuffer _receiveBuffer;
        /// <summary>
        /// Number of bytes from the last write still to be read and dropped before a reply is
        /// parsed. It is set back to 0 once they are skipped or on timeout.
        /// </summary>
        private int _bytesToSkip;

        /// <summary>
        /// When true, Start holds RTS high for 500 ms, lowers it, waits 100 ms, and discards any
        /// input that arrived before the loop starts.
        /// </summary>
        public bool ConnectWithReset { get; set; }

        private static readonly ILogger Logger = Logger<Rs232OneWireTransport>.Create();

        public Rs232OneWireTransport(SerialPort serialPort)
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
        /// Waits up to 2 s for the loop, then closes the port even if the loop has not ended. It
        /// requires a prior Start, because the task reference is used unchecked.
        /// </summary>
        public void Stop()
        {
            _run = false;
            _communicationTask.Wait(2000);
            _communicationTask = null;
            _serialPort.Close();
            Logger.Debug("SerialPort closed");
        }

        public void Transmit(byte[] request)
        {
            _transmitPackets.Enqueue(request);
            _dataToProcessEvent.Set();
        }

        /// <summary>
        /// Does not block. Returns the oldest payload queued while no subscriber was attached, or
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

        /// <summary>
        /// Replacing the queues drops every pending request and every unread reply. The parser
        /// returns to skipping with whatever _bytesToSkip last held.
        /// </summary>
        public void Reset()
        {
            _serialPort.Close();
            _receivePackets = new ConcurrentQueue<byte[]>();
            _transmitPackets = new ConcurrentQueue<byte[]>();
            _receiveState = ReceiveState.SkipTransmittedBytes;
            _serialPort.Open();
        }

        /// <summary>
        /// Exceptions are logged and the loop goes on, so it survives the port being closed by
        /// Reset and reopens it on the next pass, 10 ms later.
        /// </summary>
        private void CommunicationTask()
        {
            _run = true;
            while (_run)
            {
                try
                {
                    if (!_serialPort.IsOpen)
                    {
                        _serialPort.Open();
                    }

                    _dataToProcessEvent.WaitOne(10);
                    ProcessTransmit();

                    // ProcessReceive runs whenever any byte is waiting, so its timeout checks run
                    // only while input is present. While a frame is incomplete, the loop keeps
                    // calling it until enough bytes arrive or 500 ms pass.
                    while (_serialPort.BytesToRead > 0)
                    {
                        ProcessReceive();
                    }
                }
                catch (Exception e)
                {
                    Logger.Error(e.Message);
                    Thread.Sleep(10);
                }
            }
        }

        private void ProcessReceive()
        {
            switch (_receiveState)
            {
                case ReceiveState.SkipTransmittedBytes:
                    // Example: after a 3-byte request, 4 bytes were written. This case waits until
                    // 4 bytes are buffered, reads them away, and moves on to the length byte.
                    if (_serialPort.BytesToRead >= _bytesToSkip)
                    {
                        byte[] receiveBuffer = new byte[_bytesToSkip];
                        _serialPort.Read(receiveBuffer, 0, _bytesToSkip);
                        _bytesToSkip = 0;
                        _receiveState = ReceiveState.WaitForLengthByte;
                    }
                    else
                    {
                        // If the expected bytes are not buffered within 500 ms of the write, input
                        // is dropped and the count is zeroed. The next call then passes this case
                        // with nothing to skip.
                        if (_timeout.ElapsedMilliseconds > 500)
                        {
                            Logger.Info("ProcessReceive - Timeout");
                            _serialPort.DiscardInBuffer();
                            _bytesToSkip = 0;
                        }
                    }

                    break;
            }

            // These checks are not else branches, so one call can run from skipping through the
            // length byte to a complete payload when all of it is already buffered.
            if (_receiveState == ReceiveState.WaitForLengthByte)
            {
                if (_serialPort.BytesToRead > 0)
                {
                    byte[] receiveBuffer = new byte[1];
                    _serialPort.Read(receiveBuffer, 0, 1);
                    // Bytes above 50 are read and ignored, so the parser slides forward one byte
                    // at a time until a plausible length appears. A length of 0 yields an empty
                    // buffer, which the next block delivers at once as an empty packet.
                    if (receiveBuffer[0] <= 50)
                    {
                        _receiveBuffer = new ReceiveBuffer(receiveBuffer[0]);
                        _timeout.Restart();
                        _receiveState = ReceiveState.CollectProtocolData;
                    }
                }
            }

            if (_receiveState == ReceiveState.CollectProtocolData)
            {
                if (_serialPort.BytesToRead >= _receiveBuffer.Data.Length)
                {
                    _serialPort.Read(_receiveBuffer.Data, 0, _receiveBuffer.Data.Length);
                    if (PacketReceived != null)
                    {
                        PacketReceived.Invoke(this, new PacketReceivedEventArgs()
                        {
                            Packet = _receiveBuffer.Data
                        });
                    }
                    else
                    {
                        _receivePackets.Enqueue(_receiveBuffer.Data);
                        _dataAvailableEvent.Set();
                    }

                    _receiveBuffer = null;
                    // The parser goes back to skipping rather than to the length byte. With
                    // _bytesToSkip at 0 this step passes straight through, unless a new request
                    // was written in the meantime.
                    _receiveState = ReceiveState.SkipTransmittedBytes;
                }
                else if (_timeout.ElapsedMilliseconds > 500)
                {
                    Logger.Info("ProcessReceive - Timeout");
                    _serialPort.DiscardInBuffer();
                    _receiveBuffer = null;
                    _receiveState = ReceiveState.SkipTransmittedBytes;
                }
            }
        }

        /// <summary>
        /// Writes a length byte followed by the payload, with no checksum. The cast to byte expects
        /// requests shorter than 256 bytes. Restarting the stopwatch and recording the byte count,
        /// 4 for a 3-byte request, makes ProcessReceive skip exactly what was just written.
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
                    _timeout.Restart();
                    _bytesToSkip = tmp.Count;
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
