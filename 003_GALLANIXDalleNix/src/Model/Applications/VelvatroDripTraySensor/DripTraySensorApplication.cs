/*
 * Talks to one drip-tray sensor device over XCP and turns its measurement blocks into three
 * integer signals. The constructor picks a product series from the software version and passes it
 * to the user configuration, where it selects the byte layout. Init then uploads the user
 * configuration and the extended parameters into their objects. Poll, or a DAQ list set up by
 * SetupDaqMeasurement, supplies 24-byte blocks that are decoded into the signals. The Download
 * methods write a configuration back through a start, clear, program and reset sequence.
 */
using Gallanix.Framework.Xcp.Common;
using Gallanix.Framework.Xcp.Protocol;
using GALLANIX.DalleNix.Model.Trinity;
using SignalManagement;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace GALLANIX.DalleNix.Model.Applications.VelvatroDripTraySensor
{
    public class DripTraySensorApplication : ITrinityApplication, ISignalSource, ISeedAndKeyCalculator
    {
        private ProductSerie _productSerie;
        private readonly XcpProtocol _xcp;
        private readonly ISignal _CDiff_II_cal_Signal;
        private readonly ISignal _CD_II_Fern_LZV42_Cal1;
        private readonly ISignal _temperature_Signal;

        public DripTraySensorApplication(XcpProtocol xcp, string name, SoftwareVersion version)
        {
            _xcp = xcp;

            Name = name;
            Version = version;

            // Folds the version into one number, and 300007 or more selects G0. Example: major 0,
            // minor 3, revision 7 gives 0 + 300000 + 7 = 300007, so G0; minor 2, revision 99 gives
            // 200099, so F0.
            var major = Convert.ToInt32(Version.Major.ToString("0000")) * 1000000;
            var minor = Convert.ToInt32(Version.Minor.ToString("0000")) * 100000;
            var revision = Convert.ToInt32(Version.Revision.ToString("0000"));

            if (major + minor + revision >= 300007)
            {
                _productSerie = ProductSerie.G0;
            }
            else
            {
                _productSerie = ProductSerie.F0;
            }

            // The series is copied into the configuration here so that it is set before Init calls
            // SetConfiguration, which chooses its layout from it.
            UserConfiguration = new DripTraySensorConfiguration();
            ExtendedParameter = new DripTraySensorExtendedParameter();
            ((DripTraySensorConfiguration)UserConfiguration).ProductSerie = _productSerie;

            // Signals
            _CDiff_II_cal_Signal = new Signal<int>(name, "Daltavex IV");
            _CD_II_Fern_LZV42_Cal1 = new Signal<int>(name, "Daltavex II");
            _temperature_Signal = new Signal<int>(name, "µC Temperature [°C]");
        }

        public IEnumerable<ISignal> GetSignals()
        {
            yield return _CDiff_II_cal_Signal;
            yield return _CD_II_Fern_LZV42_Cal1;
            yield return _temperature_Signal;
        }

        public string Name { get; set; }
        public SoftwareVersion Version { get; set; }

        public void Init()
        {
            var data = new List<byte>();

            _xcp.IsDaqSupported = true;
            // Three 32-byte uploads give 96 bytes, enough for the 88-byte F0 image or the 96-byte
            // G0 image. Each XCP upload continues from where the previous one ended.
            _xcp.SetMta(0xFF, 0xFF);
            data.AddRange(_xcp.Upload(32));
            data.AddRange(_xcp.Upload(32));
            data.AddRange(_xcp.Upload(32));
            UserConfiguration.SetConfiguration(data.ToArray());

            // The extended parameters are a separate 24-byte block, and DownloadExtendedParameter
            // writes back to this same address.
            _xcp.SetMta(0xD1, 0xFF);
            data = new List<byte>();
            data.AddRange(_xcp.Upload(24));
            ExtendedParameter.SetConfiguration(data.ToArray());
        }

        public void SetupDaqMeasurement()
        {
            // Defines a single DAQ entry of 24 bytes, the same length Poll uploads, so both paths
            // hand equal-sized blocks to the decoders.
            _xcp.SetDaqListMode(DaqListMode.SbroadcastAllowDTOsWithoutIdentificationField, 0, 0xF1, 0x01, 0x0);
            _xcp.SetDaqPointer(0, 0, 0);
            _xcp.WriteDaq(0, 24, 0xFF, 0xF1);
        }

        public void ProcessDAQData(byte sys, byte scan, byte[] data)
        {
            // Reads bytes 10–11, 16–17 and 20–21 as signed 16-bit values, using the protocol's
            // BitConverter for byte order. The temperature uses integer division, so a raw 235
            // becomes 23 and -15 becomes -1.
            _CDiff_II_cal_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(10).Take(2).ToArray(), 0));
            _CD_II_Fern_LZV42_Cal1.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(16).Take(2).ToArray(), 0));
            _temperature_Signal.AddValue((int)(_xcp.BitConverter.ToInt16(data.Skip(20).Take(2).ToArray(), 0) / 10));
        }

        public void ProcessMeasurementData(byte[] data)
        {
            // Decodes exactly like ProcessDAQData, so a layout change must be made in both.
            _CDiff_II_cal_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(10).Take(2).ToArray(), 0));
            _CD_II_Fern_LZV42_Cal1.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(16).Take(2).ToArray(), 0));
            _temperature_Signal.AddValue((int)(_xcp.BitConverter.ToInt16(data.Skip(20).Take(2).ToArray(), 0) / 10));
        }

        public void Poll()
        {
            // uC nimmt alle 100ms einen AD-Wert, deswegen 120ms warten bevor der letzte abgeholt wird 
            Thread.Sleep(120);
            _xcp.SetMta(0xF1, 0xFF);
            var data = _xcp.Upload(24);
            ProcessMeasurementData(data);
        }

        public void DownloadUserConfiguration()
        {
            // G0 is programmed with 8-byte alignment and F0 with 4; the same choice repeats in the
            // other two download methods.
            var alignment = 4;
            if (_productSerie == ProductSerie.G0)
            {
                alignment = 8;
            }

            // Enters programming mode, waits one second, points at the address Init read from,
            // clears, writes the serialized bytes, then resets the device.
            _xcp.ProgramStart();
            Thread.Sleep(1000);
            _xcp.SetMta(0xFF, 0xFF);
            _xcp.ProgramClear(0);
            _xcp.Program(new List<byte>(this.UserConfiguration.GetConfiguration()), alignment, 0);
            _xcp.ProgramReset();
        }

        public void DownloadCalibration()
        {
            throw new NotImplementedException();
        }

        public void DownloadExtendedParameter()
        {
            var alignment = 4;
            if (_productSerie == ProductSerie.G0)
            {
                alignment = 8;
            }

            _xcp.ProgramStart();
            Thread.Sleep(1000);
            _xcp.SetMta(0xD1, 0xFF);
            _xcp.ProgramClear(0);
            _xcp.Program(new List<byte>(this.ExtendedParameter.GetConfiguration()), alignment, 0);
            _xcp.ProgramReset();
        }

        public void DownloadDefaultConfiguration()
        {
            var alignment = 4;
            if (_productSerie == ProductSerie.G0)
            {
                alignment = 8;
            }

            _xcp.ProgramStart();
            Thread.Sleep(1000);
            _xcp.SetMta(0xFF, 0xFF);
            _xcp.ProgramClear(0);
            _xcp.Program(new List<byte>(this.UserConfiguration.GetDefaultConfiguration()), alignment, 0);
            _xcp.ProgramReset();
        }

        public ITrinityUserConfiguration UserConfiguration { get; }
        public ITrinityUserConfiguration ExtendedParameter { get; }
        /// <summary>
        /// Returns seed plus 321 in unchecked uint arithmetic, so it wraps: a seed of 4294967295
        /// gives 320.
        /// </summary>
        public uint Calculate(uint seed)
        {
            return seed + 321;
        }
    }
}
