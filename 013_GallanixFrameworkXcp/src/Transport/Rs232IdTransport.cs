/*
 * Sends requests and parses replies on a serial port from a background task, accepting only
 * replies whose header carries this instance's Id. Transmit queues a request and wakes the task.
 * On each pass the task writes at most one queued request as a length byte, the payload and a
 * two-byte CRC, then feeds waiting input through a two-state parser. A reply starts with a header
 * byte that packs an address in the high nibble and a payload length in the low nibble, followed
 * by the payload and the CRC. Replies that pass the CRC check and match Id reach PacketReceived
 * subscribers with the CRC bytes removed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Gallanix.Framework.Xcp.Common;
using Gallanix.Logging;

namespace Gallanix.Framework.Xcp.Transport
{
    /// <summary>
    /// Holds one reply while it is parsed. Header is the raw first byte, Address and Length are its
    /// high and low nibbles, and Data holds the payload followed by the two CRC bytes.
    /// </summary>
    public class Rs232Packet
    {
        public byte Header { get; set; }
        public uint Address { get; set; }
        public uint Length { get; set; }
        public byte[] Data { get; set; }
        public uint Crc { get; set; }
    }
    public class Rs232IdTransport : IXcpTranport
    {
        private readonly SerialPort _serialPort;

        private readonly ConcurrentQueue<byte[]> _receivePackets = new ConcurrentQueue<byte[]>();
        private readonly ConcurrentQueue<byte[]> _transmitPackets = new ConcurrentQueue<byte[]>();
        /// <summary>
        /// Null until Start. Start only launches a task while this is null, and Stop sets it back
        /// to null so the transport can be started again.
        /// </summary>
        private Task _communicationTask = null;
        private readonly AutoResetEvent _dataAvailableEvent = new AutoResetEvent(false);
        private readonly AutoResetEvent _dataToProcessEvent = new AutoResetEvent(false);
        /// <summary>
        /// Set by the task itself and cleared by Stop. The loop tests it once per pass, so a pass
        /// that has already begun runs to its end.
        /// </summary>
        private bool _run = false;
        /// <summary>
        /// _activePacket is non-null exactly while this is CollectProtocolData. Every path that
        /// returns to WaitForLengthByte also clears it.
        /// </summary>
        private ReceiveState _receiveState = ReceiveState.WaitForLengthByte;
        private  ReceiveBuffer _receiveBuffer;
        private Rs232Packet _activePacket;

        /// <summary>
        /// Replies whose header high nibble differs from this value are read and dropped. With the
        /// default 0, only headers 0x01 to 0x08 can be delivered.
        /// </summary>
        public int Id { get; set; }
        private readonly Stm32CrcCalculator _calculator = new Stm32CrcCalculator();
        private static readonly ILogger Logger = Logger<Rs232IdTransport>.Create();

        public Rs232IdTransport(SerialPort serialPort)
        {
            _serialPort = serialPort;
            Id = 0;
        }

        public string Name => _serialPort.PortName;

        public void Start()
        {
            if (_communicationTask == null)
            {
                _communicationTask = Task.Factory.StartNew(CommunicationTask);
            }
        }

        /// <summary>
        /// Waits at most one second for the loop to finish. Start must have been called first,
        /// because the task reference is used without a null check.
        /// </summary>
        public void Stop()
        {
            _run = false;
            _communicationTask.Wait(1000);
            _communicationTask = null;
        }

        /// <summary>
        /// Can be called from any thread. The concurrent queue holds the request, and setting the
        /// event cuts the loop's 10 ms wait short so the request is written on the next pass.
        /// </summary>
        public void Transmit(byte[] request)
        {
            _transmitPackets.Enqueue(request);
            _dataToProcessEvent.Set();
        }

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
        /// ProcessReceive is entered only when it can make progress: any single byte while waiting
        /// for a header, or the whole Data length while collecting. Otherwise a partial frame would
        /// keep the loop spinning. The || short-circuits, so _activePacket is read only in
        /// CollectProtocolData.
        /// </summary>
        private void CommunicationTask()
        {
            _run = true;
            while (_run)
            {
                _dataToProcessEvent.WaitOne(10);
                ProcessTransmit();
                while (_serialPort.BytesToRead > 0 &&
                       (_receiveState == ReceiveState.WaitForLengthByte ||
                        _serialPort.BytesToRead >= _activePacket.Data.Length))
                {
                    ProcessReceive();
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
                    _activePacket = new Rs232Packet();
                    // Example: header 0x35 gives Address 3 and Length 5, so Data is sized 7 to
                    // hold five payload bytes plus the CRC high and low bytes.
                    _activePacket.Address = (uint)((receiveBuffer[0] & 0xF0) >> (int)4);
                    _activePacket.Length = (byte)(receiveBuffer[0] & 0xF);
                    _activePacket.Header = receiveBuffer[0];
                    // A length of 0 or 9 to 15 cannot start a valid frame. All buffered input is
                    // discarded, and parsing restarts at the next byte that arrives.
                    if (_activePacket.Length > 0 && _activePacket.Length <= 8)
                    {
                        _activePacket.Data = new byte[_activePacket.Length + 2];
                        _receiveState = ReceiveState.CollectProtocolData;
                    }
                    else
                    {
                        _activePacket = null;
                        _serialPort.DiscardInBuffer();
                        _receiveState = ReceiveState.WaitForLengthByte;
                    }
                }
            }

            // This is not an else branch, so a frame that is already fully buffered is finished in
            // the same call that accepted its header.
            if (_receiveState == ReceiveState.CollectProtocolData)
            {
                if (_serialPort.BytesToRead >= _activePacket.Data.Length)
                {
                    _serialPort.Read(_activePacket.Data, 0, _activePacket.Data.Length);
                    // Without a subscriber, the frame is read and dropped without a CRC check, and
                    // the parser resets.
                    if (PacketReceived != null)
                    {
                        if (CheckCrc(_activePacket))
                        {
                            if (_activePacket.Address == Id)
                            {
                                PacketReceived.Invoke(this, new PacketReceivedEventArgs()
                                {
                                    Packet = _activePacket.Data.Take(_activePacket.Data.Length - 2).ToArray()
                                });
                            }
                        }
                        else
                        {
                            // After a CRC mismatch the frame boundary is uncertain, so all
                            // buffered input is dropped to resynchronise on a fresh header.
                            _serialPort.DiscardInBuffer();
                        }
                    }

                    _activePacket = null;
                    _receiveState = ReceiveState.WaitForLengthByte;
                }
            }
        }

        /// <summary>
        /// Copies the header and payload into a fixed 12-byte buffer whose tail stays zero, so the
        /// CRC always covers 12 bytes. For Length 5 that is the header, five payload bytes and six
        /// zeros. The low 16 bits are then compared with the received big-endian pair.
        /// </summary>
        private bool CheckCrc(Rs232Packet packet)
        {
            byte[] tmp = new byte[12];
            tmp[0] = packet.Header;
            for (int i = 0; i < packet.Data.Length - 2; i++)
            {
                tmp[i + 1] = packet.Data[i];
            }

            var crc = _calculator.Calculate(tmp.ToArray());
            crc = crc & 0xFFFF;

            uint receiveCrc = ((uint) packet.Data[packet.Data.Length - 2] << 8 | packet.Data[packet.Data.Length - 1]);
            return (crc == receiveCrc);
        }

        /// <summary>
        /// Writes the length byte, the payload, and then the CRC high and low bytes. The CRC covers
        /// a zero-padded 12-byte copy, as in CheckCrc. For example, a 3-byte request fills
        /// array[0..3], leaves eight zeros, and sends 6 bytes. A request must be at most 11 bytes
        /// to fit that array.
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
                    byte[] array = new byte[12];
                    for (int i = 0; i < tmp.Count; i++)
                    {
                        array[i] = tmp[i];
                    }

                    var crc = _calculator.Calculate(array);
                    tmp.Add((byte) (crc >> 8));
                    tmp.Add((byte) (crc));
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
    /// <summary>
    /// Carries a received payload. The transports shown here set only Packet.
    /// </summary>
    public class PacketReceivedEventArgs : EventArgs
    {
        public uint Id { get; set; }
        public byte[] Packet { get; set; }
    }
}
