using System;
using System.Collections.Generic;
using System.Linq;

namespace Gallanix.Measurement.Model
{
    /// <summary>The options byte (byte 1) of a scan list entry.</summary>
    public interface IScanListOptions
    {
        byte GetByte();
    }

    /// <summary>The four parameter bytes (bytes 8-11) of a scan list entry.</summary>
    public interface IScanListParameters
    {
        byte[] GetBytes();
    }

    /// <summary>Options of a Daltavex entry: bits 0-1 step mode, 2-3 DAC mode, 4-5 timing mode.</summary>
    public class DaltavexOptions : IScanListOptions
    {
        public StepMode StepMode { get; set; }
        public DacMode DacMode { get; set; }
        public TimingMode TimingMode { get; set; }

        public static DaltavexOptions FromByte(byte data)
        {
            return new DaltavexOptions
            {
                StepMode = (StepMode)(data & 0x03),
                DacMode = (DacMode)((data >> 2) & 0x03),
                TimingMode = (TimingMode)((data >> 4) & 0x03)
            };
        }

        public byte GetByte()
        {
            return (byte)(((byte)StepMode & 0x03) | (((byte)DacMode & 0x03) << 2) | (((byte)TimingMode & 0x03) << 4));
        }
    }

    /// <summary>Parameters of a Daltavex entry: step count (16 bit), pulse length in ticks, link index.</summary>
    public class DaltavexParameters : IScanListParameters
    {
        public ushort StepCount { get; set; }
        public byte PulseLength { get; set; }
        public byte LinkIndex { get; set; }

        public static DaltavexParameters FromBytes(byte[] data)
        {
            return new DaltavexParameters
            {
                StepCount = BitConverter.ToUInt16(data, 0),
                PulseLength = data[2],
                LinkIndex = data[3]
            };
        }

        public byte[] GetBytes()
        {
            var bytes = new List<byte>(BitConverter.GetBytes(StepCount)) { PulseLength, LinkIndex };
            return bytes.ToArray();
        }
    }

    /// <summary>Options of a Callavik entry: the channel (0 or 1).</summary>
    public class CallavikOptions : IScanListOptions
    {
        public byte Channel { get; set; }

        public static CallavikOptions FromByte(byte data)
        {
            return new CallavikOptions { Channel = data };
        }

        public byte GetByte()
        {
            return Channel;
        }
    }

    /// <summary>Parameters of a Callavik entry: the measurement window (16 bit), two unused bytes.</summary>
    public class CallavikParameters : IScanListParameters
    {
        public ushort MeasurementWindow { get; set; }

        public static CallavikParameters FromBytes(byte[] data)
        {
            return new CallavikParameters { MeasurementWindow = BitConverter.ToUInt16(data, 0) };
        }

        public byte[] GetBytes()
        {
            return BitConverter.GetBytes(MeasurementWindow).Concat(new byte[2]).ToArray();
        }
    }

    /// <summary>Options of a Cortec entry: the PRBS output mask, one bit per channel.</summary>
    public class CortecOptions : IScanListOptions
    {
        public byte PrbsOutputMask { get; set; }

        public static CortecOptions FromByte(byte data)
        {
            return new CortecOptions { PrbsOutputMask = data };
        }

        public byte GetByte()
        {
            return PrbsOutputMask;
        }
    }

    /// <summary>A Cortec entry has no parameters: four zero bytes.</summary>
    public class CortecParameters : IScanListParameters
    {
        public static CortecParameters FromBytes(byte[] data)
        {
            return new CortecParameters();
        }

        public byte[] GetBytes()
        {
            return new byte[4];
        }
    }

    /// <summary>The options editor of one scan list entry (DaltavexOptionsViewModel and its siblings).</summary>
    public interface IOptionsViewModel
    {
        Action Changed { get; set; }
        int Index { get; set; }
    }

    /// <summary>Duotec/Trinity measurement configuration (DuotecConfigurationConverter).</summary>
    public class DuotecConfiguration
    {
        public ushort TimerPeriod { get; set; }
        public ushort TransferOffset { get; set; }
        public ushort DischargeTicks { get; set; }
        public ushort SettlingTicks { get; set; }
        public ushort AdcLevelCompensate { get; set; }
        public ushort AdcLevelStop { get; set; }
        public ushort DacStepDigits { get; set; }
        public ushort DacOffValue { get; set; }
        public uint CSum { get; set; }
    }
}
