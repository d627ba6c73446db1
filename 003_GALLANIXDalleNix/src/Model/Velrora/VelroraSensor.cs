/*
 * Drives a capacitive sensor over XCP on a serial port, turning its DAQ packets into signals and
 * trigger events. The constructor opens the port at 115200 baud, starts XCP on it and builds an
 * 18-entry scanlist. It also creates nine dictionaries of 18 signals each (step, ADC and
 * capacitance for channels 0–2) and registers the sensor as a signal and trigger source. XCP then
 * calls DaqPacketReceived for each packet. The packet's sys byte selects the decoding and its scan
 * byte selects the dictionary key. The scanlist moves as one 648-byte block at address 0.
 * Disconnect unregisters the sensor and closes the port.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using System.Windows;
using Caliburn.Micro;
using Gallanix.Framework.Xcp.Protocol;
using Gallanix.Framework.Xcp.Transport;
using SignalManagement;

namespace GALLANIX.DalleNix.Model.Velrora
{
	public class VelroraSensor:ISignalSource, ITriggerSource
	{
		private XcpProtocol _xcp;
		private System.IO.Ports.SerialPort _serialPort;

		/// <summary>
		/// Each dictionary is keyed by scan index 0–17, which matches the scan byte of incoming
		/// packets.
		/// </summary>
		private Dictionary<int, Signal<int>> _signalsAdc0;
		private Dictionary<int, Signal<int>> _signalsAdc1;
		private Dictionary<int, Signal<int>> _signalsAdc2;

		private Dictionary<int, Signal<int>> _signalsSteps0;
		private Dictionary<int, Signal<int>> _signalsSteps1;
		private Dictionary<int, Signal<int>> _signalsSteps2;

		private Dictionary<int, Signal<int>> _signalsC0;
		private Dictionary<int, Signal<int>> _signalsC1;
		private Dictionary<int, Signal<int>> _signalsC2;

		public string Connection; //z.B. "COM8"

		/// <summary>
		/// Scale factor of the capacitance formula in DaqPacketReceived.
		/// </summary>
		private double _csum = 220000.0; // CMA-8 = 220nF ,  CMB-8 = 330nF
		private Scanlist _scanlist;

		/// <summary>
		/// Latest capacitance per channel (first index 0–2) and scan index (second index 0–17). It
		/// is written on the thread that delivers DAQ packets.
		/// </summary>
		public double[,] C { get; private set; }

		#region ISignalSource Members

		public IEnumerable<ISignal> GetSignals()
		{
			var list = new List<ISignal>();
			list.AddRange(_signalsAdc0.Values);
			list.AddRange(_signalsSteps0.Values);
			list.AddRange(_signalsC0.Values);

			list.AddRange(_signalsAdc1.Values);
			list.AddRange(_signalsSteps1.Values);
			list.AddRange(_signalsC1.Values);

			list.AddRange(_signalsAdc2.Values);
			list.AddRange(_signalsSteps2.Values);
			list.AddRange(_signalsC2.Values);
			return list;
		}

		public string Name { get; set; }

		public Scanlist Scanlist
		{
			get { return _scanlist; }
		}

		#endregion

		public VelroraSensor(string port)
		{
			// Dimensions match the three channels and the 18 scanlist entries.
			C = new double[3, 18];

			Connection = port;
			_serialPort = new System.IO.Ports.SerialPort(port, 115200);
			// If the port cannot be opened, Open throws and the sensor is never registered.
			_serialPort.Open();

			IXcpTranport rs232Transport = new Rs232XTransport(_serialPort);
			_xcp = new XcpProtocol(rs232Transport);
			_xcp.Start();

			_scanlist = new Scanlist();

			for (int i = 0; i < 18; i++)
			{
				_scanlist.Add(new ScanlistEntry {Index = i});
			}

			// Name has to be set before the signal loop below, because every signal takes it as
			// its source.
			Name = "Velrora";
			// The callback is attached before the dictionaries exist. A packet arriving in that
			// window throws inside the handler and is caught there.
			_xcp.DaqPacketReceived = DaqPacketReceived;

			_signalsAdc0 = new Dictionary<int, Signal<int>>();
			_signalsAdc1 = new Dictionary<int, Signal<int>>();
			_signalsAdc2 = new Dictionary<int, Signal<int>>();

			_signalsSteps0 = new Dictionary<int, Signal<int>>();
			_signalsSteps1 = new Dictionary<int, Signal<int>>();
			_signalsSteps2 = new Dictionary<int, Signal<int>>();

			_signalsC0 = new Dictionary<int, Signal<int>>();
			_signalsC1 = new Dictionary<int, Signal<int>>();
			_signalsC2 = new Dictionary<int, Signal<int>>();

			for (int i = 0; i < 18; i++)
			{
				_signalsAdc0.Add(i, new Signal<int>(Name, string.Format("Adc0_{0}", i)));
				_signalsSteps0.Add(i, new Signal<int>(Name, string.Format("Stp0_{0}", i)));
				_signalsC0.Add(i, new Signal<int>(Name, string.Format("Cap0_{0}", i)));

				_signalsAdc1.Add(i, new Signal<int>(Name, string.Format("Adc1_{0}", i)));
				_signalsSteps1.Add(i, new Signal<int>(Name, string.Format("Stp1_{0}", i)));
				_signalsC1.Add(i, new Signal<int>(Name, string.Format("Cap1_{0}", i)));

				_signalsAdc2.Add(i, new Signal<int>(Name, string.Format("Adc2_{0}", i)));
				_signalsSteps2.Add(i, new Signal<int>(Name, string.Format("Stp2_{0}", i)));
				_signalsC2.Add(i, new Signal<int>(Name, string.Format("Cap2_{0}", i)));
			}

			// register at signal manager
			IoC.Get<ISignalManager>().RegisterSignalSource(this);
			IoC.Get<ISignalManager>().RegisterTriggerSource(this);
		}

		/// <summary>
		/// Guarded by its own lock, because the packet callback reads it while Subscribe and
		/// Unsubscribe may change it.
		/// </summary>
		private readonly List<ITriggerSink> _triggerSinks = new List<ITriggerSink>();

		/// <summary>
		/// Dispatches on sys. A packet with sys 0x10 carries six ushorts, a step and ADC pair for
		/// each of channels 0 to 2, at offsets 0 to 10. From each pair a capacitance is derived.
		/// Any exception, including a scan byte outside 0–17, is caught and the packet is dropped.
		/// </summary>
		private void DaqPacketReceived(byte sys, byte scan, byte[] data)
		{
			try
			{
				if (sys == 0x10)
				{   // Sensor channel 0
					// Sinks fire at scan 0 before that scan's values are recorded, so a trigger
					// marks the start of a new pass over the scanlist.
					if (scan == 0)
					{
						foreach (var triggerSink in GetTriggerSinks())
						{
							triggerSink.Trigger();
						}
					}

					_signalsSteps0[scan].AddValue(_xcp.BitConverter.ToUInt16(data, 0));
					_signalsAdc0[scan].AddValue(_xcp.BitConverter.ToUInt16(data, 2));
					_signalsSteps1[scan].AddValue(_xcp.BitConverter.ToUInt16(data, 4));
					_signalsAdc1[scan].AddValue(_xcp.BitConverter.ToUInt16(data, 6));
					_signalsSteps2[scan].AddValue(_xcp.BitConverter.ToUInt16(data, 8));
					_signalsAdc2[scan].AddValue(_xcp.BitConverter.ToUInt16(data, 10));

					//Berechnung einer Kapazität: C = (ADC * Csum)/ (4096 * STEP)

					var c0 = (_signalsAdc0[scan].Value * _csum) / (4096.0 * _signalsSteps0[scan].Value);
					// Worked example: with ADC 2048 and 100 steps, 2048 × 220000 / (4096 × 100) =
					// 1100. That value is truncated to int for the signal and kept as a double in
					// C.
					var c1 = (_signalsAdc1[scan].Value * _csum) / (4096.0 * _signalsSteps1[scan].Value);
					var c2 = (_signalsAdc2[scan].Value * _csum) / (4096.0 * _signalsSteps2[scan].Value);

					_signalsC0[scan].AddValue((int)c0);
					_signalsC1[scan].AddValue((int)c1);
					_signalsC2[scan].AddValue((int)c2);

					C[0, scan] = c0;
					C[1, scan] = c1;
					C[2, scan] = c2;
				}
				else if (sys == 0x20)
				{ // Shield channel
				}
				else if (sys == 0x02)
				{
					if (scan == 0)  // blöde art zu triggern, da das bestätigen, dass es eine dynamische Bewegung von TX nach RX0 war und nicht umgekehrt
					{
						foreach (var triggerSink in GetTriggerSinks())
						{
							triggerSink.Trigger();
						}
					}
				}

				// This chain is separate from the one above. A packet with sys 0x02 can therefore
				// fire the triggers and also record channel 2's step and ADC pair from its 4-byte
				// payload.
				if (sys == 0x00)
				{ // TX
					_signalsSteps0[scan].AddValue(_xcp.BitConverter.ToUInt16(data, 0));
					_signalsAdc0[scan].AddValue(_xcp.BitConverter.ToUInt16(data, 2));
				}
				else if (sys == 0x01)
				{
					_signalsSteps1[scan].AddValue(_xcp.BitConverter.ToUInt16(data, 0));
					_signalsAdc1[scan].AddValue(_xcp.BitConverter.ToUInt16(data, 2));
				}
				else if (sys == 0x02)
				{
					_signalsSteps2[scan].AddValue(_xcp.BitConverter.ToUInt16(data, 0));
					_signalsAdc2[scan].AddValue(_xcp.BitConverter.ToUInt16(data, 2));

				}

			}
			catch (Exception)
			{


			}
		}

		/// <summary>
		/// Start, Stop and SaveScanList each send a single XCP user command with a fixed code.
		/// </summary>
		public void Start()
		{
			_xcp.UserCommand(0x01);
		}

		public void Stop()
		{
			_xcp.UserCommand(0x02);
		}

		#region ITriggerSource Members

		public void StartTrigger()
		{
		}

		public void StopTrigger()
		{

		}

		/// <summary>
		/// The sensor is unregistered before the port closes, so the signal manager stops
		/// addressing it first.
		/// </summary>
		public void Disconnect()
		{
			IoC.Get<ISignalManager>().UnregisterSignalSource(this);
			IoC.Get<ISignalManager>().UnregisterTriggerSource(this);
			_serialPort.Close();
		}
		#endregion

		#region ITriggerSource Members

		public void Subscribe(ITriggerSink triggerSink)
		{
			lock (_triggerSinks) _triggerSinks.Add(triggerSink);
		}

		public void Unsubscribe(ITriggerSink triggerSink)
		{
			lock (_triggerSinks) _triggerSinks.Remove(triggerSink);
		}

		/// <summary>
		/// Returns a copy taken under the lock, so sinks are called outside it and can subscribe or
		/// unsubscribe during a trigger.
		/// </summary>
		private ITriggerSink[] GetTriggerSinks()
		{
			lock (_triggerSinks) return _triggerSinks.ToArray();
		}

		public string TriggerSourceName
		{
			get { return "ScanFinished"; }
		}

		#endregion

		/// <summary>
		/// Concatenates the 36-byte records in list order, which gives 648 bytes for the 18
		/// entries. The block is written at address 0, which is where UploadScanlist reads it back.
		/// </summary>
		public void DownloadScanlist()
		{
			var data = new List<byte>();
			foreach (var entry in _scanlist)
			{
				data.AddRange(entry.ToHex());
			}

			_xcp.SetMta(0, 0xff);
			_xcp.DownloadBlock(data.ToArray());
		}

		public void UploadScanlist()
		{
			_xcp.SetMta(0, 0xff);
			// 18 entries × 36 bytes = 648 bytes. Entry i is taken from offset i × 36, which relies
			// on the list still holding the 18 entries the constructor created.
			var data = _xcp.UploadBlock(18 * 36);

			for (int i = 0; i < 18; i++)
			{
				_scanlist[i].FromHex(data.Skip(i * 36).Take(36));
			}
		}

		public void SaveScanList()
		{
			_xcp.UserCommand(0x03);
		}
	}
}
