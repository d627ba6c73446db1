/*
 * Exposes fifteen integer signals and fills them from a 30-byte measurement block read over XCP.
 * Poll waits, sets the memory transfer address, uploads 30 bytes and passes them to
 * ProcessMeasurementData. That method splits the bytes into fifteen 16-bit values and appends one
 * to each signal. SetupDaqMeasurement configures DAQ with the same 241, 255 and 30 values that
 * Poll uses. GetSignals hands out the signal objects themselves, so values added during polling
 * appear in them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Gallanix.Framework.Xcp.Protocol;
using GALLANIX.DalleNix.Model.Trinity;
using SignalManagement;

namespace GALLANIX.DalleNix.Model.Applications.Sytavio
{
    public class SytavioApplication : ITrinityApplication, ISignalSource
    {
        private readonly XcpProtocol _xcp;

        /// <summary>
        /// One signal per 16-bit field of the measurement block. All are created in the constructor
        /// and receive values only in ProcessMeasurementData.
        /// </summary>
        private readonly ISignal _CDiff2_Signal;
        private readonly ISignal _CDiff4_Signal;
        private readonly ISignal _CDiff2_0063_Signal;
        private readonly ISignal _CDiff2_0125_Signal;
        private readonly ISignal _CDiff2_0188_Signal;
        private readonly ISignal _CDiff2_5000_Signal;
        private readonly ISignal _C2LzvComp_Signal;
        private readonly ISignal _CDiffComp_Signal;
        private readonly ISignal _CDiff2Tank_Signal;
        private readonly ISignal _CDiff4Tank_Signal;
        private readonly ISignal _CDiff4TankAvg_Signal;
        private readonly ISignal _CDiff4LevelAvg_Signal;
        private readonly ISignal _level_Signal;
        private readonly ISignal _tankState_Signal;
        private readonly ISignal _pwmOutput_Signal;



        public string Name { get; set; }

        public SoftwareVersion Version { get; set; }

        public SytavioApplication(XcpProtocol xcp, string name, SoftwareVersion version)
        {
            _xcp = xcp;
            Name = name;
            Version = version;

            _CDiff2_Signal = new Signal<int>(name, "CDiff2");
            _CDiff4_Signal = new Signal<int>(name, "CDiff4");
            _CDiff2_0063_Signal = new Signal<int>(name, "CDiff2_0063");
            _CDiff2_0125_Signal = new Signal<int>(name, "CDiff2_0125");
            _CDiff2_0188_Signal = new Signal<int>(name, "CDiff2_0188");
            _CDiff2_5000_Signal = new Signal<int>(name, "CDiff2_5000");
            _C2LzvComp_Signal = new Signal<int>(name, "C2LzvComp");
            _CDiffComp_Signal = new Signal<int>(name, "CDiffComp");
            _level_Signal = new Signal<int>(name, "Level");
            _tankState_Signal = new Signal<int>(name, "Tank");
            _pwmOutput_Signal = new Signal<int>(name, "Pwm");
            _CDiff2Tank_Signal = new Signal<int>(name, "CDiff2Tank");
            _CDiff4Tank_Signal = new Signal<int>(name, "CDiff4Tank");
            _CDiff4TankAvg_Signal = new Signal<int>(name, "CDiff4Tank_avg");
            _CDiff4LevelAvg_Signal = new Signal<int>(name, "CDiff4Level_avg");
        }

        /// <summary>
        /// Yields the signals lazily, in an order that differs from the byte layout: Level, Tank
        /// and Pwm come before the tank and average signals. Consumers that rely on position must
        /// follow this order.
        /// </summary>
        public IEnumerable<ISignal> GetSignals()
        {
            yield return _CDiff2_Signal;
            yield return _CDiff4_Signal;
            yield return _CDiff2_0063_Signal;
            yield return _CDiff2_0125_Signal;
            yield return _CDiff2_0188_Signal;
            yield return _CDiff2_5000_Signal;
            yield return _C2LzvComp_Signal;
            yield return _CDiffComp_Signal;
            yield return _level_Signal;
            yield return _tankState_Signal;
            yield return _pwmOutput_Signal;
            yield return _CDiff2Tank_Signal;
            yield return _CDiff4Tank_Signal;
            yield return _CDiff4TankAvg_Signal;
            yield return _CDiff4LevelAvg_Signal;
        }


        public void DownloadUserConfiguration()
        {
        }

        public void DownloadCalibration()
        {
        }

        public void DownloadDefaultConfiguration()
        {
        }

        public void Init()
        {
        }

        /// <summary>
        /// The 30, 255 and 241 arguments match the 30-byte Upload and SetMta(241, 0xFF) in Poll.
        /// Changing the block size or location means changing both places.
        /// </summary>
        public void SetupDaqMeasurement()
        {
            _xcp.SetDaqListMode(DaqListMode.Start, 0, 241, 0x01, 0x00);

            _xcp.SetDaqPointer(0, 0, 0);
            _xcp.WriteDaq(0, 30, 255, 241);
            return;
        }

        public void ProcessDAQData(byte sys, byte scan, byte[] data)
        {
        }

        /// <summary>
        /// Reads fifteen 16-bit values at even offsets 0 to 28, decoded by the protocol object's
        /// converter rather than System.BitConverter. Each short is widened to int with its sign
        /// kept, so a field holding -3 is stored as -3.
        /// </summary>
        public void ProcessMeasurementData(byte[] data)
        {
            _CDiff2_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data, 0));
            _CDiff4_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data, 2));
            // Copies bytes 4 and 5 into a new two-byte array and decodes it at index 0. The other
            // Skip/Take lines do the same for their offsets.
            _CDiff2_0063_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(4).Take(2).ToArray(), 0));
            _CDiff2_0125_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(6).Take(2).ToArray(), 0));
            _CDiff2_0188_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(8).Take(2).ToArray(), 0));
            _CDiff2_5000_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(10).Take(2).ToArray(), 0));
            _C2LzvComp_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(12).Take(2).ToArray(), 0));
            _CDiffComp_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(14).Take(2).ToArray(), 0));
            // Offset 16 feeds CDiff4Tank and offset 18 feeds CDiff2Tank, the reverse of their
            // order in GetSignals.
            _CDiff4Tank_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data, 16));
            _CDiff2Tank_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data, 18));
            _CDiff4TankAvg_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data, 20));
            _CDiff4LevelAvg_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data, 22));
            _level_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(24).Take(2).ToArray(), 0));
            _tankState_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(26).Take(2).ToArray(), 0));
            _pwmOutput_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(28).Take(2).ToArray(), 0));
        }

        /// <summary>
        /// Blocks the calling thread for 120 ms on every call before reading, which spaces out
        /// uploads when Poll runs in a loop.
        /// </summary>
        public void Poll()
        {
            Thread.Sleep(120);
            // SetMta must come before Upload, because the upload reads from the address it sets.
            // The 30 bytes requested are exactly the fifteen fields ProcessMeasurementData reads.
            _xcp.SetMta(241, 0xFF);
            var data = _xcp.Upload(30);
            ProcessMeasurementData(data);
        }

        public void DownloadExtendedParameter()
        {
        }

        public ITrinityUserConfiguration UserConfiguration { get; }
        public ITrinityUserConfiguration ExtendedParameter { get; }
    }
}
