/*
 * Connects a CallavikRawDataLogger to a Caliburn.Micro view and carries out its start, stop and
 * configure actions. The logger does not push readings to the view. Instead, a 200 ms dispatcher
 * timer runs only between Start and Stop and raises change notifications, so bound controls
 * re-read the pass-through getters. The _running flag is the only input to the CanStart, CanStop
 * and CanConfigure guards, which Caliburn.Micro uses to enable or disable the actions of the same
 * name.
 */
using System;
using System.Windows.Threading;
using Caliburn.Micro;
using GALLANIX.DalleNix.Model;

namespace GALLANIX.DalleNix.ViewModel
{
  public class CallavikSensorViewModel : Screen
  {
    #region Constants and Fields

    private readonly CallavikRawDataLogger _sensor;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// True from Start until Stop, and set nowhere else.
    /// </summary>
    private bool _running;
    private bool _isModeParallelSelected;
    private bool _isModeSequentialSelected;
    private uint _measurementTime;

    #endregion

    #region Constructor

    public CallavikSensorViewModel(CallavikRawDataLogger sensor)
    {
      DisplayName = "Sensor";
      _sensor = sensor;
      // The timer is created here but not started; only Start sets it running.
      _timer = new DispatcherTimer();
      _timer.Interval = TimeSpan.FromMilliseconds(200);
      _timer.Tick += _timer_Tick;
    }

    /// <summary>
    /// Runs on the UI thread and only raises notifications for the three changing readings, so the
    /// view pulls fresh values from the logger on each tick.
    /// </summary>
    void _timer_Tick(object sender, EventArgs e)
    {
      NotifyOfPropertyChange("Callavik0");
      NotifyOfPropertyChange("Callavik1");
      NotifyOfPropertyChange("Temperature");
    }

    #endregion

    #region Properties
    public string Name
    {
      get { return _sensor.Name; }
    }

    public string Connection
    {
      get { return _sensor.Connection; }
    }

    public string Callavik0
    {
      get { return _sensor.Callavik0; }
    }

    public string Callavik1
    {
      get { return _sensor.Callavik1; }
    }

    public string Temperature
    {
      get { return _sensor.Temperature; }
    }

    public uint MeasurementTime
    {
      get { return _measurementTime; }
      set
      {
        _measurementTime = value;
        NotifyOfPropertyChange("MeasurementTime");
      }
    }

    public bool IsModeParallelSelected
    {
      get { return _isModeParallelSelected; }
      set
      {
        _isModeParallelSelected = value;
        NotifyOfPropertyChange("IsModeParallelSelected");
      }
    }

    public bool IsModeSequentialSelected
    {
      get { return _isModeSequentialSelected; }
      set
      {
        _isModeSequentialSelected = value;
        NotifyOfPropertyChange("IsModeSequentialSelected");
      }
    }

    #endregion

    #region Methods

    public void Start()
    {
      _running = true;
      _sensor.Start();
      NotifyOfPropertyChange("CanStart");
      NotifyOfPropertyChange("CanStop");
      NotifyOfPropertyChange("CanConfigure");
      _timer.Start();
    }

    public void Stop()
    {
      // Stopping the timer first ends the polling notifications before the logger itself is
      // stopped.
      _timer.Stop();
      _running = false;
      _sensor.Stop();
      NotifyOfPropertyChange("CanStart");
      NotifyOfPropertyChange("CanStop");
      NotifyOfPropertyChange("CanConfigure");
    }

    public void Configure()
    {
      // Only the parallel flag decides the mode: when it is false, Sequential is sent even if
      // IsModeSequentialSelected is also false.
      if (IsModeParallelSelected)
        _sensor.MeasurementMode = CallavikMeasurementMode.Parallel;
      else
        _sensor.MeasurementMode = CallavikMeasurementMode.Sequential;

      // Mode and time are both copied onto the logger before _sensor.Configure is called, so that
      // call comes after both values are in place.
      _sensor.MeasurementTime = MeasurementTime;
      _sensor.Configure();
    }

    public void Disconnect()
    {
      _sensor.Disconnect();
    }

    public bool CanStart
    {
      get { return !_running; }
    }

    public bool CanStop
    {
      get { return _running; }
    }

    /// <summary>
    /// False while running, so the configure action is disabled while the logger is measuring and
    /// enabled again after Stop.
    /// </summary>
    public bool CanConfigure
    {
      get { return !_running; }
    }

    #endregion
  }
}
