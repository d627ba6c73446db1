/*
 * Implements the master side of XCP over an IXcpTranport. Each command is a byte array sent
 * through ExecuteCommand, which blocks until the receive handler stores a reply and signals
 * _responseEvent, or until the timeout passes. Packets starting with 0xFE or 0xFF are replies; all
 * others go to the printf and DAQ callbacks. Connect reads the byte order and packet size limits
 * into state that later commands use for multi-byte fields and chunking. The expected order is
 * construct, Start, Connect, then commands, and finally Deinit to detach and stop the transport.
 */
using Gallanix.Framework.Xcp.Common;
using Gallanix.Framework.Xcp.Transport;
using Gallanix.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace Gallanix.Framework.Xcp.Protocol
{
    public class XcpProtocol
    {
        private static ILogger Logger = Logger<XcpProtocol>.Create();

        /// <summary>
        /// When true, a command timeout throws ApplicationException instead of returning false.
        /// </summary>
        public bool ThrowTimeoutException { get; set; }

        public bool IsDaqSupported { get; set; }
        public int CommandTimeoutInMs { get; set; }

        /// <summary>
        /// Receives the first two bytes of a non-reply packet and the remaining bytes as separate
        /// arguments.
        /// </summary>
        public Action<byte, byte, byte[]> DaqPacketReceived { get; set; }

        public Action<string> PrintfReceived { get; set; }

        private readonly IXcpTranport _xcpTranport;
        private readonly AutoResetEvent _responseEvent = new AutoResetEvent(false);

        /// <summary>
        /// Set only by a successful Connect; before that it holds the enum's default value while
        /// the converter is little-endian.
        /// </summary>
        public ByteOrder ByteOrder { get; private set; }
        /// <summary>
        /// Holds the last reply packet, written by the receive handler and read by command methods
        /// after ExecuteCommand returns.
        /// </summary>
        private byte[] _response;
        private uint _maxDto;
        /// <summary>
        /// Stays 8 until Connect replaces it with the device's value; it sets the piece size for
        /// UploadBlock and DownloadBlock.
        /// </summary>
        private uint _maxCto = 8;

        /// <summary>
        /// Starts little-endian; Connect swaps in a big-endian converter when the device reports
        /// big-endian order.
        /// </summary>
        private IBitConverter _bitConverter = new BitConverterLittle();

        public IBitConverter BitConverter => _bitConverter;

        public XcpProtocol(IXcpTranport xcpTranport)
        {
            CommandTimeoutInMs = 2000;
            _xcpTranport = xcpTranport;
            // Subscribes here; Deinit is where the handler is detached.
            _xcpTranport.PacketReceived += XcpTranportPacketReceived;
        }

        public void Reset()
        {
            _xcpTranport.Reset();
        }

        public void Deinit()
        {
            _xcpTranport.PacketReceived -= XcpTranportPacketReceived;
            _xcpTranport.Stop();
        }

        public string TransportChannel => _xcpTranport.Name;

        private void XcpTranportPacketReceived(object sender, PacketReceivedEventArgs e)
        {
            // Empty packets are ignored. A first byte of 0xFE or 0xFF marks a command reply, which
            // is stored and releases the waiting ExecuteCommand.
            if (e.Packet.Length == 0) return;
            if (e.Packet[0] >= 0xFE)
            {
                _response = e.Packet;
                _responseEvent.Set();
            }
            else
            {
                ProcessAsyncEvent(e.Packet);
            }
        }

        private void ProcessAsyncEvent(byte[] packet)
        {
            if (packet[0] == 0xFE)
            {
                Logger.Warning("error packet: {0}", packet[1]);
            }
            else if (packet[0] == 0xFD)
            {
                // Only 0xFD packets whose second byte is 0xFE are decoded, as ASCII text after
                // those two bytes; other 0xFD packets are dropped.
                if (packet[1] == 0xFE && PrintfReceived != null)
                {
                    PrintfReceived(System.Text.Encoding.ASCII.GetString(packet.Skip(2).ToArray()));
                }
            }
            else
            {
                if (DaqPacketReceived == null) return;

                // Exceptions from the DAQ handler are caught and dropped so they do not escape
                // into the transport's receive callback.
                try
                {
                    DaqPacketReceived(packet[0], packet[1], packet.Skip(2).ToArray());
                }
                catch (Exception)
                {

                }
            }
        }

        public uint MaxCto => _maxCto;

        public bool DaqSupported
        {
            get
            {
                if (IsDaqSupported)
                {
                    return true;
                }

                // Without the IsDaqSupported override, DAQ is reported unsupported only for
                // Rs232OneWireTransport.
                if (_xcpTranport is Rs232OneWireTransport)
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Returns true only when a reply arrives within CommandTimeoutInMs and starts with 0xFF; a
        /// 0xFE reply gives false. On timeout _response still holds the previous reply, so callers
        /// must check the return value before reading it.
        /// </summary>
        private bool ExecuteCommand(byte[] commandBytes)
        {
            bool success = false;
            // Clearing the event before transmitting keeps a signal left by an earlier late reply
            // from ending this wait.
            _responseEvent.Reset();
            _xcpTranport.Transmit(commandBytes);

            if (_responseEvent.WaitOne(CommandTimeoutInMs))
            {
                if (_response[0] == 0xFF)
                {
                    success = true;
                }
            }
            else
            {
                Console.WriteLine("TO");
                if (ThrowTimeoutException)
                {
                    throw new ApplicationException("Timeout");
                }
            }

            return success;
        }

        public bool Connect()
        {
            if (ExecuteCommand(new byte[] { 0xFF, 0x00 }))
            {
                // Bit 0 of the third reply byte selects byte order: 0 keeps little-endian, and 1
                // switches to big-endian along with its converter.
                if ((_response[2] & 0x01) == 0)
                {
                    ByteOrder = ByteOrder.Little;
                }
                else
                {
                    ByteOrder = ByteOrder.Big;
                    _bitConverter = new BitConverterBig();
                }

                // Reply bytes 3 and 4 give the maximum command and data packet sizes; one byte is
                // read for each.
                _maxCto = _response[3];
                _maxDto = _response[4];
                return true;
            }

            return false;
        }

        public void Disconnect()
        {
            ExecuteCommand(new byte[] { 0xFE });
        }

        public void GetCommunicationModeInfo()
        {
            ExecuteCommand(new byte[] { 0xFB });
        }

        public void GetState()
        {
            ExecuteCommand(new byte[] { 0xFD });
        }

        public int GetIdentification(byte id)
        {
            if (ExecuteCommand(new byte[] { 0xFA, id }))
            {
                if (_response[0] == 0xFF)
                {
                    // Returns the byte at reply offset 4, or 0 on failure.
                    return _response[4];
                }
            }

            return 0;
        }

        public byte[] GetIdentificationDirect(byte id)
        {
            if (ExecuteCommand(new byte[] { 0xFA, id }))
            {
                if (_response[0] == 0xFF)
                {
                    // Returns reply bytes 8 through 11, or null on failure.
                    return _response.Skip(8).Take(4).ToArray();
                }
            }

            return null;
        }

        public uint GetSeed()
        {
            if (ExecuteCommand(new byte[] { 0xF8, 0x00 }))
            {
                if (_response[0] == 0xFF)
                {
                    // The seed is read from reply bytes 2 to 5 in the device's byte order; 0 is
                    // also returned on failure.
                    uint seed = BitConverter.ToUInt32(_response.Skip(2).Take(4).ToArray(), 0);
                    Logger.Info("Requested seed: {0:X4}", seed);
                    return seed;
                }
            }

            return 0;
        }

        public bool SendKey(uint key)
        {
            List<byte> parameters = new List<byte>() { 0xF7, 0x04 };
            // Key bytes follow the command byte and a length of 4, in device byte order.
            parameters.AddRange(BitConverter.GetBytes(key));

            Logger.Info("Sending key");

            if (ExecuteCommand(parameters.ToArray()))
            {
                if (_response[0] == 0xFF)
                {
                    return true;
                }
            }

            return false;
        }

        public void ShortUpload(byte count, uint address,
            byte addressExtionsion = 0)
        {
            // Address bytes go low byte first whatever ByteOrder says, e.g. 0x20000010 becomes 10
            // 00 00 20; the reply is not returned.
            List<byte> parameters = new List<byte>() { 0xF4, count, 0x00, addressExtionsion };
            parameters.Add((byte)(address));
            parameters.Add((byte)(address >> 8));
            parameters.Add((byte)(address >> 16));
            parameters.Add((byte)(address >> 24));
            ExecuteCommand(parameters.ToArray());
        }

        public void SetMta(uint address, byte addressExtension = 0)
        {
            List<byte> parameters = new List<byte>() { 0xF6, 0x00, 0x00, addressExtension };
            // Unlike ShortUpload, the address follows the device's byte order.
            parameters.AddRange(_bitConverter.GetBytes(address));

            ExecuteCommand(parameters.ToArray());
        }

        public byte[] Upload(byte count)
        {
            List<byte> parameters = new List<byte>() { 0xF5, count };
            if (ExecuteCommand(parameters.ToArray()))
            {
                // Returns the reply without its first byte, whatever its length; on failure it
                // returns count zero bytes.
                return _response.Skip(1).ToArray();
            }
            Console.WriteLine("Invalid response");

            return new byte[count];
        }

        public byte[] UploadBlock(int count)
        {
            List<byte> result = new List<byte>();
            // Reads in pieces of at most MaxCto bytes, e.g. count 20 with MaxCto 8 issues
            // Upload(8), Upload(8), Upload(4); a count of 0 or less returns an empty array.
            while (count > 0)
            {
                if (count >= _maxCto)
                {
                    result.AddRange(Upload((byte)(_maxCto)));
                    count -= (byte)_maxCto;
                }
                else
                {
                    result.AddRange(Upload((byte)count));
                    count -= (byte)count;
                }
            }

            return result.ToArray();
        }

        public void Download(byte[] data)
        {
            // The layout is command byte, data length, two zero bytes, then the data; the length
            // is cast to byte, so only its low 8 bits are sent.
            List<byte> parameters = new List<byte>() { 0xF0, (byte)data.Length, 0x00, 0x00 };
            parameters.AddRange(data);

            ExecuteCommand(parameters.ToArray());
        }

        public void ProgramPageClear(byte[] data)
        {
            // Same layout as Download, with command byte 0xD7.
            List<byte> parameters = new List<byte>() { 0xD7, (byte)data.Length, 0x00, 0x00 };
            parameters.AddRange(data);

            ExecuteCommand(parameters.ToArray());
        }

        public void DownloadBlock(byte[] data)
        {
            uint index = 0;
            // Sends data through Download in pieces of at most MaxCto bytes, e.g. 20 bytes with
            // MaxCto 8 go as 8, 8 and 4.
            while (index < data.Length)
            {
                if (data.Length - index >= _maxCto)
                {
                    Download(data.Skip((int)index).Take((int)_maxCto).ToArray());
                    index += _maxCto;
                }
                else
                {
                    Download(data.Skip((int)index).Take((int)(data.Length - index)).ToArray());
                    index += (uint)(data.Length - index);
                }
            }
        }

        /// <summary>
        /// PageLength (2048) is the byte interval at which DownloadBlockPageClear issues
        /// ProgramClear; dataLength is its chunk size.
        /// </summary>
        int PageLength = 0x0800;
        uint dataLength = 8;

        public void DownloadBlockPageClear(byte[] data)
        {
            uint index = 0;

            int pageNumber = 1;

            while (index < data.Length)
            {
                if (data.Length - index >= dataLength)
                {
                    ProgramPageClear(data.Skip((int)index).Take((int)dataLength).ToArray());
                    index += dataLength;
                }
                else
                {
                    ProgramPageClear(data.Skip((int)index).Take((int)(data.Length - index)).ToArray());

                    index += (uint)(data.Length - index);
                }


                // When a chunk ends exactly on a 2048-byte boundary, ProgramClear(0) runs between
                // two 100 ms pauses. For example, 4096 bytes trigger it after 2048 and after 4096
                // bytes, while a final short chunk ending off a boundary triggers none.
                if (((index % PageLength) == 0))
                {
                    Thread.Sleep(100);
                    ProgramClear(0x00);
                    Thread.Sleep(100);
                    pageNumber++;
                }
            }
        }

        public uint BuildChecksum(uint size)
        {
            List<byte> parameters = new List<byte>() { 0xF3, 0x00, 0x00, 0x00 };
            // The size is sent in device byte order; the checksum is read as four bytes starting
            // at reply offset 4, and 0 is returned on failure.
            parameters.AddRange(BitConverter.GetBytes(size));

            if (ExecuteCommand(parameters.ToArray()))
            {
                return BitConverter.ToUInt32(_response, 4);
            }

            return 0;
        }

        public void UserCommand(byte subCommandId)
        {
            List<byte> parameters = new List<byte>() { 0xF1, subCommandId };

            ExecuteCommand(parameters.ToArray());
        }

        public byte[] UserCommand(byte subCommandId, byte[] data)
        {
            List<byte> parameters = new List<byte>() { 0xF1, subCommandId };
            parameters.AddRange(data);

            if (ExecuteCommand(parameters.ToArray()))
            {
                // Returns the reply without its first byte, or null on failure.
                return _response.Skip(1).ToArray();
            }

            return null;
        }

        public void StartStopDaqList(DaqStartStopMode mode, ushort daqList)
        {
            List<byte> parameters = new List<byte>() { 0xDE, (byte)mode };
            // The DAQ list number is written as two bytes in device byte order.
            parameters.AddRange(_bitConverter.GetBytes(daqList));

            ExecuteCommand(parameters.ToArray());
        }

        public bool StartStopSynch(DaqStartStopMode mode)
        {
            // Returns whether the device acknowledged with 0xFF.
            return ExecuteCommand(new byte[] { 0xDD, (byte)mode });
        }
        public void SetDaqListMode(DaqListMode mode, ushort daqList, ushort eventChannel, byte prescaler, byte priority)
        {
            // The packet is command, mode, list number (2 bytes), event channel (2 bytes),
            // prescaler and priority, with multi-byte fields in device byte order.
            List<byte> parameters = new List<byte>() { 0xE0 };
            parameters.Add((byte)mode);
            parameters.AddRange(_bitConverter.GetBytes(daqList));
            parameters.AddRange(_bitConverter.GetBytes(eventChannel));
            parameters.Add(prescaler);
            parameters.Add(priority);
            ExecuteCommand(parameters.ToArray());
        }

        public void ProgramStart()
        {
            List<byte> parameters = new List<byte>() { 0xD2 };

            ExecuteCommand(parameters.ToArray());
        }

        public void ProgramClear(uint length)
        {
            // Mode byte 0x00 and two zero bytes come first, then the length low byte first
            // regardless of ByteOrder; ProgramClearFunctional differs only in mode byte 0x01.
            List<byte> parameters = new List<byte>() { 0xD1, 0x00, 0x00, 0x00 };
            parameters.Add((byte)(length));
            parameters.Add((byte)(length >> 8));
            parameters.Add((byte)(length >> 16));
            parameters.Add((byte)(length >> 24));

            ExecuteCommand(parameters.ToArray());
        }

        public void ProgramClearFunctional(uint range)
        {
            List<byte> parameters = new List<byte>() { 0xD1, 0x01, 0x00, 0x00 };
            parameters.Add((byte)(range));
            parameters.Add((byte)(range >> 8));
            parameters.Add((byte)(range >> 16));
            parameters.Add((byte)(range >> 24));

            ExecuteCommand(parameters.ToArray());
        }

        public void Program(List<byte> data, int size = 4, int pause = 0)
        {
            // Sends data in slices of size bytes, padding any slice shorter than 4 with zeros up
            // to 4. For example, 10 bytes with size 4 go as 4, 4, and 2 plus two zero bytes.
            // Slices longer than 4 are sent unchanged.
            for (int index = 0; index < data.Count; index += size)
            {
                int count = Math.Min(size, data.Count - index);
                List<byte> slice = data.Skip(index).Take(size).ToList();
                while (slice.Count < 4)
                {
                    slice.Add(0x00);
                }

                List<byte> parameters = new List<byte>() { 0xD0, (byte)slice.Count, 0x00, 0x00 };
                parameters.AddRange(slice);
                // Pauses for pause milliseconds before and after each command; the progress index
                // and total are written to the console.
                System.Threading.Thread.Sleep(pause);
                ExecuteCommand(parameters.ToArray());
                System.Threading.Thread.Sleep(pause);
                Console.WriteLine("{0} / {1}", index, data.Count);
            }
        }

        public void ProgramEnd()
        {
            // Sends the same single-byte command as ProgramReset.
            List<byte> parameters = new List<byte>() { 0xCF };

            ExecuteCommand(parameters.ToArray());
        }

        public void SetDaqPointer(ushort daqListNumber, byte odtNumber, byte odtEntryNumber)
        {
            // The packet is command, a zero byte, the DAQ list number in device byte order, then
            // the odt number and entry number.
            List<byte> parameters = new List<byte>() { 0xE2, 0x00 };
            parameters.AddRange(_bitConverter.GetBytes(daqListNumber));
            parameters.Add(odtNumber);
            parameters.Add(odtEntryNumber);

            ExecuteCommand(parameters.ToArray());
        }

        public void WriteDaq(byte bitOffset, byte size, byte addressExtension, uint address)
        {
            // The address goes last, in device byte order.
            List<byte> parameters = new List<byte>() { 0xE1, bitOffset, size, addressExtension };
            parameters.AddRange(_bitConverter.GetBytes(address));

            ExecuteCommand(parameters.ToArray());
        }

        public void SetDaqPointer()
        {
            // Sends a fixed sequence of two pointer-and-write pairs straight to the transport.
            // Each reply is awaited for up to 100 ms, but its content and any timeout are ignored.
            _xcpTranport.Transmit(new byte[] { 0xE2, 0x00, 0x00, 0x00, 0x00, 0x00 });
            _responseEvent.WaitOne(100);
            _xcpTranport.Transmit(new byte[] { 0xE1, 0x00, 0x04, 0x00, 0x04, 0x00, 0x00, 0x20 });
            _responseEvent.WaitOne(100);
            _xcpTranport.Transmit(new byte[] { 0xE2, 0x00, 0x00, 0x00, 0x00, 0x01 });
            _responseEvent.WaitOne(100);
            _xcpTranport.Transmit(new byte[] { 0xE1, 0x00, 0x04, 0x00, 0x48, 0x00, 0x00, 0x20 });
            _responseEvent.WaitOne(100);
        }

        public void ProgramReset()
        {
            List<byte> parameters = new List<byte>() { 0xCF };

            ExecuteCommand(parameters.ToArray());
        }

        public void Start()
        {
            Logger.Info("start");
            // Starts the transport; the receive handler was already attached in the constructor.
            _xcpTranport.Start();
        }

    }
}
