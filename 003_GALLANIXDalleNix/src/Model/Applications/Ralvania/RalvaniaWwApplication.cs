/*
 * Reads a sensor application's twelve 16-bit measurement values over XCP and exposes each as a
 * named integer signal. The constructor creates the signals, and GetSignals hands them to
 * consumers. Data arrives through Poll: it sets the memory transfer address, uploads a 24-byte
 * block and passes it to ProcessMeasurementData. That method splits the block into consecutive
 * 2-byte fields and appends each value to its signal. SetupDaqMeasurement prepares a DAQ list
 * through the same XCP instance. ProcessDAQData, which would receive DAQ packets, has an empty
 * body.
 */
using Gallanix.Framework.Xcp.Protocol;
using GALLANIX.DalleNix.Model.Trinity;
using SignalManagement;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GALLANIX.DalleNix.Model.Applications.Ralvania
{
	public class RalvaniaWwApplication : ITrinityApplication, ISignalSource
	{
		private readonly XcpProtocol _xcp;

		#region signal declaration
		/// <summary>
		/// One signal per 16-bit field of the measurement block, declared in the same order as the
		/// fields' byte offsets.
		/// </summary>
		private readonly ISignal _CortecRefComp_Signal;
		private readonly ISignal _CortecSensorComp_Signal;
		private readonly ISignal _CortecCorrection_Signal;
		private readonly ISignal _Threshold_0_Signal;
		private readonly ISignal _Threshold_1_Signal;
		private readonly ISignal _Threshold_2_Signal;
		private readonly ISignal _Threshold_3_Signal;
		private readonly ISignal _level_Signal;
		private readonly ISignal _tankState_Signal;
		private readonly ISignal _temperature_Signal;
		private readonly ISignal _transmission0_Signal;
		private readonly ISignal _boostVoltage_Signal;
		#endregion

		#region Constructor
		public RalvaniaWwApplication(XcpProtocol xcp, string name, SoftwareVersion version)
		{
			_xcp = xcp;
			Name = name;
			Version = version;

			// Each signal takes the application name as its source and a fixed channel name, so
			// the name passed in must already be final here.
			_CortecRefComp_Signal = new Signal<int>(name, "CortecRefComp");
			_CortecSensorComp_Signal = new Signal<int>(name, "CortecSensorComp");
			_CortecCorrection_Signal = new Signal<int>(name, "CortecCorrection");
			_Threshold_0_Signal = new Signal<int>(name, "Threshold_0");
			_Threshold_1_Signal = new Signal<int>(name, "Threshold_1");
			_Threshold_2_Signal = new Signal<int>(name, "Threshold_2");
			_Threshold_3_Signal = new Signal<int>(name, "Threshold_3");
			_level_Signal = new Signal<int>(name, "Level");
			_tankState_Signal = new Signal<int>(name, "Tank");
			_temperature_Signal = new Signal<int>(name, "Temperature");
			_transmission0_Signal = new Signal<int>(name, "Transmission0Avg");
			_boostVoltage_Signal = new Signal<int>(name, "BoostVoltage");
		}

		/// <summary>
		/// Yields the signals in the same order as their offsets in ProcessMeasurementData, and the
		/// iterator walks the fields again on each enumeration.
		/// </summary>
		public IEnumerable<ISignal> GetSignals()
		{
			yield return _CortecRefComp_Signal;
			yield return _CortecSensorComp_Signal;
			yield return _CortecCorrection_Signal;
			yield return _Threshold_0_Signal;
			yield return _Threshold_1_Signal;
			yield return _Threshold_2_Signal;
			yield return _Threshold_3_Signal;
			yield return _level_Signal;
			yield return _tankState_Signal;
			yield return _temperature_Signal;
			yield return _transmission0_Signal;
			yield return _boostVoltage_Signal;
		}
		#endregion

		public string Name { get; set; } //name of application
		public SoftwareVersion Version { get; set; } //SoftwareVersion Object

		public ITrinityUserConfiguration UserConfiguration { get; }

		public void DownloadUserConfiguration()
		{
			throw new NotImplementedException();
		}

		public void DownloadCalibration()
		{
			throw new NotImplementedException();
		}

		public void DownloadDefaultConfiguration()
		{
			throw new NotImplementedException();
		}

		public void Init()
		{
			
		}

		#region measurement
		/// <summary>
		/// Sends three XCP configuration calls in a fixed order: list mode, then the DAQ pointer,
		/// then the entry write. WriteDaq writes at the position the pointer call selects, so the
		/// pointer has to be set first.
		/// </summary>
		public void SetupDaqMeasurement()
		{
			_xcp.SetDaqListMode(DaqListMode.Recv, 0, 241, 0x01, 0);
			_xcp.SetDaqPointer(0, 0, 0);
			_xcp.WriteDaq(0, 24, 0xff, 241);
		}

		public void ProcessDAQData(byte sys, byte scan, byte[] data)
		{
		}

		/// <summary>
		/// Expects at least 24 bytes holding twelve consecutive 16-bit signed fields at even
		/// offsets 0 to 22. Each field is widened to int and appended to its signal. For example,
		/// bytes 14 and 15 become the Level value and bytes 22 and 23 the BoostVoltage value.
		/// </summary>
		public void ProcessMeasurementData(byte[] data)
		{
			_CortecRefComp_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Take(2).ToArray(), 0));
			_CortecSensorComp_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(2).Take(2).ToArray(), 0));
			_CortecCorrection_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(4).Take(2).ToArray(), 0));
			_Threshold_0_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(6).Take(2).ToArray(), 0));
			_Threshold_1_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(8).Take(2).ToArray(), 0));
			_Threshold_2_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(10).Take(2).ToArray(), 0));
			_Threshold_3_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(12).Take(2).ToArray(), 0));
			_level_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(14).Take(2).ToArray(), 0));
			_tankState_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(16).Take(2).ToArray(), 0));
			_temperature_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(18).Take(2).ToArray(), 0));
			_transmission0_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(20).Take(2).ToArray(), 0));
			_boostVoltage_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(22).Take(2).ToArray(), 0));
		}

		/// <summary>
		/// Reads one block on each call: it waits 120 ms, points the transfer address at the block,
		/// uploads 24 bytes (12 fields × 2 bytes) and decodes them on the calling thread.
		/// </summary>
		public void Poll()
		{
			System.Threading.Thread.Sleep(120);
			// SetMta has to come before Upload, because the upload reads from the address it sets.
			_xcp.SetMta(241, 0xff);
			var data = _xcp.Upload(24);
			ProcessMeasurementData(data);
		}

		#endregion



		public void DownloadExtendedParameter()
		{
			throw new NotImplementedException();
		}

		public byte[] GetCalibration()
		{
			throw new NotImplementedException();
		}

		public void SetCalibration(byte[] data)
		{
			throw new NotImplementedException();
		}

		public ITrinityUserConfiguration ExtendedParameter
		{
			get { throw new NotImplementedException(); }
		}
	}

}
