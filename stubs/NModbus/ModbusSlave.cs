// Replaces NModbus.IModbusSlave, ISlaveDataStore and IPointSource<T> of the NModbus package (not
// served): a slave with its unit id and a data store of 65536 coils, discrete inputs, holding and
// input registers; it answers function codes 1 to 6 and gives exception replies (1 illegal
// function, 2 illegal data address, 3 illegal data value).
using System;

namespace NModbus
{
    public interface IPointSource<T>
    {
        T[] ReadPoints(ushort startAddress, ushort numberOfPoints);
        void WritePoints(ushort startAddress, T[] points);
    }

    public interface ISlaveDataStore
    {
        IPointSource<bool> CoilDiscretes { get; }
        IPointSource<bool> CoilInputs { get; }
        IPointSource<ushort> HoldingRegisters { get; }
        IPointSource<ushort> InputRegisters { get; }
    }

    public interface IModbusSlave
    {
        byte UnitId { get; }
        ISlaveDataStore DataStore { get; }
    }

    internal class PointSource<T> : IPointSource<T>
    {
        private readonly T[] _points = new T[65536];

        public T[] ReadPoints(ushort startAddress, ushort numberOfPoints)
        {
            lock (_points)
            {
                if (startAddress + numberOfPoints > _points.Length)
                    throw new ArgumentOutOfRangeException(nameof(numberOfPoints));
                var result = new T[numberOfPoints];
                Array.Copy(_points, startAddress, result, 0, numberOfPoints);
                return result;
            }
        }

        public void WritePoints(ushort startAddress, T[] points)
        {
            lock (_points)
            {
                if (startAddress + points.Length > _points.Length)
                    throw new ArgumentOutOfRangeException(nameof(points));
                Array.Copy(points, 0, _points, startAddress, points.Length);
            }
        }
    }

    internal class SlaveDataStore : ISlaveDataStore
    {
        public IPointSource<bool> CoilDiscretes { get; } = new PointSource<bool>();
        public IPointSource<bool> CoilInputs { get; } = new PointSource<bool>();
        public IPointSource<ushort> HoldingRegisters { get; } = new PointSource<ushort>();
        public IPointSource<ushort> InputRegisters { get; } = new PointSource<ushort>();
    }

    internal class ModbusSlave : IModbusSlave
    {
        public ModbusSlave(byte unitId)
        {
            UnitId = unitId;
        }

        public byte UnitId { get; }
        public ISlaveDataStore DataStore { get; } = new SlaveDataStore();

        /// <summary>
        /// Applies a request PDU (function code and data) and returns the reply PDU.
        /// </summary>
        public byte[] Apply(byte[] pdu)
        {
            var function = pdu[0];
            // Codes outside 1 to 6 get exception 1 here. NModbus's slave also serves multiple-coil
            // and multiple-register writes (15, 16) and read/write multiple registers (23).
            if (function < 1 || function > 6)
                return Error(function, 1);
            if (pdu.Length != 5)
                return Error(function, 3);
            var address = (ushort)(pdu[1] << 8 | pdu[2]);
            var value = (ushort)(pdu[3] << 8 | pdu[4]);
            if (function <= 2 && (value < 1 || value > 2000) || (function == 3 || function == 4) && (value < 1 || value > 125)
                || function == 5 && value != 0xFF00 && value != 0)
                return Error(function, 3);
            if (function <= 4 && address + value > 65536)
                return Error(function, 2);

            switch (function)
            {
                case 1:
                case 2:
                    var bits = (function == 1 ? DataStore.CoilDiscretes : DataStore.CoilInputs).ReadPoints(address, value);
                    var bitReply = new byte[2 + (value + 7) / 8];
                    bitReply[0] = function;
                    bitReply[1] = (byte)(bitReply.Length - 2);
                    for (int i = 0; i < value; i++)
                        if (bits[i])
                            bitReply[2 + i / 8] |= (byte)(1 << (i % 8));
                    return bitReply;
                case 3:
                case 4:
                    var registers = (function == 3 ? DataStore.HoldingRegisters : DataStore.InputRegisters).ReadPoints(address, value);
                    var registerReply = new byte[2 + 2 * value];
                    registerReply[0] = function;
                    registerReply[1] = (byte)(2 * value);
                    for (int i = 0; i < value; i++)
                    {
                        registerReply[2 + 2 * i] = (byte)(registers[i] >> 8);
                        registerReply[3 + 2 * i] = (byte)registers[i];
                    }
                    return registerReply;
                case 5:
                    DataStore.CoilDiscretes.WritePoints(address, new[] { value == 0xFF00 });
                    return pdu;
                default:
                    DataStore.HoldingRegisters.WritePoints(address, new[] { value });
                    return pdu;
            }
        }

        private static byte[] Error(byte function, byte code)
        {
            return new[] { (byte)(function | 0x80), code };
        }
    }
}
