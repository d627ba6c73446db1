// Replaces NModbus.IModbusMaster and its TCP master of the NModbus package (not served): Modbus TCP
// requests (MBAP header) for function codes 1, 2, 3, 4, 5 and 6; an exception reply throws
// SlaveException. One request at a time; a reply not come within 1 s throws IOException.
using System;
using System.IO;
using System.Net.Sockets;

namespace NModbus
{
    public interface IModbusMaster : IDisposable
    {
        bool[] ReadCoils(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
        bool[] ReadInputs(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
        ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
        ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
        void WriteSingleCoil(byte slaveAddress, ushort coilAddress, bool value);
        void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value);
    }

    internal class ModbusTcpMaster : IModbusMaster
    {
        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        private readonly object _lock = new object();
        private ushort _transactionId;

        public ModbusTcpMaster(TcpClient client)
        {
            _client = client;
            _stream = client.GetStream();
            _stream.ReadTimeout = 1000;
            _stream.WriteTimeout = 1000;
        }

        public bool[] ReadCoils(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            return ReadBits(slaveAddress, 1, startAddress, numberOfPoints);
        }

        public bool[] ReadInputs(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            return ReadBits(slaveAddress, 2, startAddress, numberOfPoints);
        }

        public ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            return ReadRegisters(slaveAddress, 3, startAddress, numberOfPoints);
        }

        public ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            return ReadRegisters(slaveAddress, 4, startAddress, numberOfPoints);
        }

        public void WriteSingleCoil(byte slaveAddress, ushort coilAddress, bool value)
        {
            Transact(slaveAddress, 5, coilAddress, (ushort)(value ? 0xFF00 : 0x0000));
        }

        public void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value)
        {
            Transact(slaveAddress, 6, registerAddress, value);
        }

        public void Dispose()
        {
            _client.Close();
        }

        /// <summary>
        /// The count is sent unchecked. NModbus's master throws ArgumentException before sending
        /// when a coil or input count lies outside 1 to 2000.
        /// </summary>
        private bool[] ReadBits(byte unit, byte function, ushort start, ushort count)
        {
            var data = Transact(unit, function, start, count);
            if (data.Length < 1 || data[0] != (count + 7) / 8 || data.Length != data[0] + 1)
                throw new IOException("Modbus reply of wrong length");
            var result = new bool[count];
            for (int i = 0; i < count; i++)
                result[i] = (data[1 + i / 8] & (1 << (i % 8))) != 0;
            return result;
        }

        /// <summary>
        /// The count is sent unchecked. NModbus's master throws ArgumentException before sending
        /// when a register count lies outside 1 to 125.
        /// </summary>
        private ushort[] ReadRegisters(byte unit, byte function, ushort start, ushort count)
        {
            var data = Transact(unit, function, start, count);
            if (data.Length < 1 || data[0] != count * 2 || data.Length != data[0] + 1)
                throw new IOException("Modbus reply of wrong length");
            var result = new ushort[count];
            for (int i = 0; i < count; i++)
                result[i] = (ushort)(data[1 + 2 * i] << 8 | data[2 + 2 * i]);
            return result;
        }

        /// <summary>
        /// Sends function code and two 16-bit words, returns the reply's data after the function code.
        /// </summary>
        private byte[] Transact(byte unit, byte function, ushort word1, ushort word2)
        {
            lock (_lock)
            {
                var id = ++_transactionId;
                var request = new byte[]
                {
                    (byte)(id >> 8), (byte)id, 0, 0, 0, 6, unit, function,
                    (byte)(word1 >> 8), (byte)word1, (byte)(word2 >> 8), (byte)word2
                };
                _stream.Write(request, 0, request.Length);

                var header = ModbusTcp.ReadExactly(_stream, 7);
                if (header == null)
                    throw new IOException("Modbus connection closed");
                var length = header[4] << 8 | header[5];
                if ((header[0] << 8 | header[1]) != id || header[2] != 0 || header[3] != 0 || length < 2 || header[6] != unit)
                    throw new IOException("Modbus reply does not match the request");
                var pdu = ModbusTcp.ReadExactly(_stream, length - 1);
                if (pdu == null)
                    throw new IOException("Modbus connection closed");
                if (pdu[0] == (function | 0x80))
                    throw new SlaveException(function, pdu[1]);
                if (pdu[0] != function)
                    throw new IOException("Modbus reply of another function code");
                var data = new byte[pdu.Length - 1];
                Array.Copy(pdu, 1, data, 0, data.Length);
                if ((function == 5 || function == 6) && (data.Length != 4 ||
                    (data[0] << 8 | data[1]) != word1 || (data[2] << 8 | data[3]) != word2))
                    throw new IOException("Modbus write reply does not echo the request");
                return data;
            }
        }
    }

    internal static class ModbusTcp
    {
        /// <summary>
        /// Reads count bytes; null when the peer closed the connection first.
        /// </summary>
        public static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            var offset = 0;
            while (offset < count)
            {
                var n = stream.Read(buffer, offset, count - offset);
                if (n <= 0)
                    return null;
                offset += n;
            }
            return buffer;
        }
    }
}
