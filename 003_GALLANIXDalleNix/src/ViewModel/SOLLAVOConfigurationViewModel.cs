/*
 * Shows and edits a sensor's stored configuration and its raw registers. The constructor reads a
 * 36-byte block once and decodes it into properties, and each teach command reads it again. A 250
 * ms timer, started and stopped only through AutoUpdate, polls a 4-byte register block into
 * Registers.
 */
using System;
using Caliburn.Micro;
using GALLANIX.DalleNix.Model;
using System.Windows.Threading;

namespace GALLANIX.DalleNix.ViewModel
{
	public class SOLLAVOConfigurationViewModel :  Screen
	{
		readonly  DuotecSensor   _duotecSensor;
        /// <summary>
        /// Fixed at 16 bytes. UploadRegisters copies into the start of this same array, so bytes it
        /// does not receive keep their earlier values.
        /// </summary>
        public byte[] Registers { get; set; } = new byte[16];
        bool    _autoUpdate;
        DispatcherTimer _updateTimer;

        public SOLLAVOConfigurationViewModel(DuotecSensor duotecSensor)
		{
			DisplayName = "Sensor";
			_duotecSensor = duotecSensor;
			UploadConfiguration();

			_updateTimer = new DispatcherTimer();
			_updateTimer.Interval = TimeSpan.FromMilliseconds(250);

			_updateTimer.Tick += _updateTimer_Tick;
        }

		void _updateTimer_Tick(object sender, EventArgs e)
		{
			UploadRegisters();
		}

		/// <summary>
		/// Decodes fifteen 2-byte values at the even offsets 0 to 28 with BitConverter, which uses
		/// the machine's byte order; bytes 30 to 35 are read but not decoded. Refresh then
		/// announces every property at once.
		/// </summary>
		void UploadConfiguration()
		{
			var data = _duotecSensor.Upload(240, 36);
			MeasurementTicks   = BitConverter.ToInt16(data,  0);
			EmptyPercentage    = BitConverter.ToInt16(data,  2);
			CT1EmptyWidth      = BitConverter.ToInt16(data,  4);
			CT1MinSwing        = BitConverter.ToInt16(data,  6);
			CT2EmptyWidth      = BitConverter.ToInt16(data,  8);
			CT2MinSwing        = BitConverter.ToInt16(data, 10);
			CT1TeachEmpty      = BitConverter.ToInt16(data, 12);
			CT1TeachFull       = BitConverter.ToInt16(data, 14);
			CT2TeachEmpty      = BitConverter.ToInt16(data, 16);
			CT2TeachFull       = BitConverter.ToInt16(data, 18);
			CT1LowerEmptyLimit = BitConverter.ToInt16(data, 20);
			CT1UpperEmptyLimit = BitConverter.ToInt16(data, 22);
			CT2LowerEmptyLimit = BitConverter.ToInt16(data, 24);
			CT2UpperEmptyLimit = BitConverter.ToInt16(data, 26);
			IsTeachValid       = BitConverter.ToUInt16(data,28);
			Refresh();
		}

		void UploadRegisters()
		{
			var data = _duotecSensor.Upload(241, 4);
			for (int index = 0; index < data.Length;index++)
			{
				Registers[index] = data[index];
			}
			// The array reference does not change, so this notification is what prompts bindings
			// to re-read its bytes.
			NotifyOfPropertyChange("Registers");
		}

		public bool AutoUpdate
		{
			get { return _autoUpdate; }
			set
			{
				_autoUpdate = value;
				if (_autoUpdate)
				{
					_updateTimer.Start();
				}
				else
				{
					_updateTimer.Stop();
				}
				NotifyOfPropertyChange("AutoUpdate");
			}
		}

		/// <summary>
		/// Each teach command is followed by a full re-read, so the displayed teach values come
		/// from the sensor after the command.
		/// </summary>
		public void TeachEmpty()
		{
			_duotecSensor.UserCommand(3);
			UploadConfiguration();
		}

		public void TeachFull()
		{
			_duotecSensor.UserCommand(4);
			UploadConfiguration();
		}

		public void TeachUpdate()
		{
			_duotecSensor.UserCommand(5);
			UploadConfiguration();
		}

		/// <summary>
		/// Lock and Unlock send their command without re-reading the configuration.
		/// </summary>
		public void Lock()
		{
			_duotecSensor.UserCommand(254);
		}

		public void Unlock()
		{
			_duotecSensor.UserCommand(255);
		}

		public short MeasurementTicks { get; set; }

		public short EmptyPercentage { get; set; }

		public short CT1EmptyWidth { get; set; }

		public short CT1MinSwing { get; set; }

		public short CT2EmptyWidth { get; set; }

		public short CT2MinSwing { get; set; }

		public short CT1TeachEmpty { get; set; }

		public short CT1TeachFull { get; set; }

		public short CT2TeachEmpty { get; set; }

		public short CT2TeachFull { get; set; }

		public short CT1LowerEmptyLimit { get; set; }

		public short CT1UpperEmptyLimit { get; set; }

		public short CT2LowerEmptyLimit { get; set; }

		public short CT2UpperEmptyLimit { get; set; }

		public ushort IsTeachValid { get; set; }
	}
}
