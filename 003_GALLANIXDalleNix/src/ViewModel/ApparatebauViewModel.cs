/*
 * Caliburn.Micro screen that wraps an Apparatebau sensor model for display and control. Start
 * picks a measurement mode, starts the sensor and starts a 200 ms timer. Each tick of that timer
 * raises change notifications so bindings re-read the live readings. Stop halts the timer and then
 * the sensor. CanStart and CanStop are derived from _running and re-notified after each Start and
 * Stop, so guarded buttons enable and disable. Configuration properties read and write straight
 * through to the model's configuration object.
 */
using Caliburn.Micro;
using Gallanix.Logging;
using System;
using System.Windows;
using System.Windows.Threading;

namespace GALLANIX.DalleNix.ViewModel;

public class ApparatebauViewModel : Screen
{
	private readonly Model.Apparatebau _sensor;
	private readonly DispatcherTimer _timer;
	private bool _running;
	private bool _measureRawData;
	private bool _measureAll;

	public string Name => _sensor.Name;
	public string Connection => _sensor.Connection;

	public ApparatebauViewModel(Model.Apparatebau sensor)
	{
		DisplayName = "Sensor";

		// Raw-data mode is the default, so Start ignores MeasureAll unless MeasureRawData is
		// cleared first.
		MeasureRawData = true;
		_sensor = sensor;
		_timer = new DispatcherTimer();
		_timer.Interval = TimeSpan.FromMilliseconds(200);
		_timer.Tick += _timer_Tick;

	}

	/// <summary>
	/// The readings are polled rather than pushed here. Every 200 ms this handler raises
	/// PropertyChanged so the bindings fetch fresh values from the model.
	/// </summary>
	private void _timer_Tick(object sender, EventArgs e)
	{
		NotifyOfPropertyChange(nameof(Current));
		NotifyOfPropertyChange(nameof(Encoder));
		NotifyOfPropertyChange(nameof(Temperature));

	}

	public string Current => _sensor.Current.ToString();
	public string Encoder => _sensor.Encoder.ToString();
	public string Temperature => _sensor.Temperature.ToString();
	/// <summary>
	/// Formats the version from its major, minor and revision parts only, so a version with Major
	/// 1, Minor 2 and Revision 3 shows as "V1.2.3" after the name.
	/// </summary>
	public string Software => $"{_sensor.SoftwareName} V{_sensor.SoftwareVersion.Major}.{_sensor.SoftwareVersion.Minor}.{_sensor.SoftwareVersion.Revision}";

	public bool CanChangeSerialNumber => true;
	/// <summary>
	/// This setter and the four configuration setters below write into the model without raising
	/// change notification.
	/// </summary>
	public uint SerialNumber
	{
		get => _sensor.Configuration.SerialNumber;
		set
		{
			_sensor.Configuration.SerialNumber = value;
		}
	}

	public uint ProductionDate => _sensor.Configuration.ProductionDate;

	public short EncoderPositionOpen
	{
		get => _sensor.Configuration.EncoderPositionOpen;
		set
		{
			_sensor.Configuration.EncoderPositionOpen = value;
		}
	}
	public short EncoderPositionPartiallyOpen
	{
		get => _sensor.Configuration.EncoderPositionPartiallyOpen;
		set
		{
			_sensor.Configuration.EncoderPositionPartiallyOpen = value;
		}
	}
	public short CurrentLimitOpen
	{
		get => _sensor.Configuration.CurrentLimitOpen;
		set
		{
			_sensor.Configuration.CurrentLimitOpen = value;
		}
	}
	public short CurrentLimitPartiallyOpen
	{
		get => _sensor.Configuration.CurrentLimitPartiallyOpen;
		set
		{
			_sensor.Configuration.CurrentLimitPartiallyOpen = value;
		}
	}

	public bool MeasureRawData
	{
		get => _measureRawData;
		set
		{
			if (value == _measureRawData) return;
			_measureRawData = value;
			NotifyOfPropertyChange(() => MeasureRawData);
		}
	}

	public bool MeasureAll
	{
		get => _measureAll;
		set
		{
			if (value == _measureAll) return;
			_measureAll = value;
			NotifyOfPropertyChange(() => MeasureAll);
		}
	}

	/// <summary>
	/// MeasureRawData wins when both flags are set. With neither flag set, _running still becomes
	/// true and the timer runs, but no sensor start method is called.
	/// </summary>
	public void Start()
	{
		_running = true;
		if (MeasureRawData)
		{
			_sensor.Start();
		}
		else if (MeasureAll)
		{
			_sensor.StartMeasureAll();
		}

		NotifyOfPropertyChange("CanStart");
		NotifyOfPropertyChange("CanStop");
		_timer.Start();
	}

	public void Stop()
	{
		// Stopping the timer first ends the polling before the sensor itself is stopped. The
		// sensor's Stop is called whichever mode was started.
		_timer.Stop();
		_running = false;
		_sensor.Stop();
		NotifyOfPropertyChange("CanStart");
		NotifyOfPropertyChange("CanStop");
	}

	public void Configure()
	{
		_sensor.DownloadConfiguration();
	}

	public void Disconnect()
	{
		_sensor.Disconnect();
	}

	public void OpenDoor()
	{
		_sensor.OpenDoor();
	}

	public void CloseDoor()
	{
		_sensor.CloseDoor();
	}

	public void InterruptDoor()
	{
		_sensor.InterruptDoor();
	}

	public Visibility ApparatebauVisible => Visibility.Visible;
	public bool CanStart => !_running;
	public bool CanStop => _running;
	public bool CanConfigure => true;
}
