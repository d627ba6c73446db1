using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using Gallanix.Framework.Xcp.Common;

namespace Tests.Xcp
{
    /// <summary>How the slave frames packets on the line, one per transport of 013.</summary>
    public enum XcpFraming
    {
        /// <summary>Rs232XTransport: length byte + payload.</summary>
        Length,
        /// <summary>Rs232XTransport with WithCrc: length byte + payload + two check bytes (not checked).</summary>
        LengthWithCheckBytes,
        /// <summary>Rs232OneWireTransport: as Length, and every received frame is echoed back first, as on a single wire.</summary>
        OneWire,
        /// <summary>Rs232IdTransport: host sends length + payload + CRC16; slave answers header (SlaveId, length) + payload + CRC16.</summary>
        IdCrc
    }

    /// <summary>One DAQ list as the master set it up.</summary>
    public class XcpDaqList
    {
        public byte Mode;
        public ushort EventChannel;
        public byte Prescaler;
        public byte Priority;
        public bool Selected;
        /// <summary>Entries per ODT: (address, size) as WRITE_DAQ gave them.</summary>
        public SortedDictionary<byte, List<Tuple<uint, byte>>> Odts = new SortedDictionary<byte, List<Tuple<uint, byte>>>();
    }

    /// <summary>
    /// Test helper: an XCP slave on the device end of a pty pair. It answers each command with a
    /// positive reply (0xFF + data) or an error (0xFE + code), keeps a memory image (blocks keyed by
    /// their start address: SET_MTA to a block's start reads/writes that block, an address inside a
    /// block reaches into it), so UPLOAD returns what DOWNLOAD/PROGRAM wrote, and sends DAQ packets
    /// while DAQ runs. Extend it through Intercept, UserCommand, DaqPackets, or by overriding Handle.
    /// </summary>
    public class XcpSlave : IDisposable
    {
        public const byte ErrCmdUnknown = 0x20;
        public const byte ErrOutOfRange = 0x22;
        public const byte ErrAccessLocked = 0x25;

        private readonly SerialPort _port;
        private readonly object _writeLock = new object();
        private readonly Thread _receiveThread;
        private readonly Thread _daqThread;
        private volatile bool _run = true;
        private readonly List<byte[]> _received = new List<byte[]>();

        private uint _mtaBase;
        private int _mtaOffset;
        private byte[] _mtaId;
        private ushort _daqPointerList;
        private byte _daqPointerOdt;

        public XcpFraming Framing { get; }

        /// <summary>Memory blocks by start address; lock it when touching it while the slave runs.</summary>
        public Dictionary<uint, byte[]> Memory { get; } = new Dictionary<uint, byte[]>();

        /// <summary>GET_ID data by identification type; the slave points the MTA at it.</summary>
        public Dictionary<byte, byte[]> Identifications { get; } = new Dictionary<byte, byte[]>();

        /// <summary>Set for firmware whose SET_MTA address names a block (0xA0, 0xA1, ...): then every address is a block of its own, never a place inside another.</summary>
        public bool BlockAddresses { get; set; }

        public Dictionary<ushort, XcpDaqList> DaqLists { get; } = new Dictionary<ushort, XcpDaqList>();

        /// <summary>Reported in the CONNECT reply (bit 0 of byte 2); also the order of the slave's multi-byte fields.</summary>
        public bool BigEndian { get; set; }
        public byte MaxCto { get; set; } = 8;
        public byte MaxDto { get; set; } = 8;
        public uint Seed { get; set; } = 0x12345678;
        public Func<uint, uint> KeyFromSeed { get; set; } = seed => ~seed;
        public bool Unlocked { get; private set; }
        /// <summary>The address nibble of IdCrc replies.</summary>
        public int SlaveId { get; set; }
        public int CrcErrors { get; private set; }

        /// <summary>Sees each command first: a non-null result is sent as the reply (an empty one means no reply, e.g. for a timeout).</summary>
        public Func<byte[], byte[]> Intercept { get; set; }

        /// <summary>USER_CMD (sub command, data after it) returning the data after 0xFF; null gives ERR_CMD_UNKNOWN.</summary>
        public Func<byte, byte[], byte[]> UserCommand { get; set; } = (sub, data) => new byte[0];

        /// <summary>The checksum of BUILD_CHECKSUM over the bytes at the MTA; the STM32 CRC by default.</summary>
        public Func<byte[], uint> Checksum { get; set; } = data => new Stm32CrcCalculator().Calculate(data);

        /// <summary>Packets sent each DaqPeriodMs while DAQ runs; by default one per ODT of each selected list (all lists if none is selected): list, ODT, then the memory of its entries.</summary>
        public Func<IEnumerable<byte[]>> DaqPackets { get; set; }
        public int DaqPeriodMs { get; set; } = 10;
        public bool DaqRunning { get; private set; }

        public XcpSlave(string portName, XcpFraming framing = XcpFraming.Length)
        {
            Framing = framing;
            _port = new SerialPort(portName, 115200);
            _port.Open();
            _receiveThread = new Thread(ReceiveLoop) { IsBackground = true, Name = "XcpSlave receive" };
            _daqThread = new Thread(DaqLoop) { IsBackground = true, Name = "XcpSlave DAQ" };
            _receiveThread.Start();
            _daqThread.Start();
        }

        public IBitConverter Converter => BigEndian ? new BitConverterBig() : (IBitConverter)new BitConverterLittle();

        /// <summary>Every command received so far, oldest first.</summary>
        public byte[][] Received
        {
            get { lock (_received) { return _received.ToArray(); } }
        }

        /// <summary>Waits until a command matching the test has been received.</summary>
        public bool WaitFor(Func<byte[], bool> test, int timeoutMs = 3000)
        {
            var deadline = DateTime.Now.AddMilliseconds(timeoutMs);
            while (DateTime.Now < deadline)
            {
                if (Received.Any(test)) return true;
                Thread.Sleep(10);
            }

            return false;
        }

        /// <summary>Writes into the memory image as a download to that address would.</summary>
        public void Write(uint address, byte[] data)
        {
            lock (Memory)
            {
                Locate(address, out var start, out var offset);
                Store(start, offset, data);
            }
        }

        /// <summary>Reads count bytes as an upload from that address would (zeros where nothing was written).</summary>
        public byte[] Read(uint address, int count)
        {
            lock (Memory)
            {
                Locate(address, out var start, out var offset);
                return Fetch(start, offset, count);
            }
        }

        /// <summary>Sends any packet (event, service text, DAQ) in the slave's framing.</summary>
        public void Send(byte[] packet)
        {
            var frame = new List<byte>();
            if (Framing == XcpFraming.IdCrc)
            {
                frame.Add((byte)((SlaveId << 4) | (packet.Length & 0x0F)));
                frame.AddRange(packet);
                var crc = Crc16(frame);
                frame.Add((byte)(crc >> 8));
                frame.Add((byte)crc);
            }
            else
            {
                frame.Add((byte)packet.Length);
                frame.AddRange(packet);
                if (Framing == XcpFraming.LengthWithCheckBytes)
                {
                    frame.Add(0);
                    frame.Add(0);
                }
            }

            lock (_writeLock)
            {
                _port.Write(frame.ToArray(), 0, frame.Count);
            }
        }

        /// <summary>The reply to one command, or null for none.</summary>
        protected virtual byte[] Handle(byte[] cmd)
        {
            var c = Converter;
            switch (cmd[0])
            {
                case 0xFF: // CONNECT
                    Unlocked = false;
                    return new byte[] { 0xFF, 0x1D, (byte)(BigEndian ? 1 : 0), MaxCto, MaxDto, 0, 1, 1 };
                case 0xFE: // DISCONNECT
                    return Ok();
                case 0xFD: // GET_STATUS
                    return new byte[] { 0xFF, (byte)(DaqRunning ? 0x40 : 0), (byte)(Unlocked ? 0 : 0x1D), 0, 0, 0 };
                case 0xFB: // GET_COMM_MODE_INFO
                    return new byte[] { 0xFF, 0, 0, 0, 0, 0, 0, 1 };
                case 0xFA: // GET_ID
                {
                    Identifications.TryGetValue(cmd[1], out var id);
                    id = id ?? new byte[0];
                    _mtaId = id;
                    _mtaOffset = 0;
                    var reply = new List<byte> { 0xFF, 0, 0, 0 };
                    reply.AddRange(c.GetBytes((uint)id.Length));
                    if (Framing != XcpFraming.IdCrc) reply.AddRange(id.Take(4));
                    return reply.ToArray();
                }
                case 0xF8: // GET_SEED
                    return new byte[] { 0xFF, 4 }.Concat(c.GetBytes(Seed)).ToArray();
                case 0xF7: // UNLOCK
                    if (c.ToUInt32(cmd, 2) != KeyFromSeed(Seed)) return Error(ErrAccessLocked);
                    Unlocked = true;
                    return new byte[] { 0xFF, 0 };
                case 0xF6: // SET_MTA
                    SetMta(c.ToUInt32(cmd, 4));
                    return Ok();
                case 0xF5: // UPLOAD
                    return Ok(ReadMta(cmd[1]));
                case 0xF4: // SHORT_UPLOAD (address least significant byte first)
                    SetMta(BitConverter.ToUInt32(cmd, 4));
                    return Ok(ReadMta(cmd[1]));
                case 0xF3: // BUILD_CHECKSUM
                {
                    var reply = new List<byte> { 0xFF, 0x09, 0, 0 };
                    reply.AddRange(c.GetBytes(Checksum(ReadMta((int)c.ToUInt32(cmd, 4)))));
                    return reply.ToArray();
                }
                case 0xF1: // USER_CMD
                {
                    var data = UserCommand(cmd[1], cmd.Skip(2).ToArray());
                    return data == null ? Error(ErrCmdUnknown) : Ok(data);
                }
                case 0xF0: // DOWNLOAD
                case 0xD7: // PROGRAM (page clear variant)
                case 0xD0: // PROGRAM
                    WriteMta(cmd.Skip(4).Take(cmd[1]).ToArray());
                    return Ok();
                case 0xD2: // PROGRAM_START
                    return new byte[] { 0xFF, 0, 0, MaxCto, 0, 0, 0 };
                case 0xD1: // PROGRAM_CLEAR: the range from the MTA becomes 0xFF
                {
                    var range = (int)BitConverter.ToUInt32(cmd, 4);
                    lock (Memory)
                    {
                        if (_mtaId == null && range > 0) Store(_mtaBase, _mtaOffset, Enumerable.Repeat((byte)0xFF, range).ToArray());
                    }

                    return Ok();
                }
                case 0xCF: // PROGRAM_RESET
                    return Ok();
                case 0xE2: // SET_DAQ_PTR
                    _daqPointerList = c.ToUInt16(cmd, 2);
                    _daqPointerOdt = cmd[4];
                    return Ok();
                case 0xE1: // WRITE_DAQ
                {
                    var list = DaqList(_daqPointerList);
                    if (!list.Odts.TryGetValue(_daqPointerOdt, out var entries)) list.Odts[_daqPointerOdt] = entries = new List<Tuple<uint, byte>>();
                    entries.Add(Tuple.Create(c.ToUInt32(cmd, 4), cmd[2]));
                    return Ok();
                }
                case 0xE0: // SET_DAQ_LIST_MODE
                {
                    var list = DaqList(c.ToUInt16(cmd, 2));
                    list.Mode = cmd[1];
                    list.EventChannel = c.ToUInt16(cmd, 4);
                    list.Prescaler = cmd[6];
                    list.Priority = cmd[7];
                    return Ok();
                }
                case 0xDE: // START_STOP_DAQ_LIST: 0 stop, 1 start, 2 select
                {
                    var number = c.ToUInt16(cmd, 2);
                    DaqList(number).Selected = cmd[1] != 0;
                    if (cmd[1] == 1) DaqRunning = true;
                    return new byte[] { 0xFF, (byte)number };
                }
                case 0xDD: // START_STOP_SYNCH: 0 stop all, 1 start selected, 2 stop selected
                    DaqRunning = cmd[1] == 1;
                    if (cmd[1] == 0)
                    {
                        foreach (var list in DaqLists.Values) list.Selected = false;
                    }

                    return Ok();
                default:
                    return Error(ErrCmdUnknown);
            }
        }

        public static byte[] Ok(params byte[] data) => new byte[] { 0xFF }.Concat(data).ToArray();

        public static byte[] Error(byte code) => new byte[] { 0xFE, code };

        private XcpDaqList DaqList(ushort number)
        {
            if (!DaqLists.TryGetValue(number, out var list)) DaqLists[number] = list = new XcpDaqList();
            return list;
        }

        private void SetMta(uint address)
        {
            _mtaId = null;
            lock (Memory)
            {
                Locate(address, out _mtaBase, out _mtaOffset);
            }
        }

        private byte[] ReadMta(int count)
        {
            byte[] data;
            if (_mtaId != null)
            {
                data = new byte[count];
                Array.Copy(_mtaId, Math.Min(_mtaOffset, _mtaId.Length), data, 0, Math.Max(0, Math.Min(count, _mtaId.Length - _mtaOffset)));
            }
            else
            {
                lock (Memory)
                {
                    data = Fetch(_mtaBase, _mtaOffset, count);
                }
            }

            _mtaOffset += count;
            return data;
        }

        private void WriteMta(byte[] data)
        {
            lock (Memory)
            {
                Store(_mtaBase, _mtaOffset, data);
            }

            _mtaOffset += data.Length;
        }

        /// <summary>A block starting at the address, else (unless BlockAddresses) the block the address lies in, else a new block there.</summary>
        private void Locate(uint address, out uint start, out int offset)
        {
            if (!BlockAddresses && !Memory.ContainsKey(address))
            {
                foreach (var block in Memory.OrderByDescending(b => b.Key))
                {
                    if (block.Key < address && address < block.Key + (uint)block.Value.Length)
                    {
                        start = block.Key;
                        offset = (int)(address - block.Key);
                        return;
                    }
                }
            }

            start = address;
            offset = 0;
        }

        private byte[] Fetch(uint start, int offset, int count)
        {
            var data = new byte[count];
            if (Memory.TryGetValue(start, out var block) && offset < block.Length)
            {
                Array.Copy(block, offset, data, 0, Math.Min(count, block.Length - offset));
            }

            return data;
        }

        private void Store(uint start, int offset, byte[] data)
        {
            Memory.TryGetValue(start, out var block);
            block = block ?? new byte[0];
            if (block.Length < offset + data.Length)
            {
                Array.Resize(ref block, offset + data.Length);
            }

            Array.Copy(data, 0, block, offset, data.Length);
            Memory[start] = block;
        }

        private IEnumerable<byte[]> DefaultDaqPackets()
        {
            var lists = DaqLists.Where(l => l.Value.Selected).ToList();
            if (lists.Count == 0) lists = DaqLists.ToList();
            foreach (var list in lists.OrderBy(l => l.Key))
            {
                foreach (var odt in list.Value.Odts)
                {
                    var packet = new List<byte> { (byte)list.Key, odt.Key };
                    foreach (var entry in odt.Value) packet.AddRange(Read(entry.Item1, entry.Item2));
                    yield return packet.ToArray();
                }
            }
        }

        private void DaqLoop()
        {
            while (_run)
            {
                try
                {
                    if (DaqRunning)
                    {
                        foreach (var packet in (DaqPackets ?? DefaultDaqPackets)().ToList()) Send(packet);
                    }
                }
                catch (Exception)
                {
                    // A port closed during Dispose ends the loop below.
                }

                Thread.Sleep(DaqPeriodMs);
            }
        }

        private void ReceiveLoop()
        {
            while (_run)
            {
                try
                {
                    var cmd = ReadFrame();
                    if (cmd == null || cmd.Length == 0) continue;
                    lock (_received)
                    {
                        _received.Add(cmd);
                    }

                    var reply = Intercept?.Invoke(cmd) ?? Handle(cmd);
                    if (reply != null && reply.Length > 0) Send(reply);
                }
                catch (Exception)
                {
                    if (_run) Thread.Sleep(10);
                }
            }
        }

        private byte[] ReadFrame()
        {
            var length = ReadExact(1);
            if (length == null || length[0] == 0) return null;
            var payload = ReadExact(length[0]);
            if (payload == null) return null;
            switch (Framing)
            {
                case XcpFraming.LengthWithCheckBytes:
                    return ReadExact(2) == null ? null : payload;
                case XcpFraming.OneWire:
                    lock (_writeLock)
                    {
                        _port.Write(length.Concat(payload).ToArray(), 0, 1 + payload.Length);
                    }

                    return payload;
                case XcpFraming.IdCrc:
                    var check = ReadExact(2);
                    if (check == null) return null;
                    if (Crc16(length.Concat(payload)) != (check[0] << 8 | check[1]))
                    {
                        CrcErrors++;
                        return null;
                    }

                    return payload;
                default:
                    return payload;
            }
        }

        /// <summary>The low 16 bits of the STM32 CRC over the bytes zero-padded to 12, as Rs232IdTransport frames it.</summary>
        private static uint Crc16(IEnumerable<byte> bytes)
        {
            var buffer = bytes.ToList();
            while (buffer.Count < 12) buffer.Add(0);
            return new Stm32CrcCalculator().Calculate(buffer.ToArray()) & 0xFFFF;
        }

        private byte[] ReadExact(int count)
        {
            var buffer = new byte[count];
            var read = 0;
            while (read < count)
            {
                if (!_run) return null;
                if (_port.BytesToRead > 0)
                {
                    read += _port.Read(buffer, read, Math.Min(count - read, _port.BytesToRead));
                }
                else
                {
                    Thread.Sleep(1);
                }
            }

            return buffer;
        }

        public void Dispose()
        {
            _run = false;
            _receiveThread.Join(1000);
            _daqThread.Join(1000);
            try
            {
                _port.Close();
            }
            catch (Exception)
            {
            }
        }
    }
}
