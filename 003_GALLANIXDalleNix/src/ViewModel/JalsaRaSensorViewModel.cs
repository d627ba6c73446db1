/*
 * Binds a JalsaRaSensor to a Caliburn.Micro view. Live readings and algorithm outputs appear as
 * strings, and a large set of tuning values is read and written straight through
 * _sensor.Configuration. The sensor does not push readings. Between Start and Stop a 200 ms
 * dispatcher timer raises change notifications for fourteen display properties, so the view
 * re-reads them. The configuration properties raise no notifications, and Configure calls
 * DownloadConfiguration on the sensor. Start picks a measurement mode from the MeasureRawData and
 * MeasureAll flags.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Caliburn.Micro;
using GALLANIX.DalleNix.Model;

namespace GALLANIX.DalleNix.ViewModel
{
  public class JalsaRaSensorViewModel : Screen
  {
    #region Constants and Fields

    private readonly JalsaRaSensor _sensor;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// True from Start until Stop; only CanStart and CanStop depend on it, since CanConfigure is
    /// constant.
    /// </summary>
    private bool _running;
    /// <summary>
    /// These two are independent flags, not a single choice: both can be true or both false, and
    /// Start checks raw data first.
    /// </summary>
    private bool _measureRawData;
    private bool _measureAll;
    #endregion

    #region Constructor

    public JalsaRaSensorViewModel(JalsaRaSensor sensor)
    {
      DisplayName = "Sensor";
      // This assignment only runs the setter's notification, so setting it before _sensor is
      // assigned is harmless; raw data is the default mode and MeasureAll starts false.
      MeasureRawData = true;
      _sensor = sensor;
      _timer = new DispatcherTimer();
      _timer.Interval = TimeSpan.FromMilliseconds(200);
      _timer.Tick += _timer_Tick;
    }

    /// <summary>
    /// The strings must match property names exactly. Software and the configuration properties are
    /// not in this list, so this timer never tells the view to re-read them.
    /// </summary>
    void _timer_Tick(object sender, EventArgs e)
    {
      NotifyOfPropertyChange("Callavik0");
      NotifyOfPropertyChange("Callavik1");
      NotifyOfPropertyChange("Difference");
      NotifyOfPropertyChange("Temperature");
      NotifyOfPropertyChange("AlgorithmOpen");
      NotifyOfPropertyChange("AlgorithmOpenBackground");
      NotifyOfPropertyChange("AlgorithmState");
      NotifyOfPropertyChange("AlgorithmDifferenceD1");
      NotifyOfPropertyChange("AlgorithmDifferenceD2");
      NotifyOfPropertyChange("PullAlgorithmOpen");
      NotifyOfPropertyChange("PullAlgorithmOpenBackground");
      NotifyOfPropertyChange("PullAlgorithmState");
      NotifyOfPropertyChange("PullAlgorithmDifferenceD1");
      NotifyOfPropertyChange("PullAlgorithmSumD1");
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

    /// <summary>
    /// Each reading getter calls ToString on the sensor value at every read; the timer decides how
    /// often the view asks.
    /// </summary>
    public string Callavik0
    {
      get { return _sensor.Callavik0.ToString(); }
    }

    public string Callavik1
    {
      get { return _sensor.Callavik1.ToString(); }
    }

    public string Temperature
    {
      get { return _sensor.Temperature.ToString(); }
    }

    public string Difference
    {
      get { return _sensor.Difference.ToString(); }
    }

    public string AlgorithmDifferenceD1
    {
      get { return _sensor.AlgorithmDifferenceD1.ToString(); }
    }

    public string AlgorithmDifferenceD2
    {
      get { return _sensor.AlgorithmDifferenceD2.ToString(); }
    }

    public string AlgorithmState
    {
      get { return _sensor.AlgorithmState.ToString(); }
    }
    /// <summary>
    /// Only the value 1 is shown as the word Opening; any other value, such as 0 or 2, is shown as
    /// its number.
    /// </summary>
    public string AlgorithmOpen
    {
      get { return (_sensor.AlgorithmOpen == 1) ? "Opening" : _sensor.AlgorithmOpen.ToString(); }
    }

    /// <summary>
    /// Orange under exactly the same condition as the text of AlgorithmOpen, so label and
    /// background stay in step.
    /// </summary>
    public SolidColorBrush AlgorithmOpenBackground
    {
      get { return (_sensor.AlgorithmOpen == 1) ? Brushes.Orange : Brushes.Transparent; }
    }

    public string PullAlgorithmDifferenceD1
    {
      get { return _sensor.PullAlgorithmDifferenceD1.ToString(); }
    }

    public string PullAlgorithmSumD1
    {
      get { return _sensor.PullAlgorithmSumD1.ToString(); }
    }

    public string PullAlgorithmState
    {
      get { return _sensor.PullAlgorithmState.ToString(); }
    }


    /// <summary>
    /// Unlike AlgorithmOpen, any non-zero value counts here: 2 shows Opening with an orange
    /// background, and 0 shows a dash.
    /// </summary>
    public string PullAlgorithmOpen
    {
      get { return (_sensor.PullAlgorithmOpen != 0) ? "Opening" : "-"; }
    }

    public SolidColorBrush PullAlgorithmOpenBackground
    {
      get { return (_sensor.PullAlgorithmOpen != 0) ? Brushes.Orange : Brushes.Transparent; }
    }

    /// <summary>
    /// Joins the name with Major, Minor and Revision. For example, fields 2, 1 and 5 give the name
    /// followed by V2.1.5.
    /// </summary>
    public string Software
    {
      get
      {
        return string.Format("{0} V{1}.{2}.{3}",
          _sensor.SoftwareName,
          _sensor.SoftwareVersion.Major,
          _sensor.SoftwareVersion.Minor,
          _sensor.SoftwareVersion.Revision);
      }
    }

    /// <summary>
    /// From here on, each tuning property reads and writes _sensor.Configuration directly, with no
    /// change notification and no range check. The setters only assign; Configure is the one method
    /// here that calls DownloadConfiguration.
    /// </summary>
    public ushort MeasurementTime
    {
      get { return _sensor.Configuration.MeasurementTimePeriod; }
      set { _sensor.Configuration.MeasurementTimePeriod = value; }
    }

    /// <summary>
    /// Constant true, so the view can always edit the serial number, which is written into the
    /// configuration like the tuning values.
    /// </summary>
    public bool CanChangeSerialNumber
    {
      get { return true; }
    }

    public uint SerialNumber
    {
      get
      {
        return _sensor.Configuration.SerialNumber;
      }
      set { _sensor.Configuration.SerialNumber = value; }
    }

    /// <summary>
    /// No setter, unlike SerialNumber, so the view can only display this value.
    /// </summary>
    public uint ProductionDate
    {
      get
      {
        return _sensor.Configuration.ProductionDate;
      }
    }

    /// <summary>
    /// The durations are ushort, so a bound value must lie between 0 and 65535; a WPF binding that
    /// cannot convert the typed text leaves the configuration unchanged.
    /// </summary>
    public ushort Max_Wish_Duration
    {
      get { return _sensor.Configuration.Max_Wish_Duration; }
      set { _sensor.Configuration.Max_Wish_Duration = value; }
    }

    public ushort Min_Wish_Duration
    {
      get { return _sensor.Configuration.Min_Wish_Duration; }
      set { _sensor.Configuration.Min_Wish_Duration = value; }
    }

    public ushort Door_Opening_Time
    {
      get { return _sensor.Configuration.Door_Opening_Time; }
      set { _sensor.Configuration.Door_Opening_Time = value; }
    }

    public ushort Wait_Time_Before_Open
    {
      get { return _sensor.Configuration.Wait_Time_Before_Open; }
      set { _sensor.Configuration.Wait_Time_Before_Open = value; }
    }

    /// <summary>
    /// The thresholds are short, so negative values from -32768 to 32767 are accepted.
    /// </summary>
    public short D1_Rising_Start_Threshold
    {
      get { return _sensor.Configuration.D1_Rising_Start_Threshold; }
      set { _sensor.Configuration.D1_Rising_Start_Threshold = value; }
    }

    public short D2_Turning_Point_Threshold
    {
      get { return _sensor.Configuration.D2_Turning_Point_Threshold; }
      set { _sensor.Configuration.D2_Turning_Point_Threshold = value; }
    }

    public short D1_Falling_Start_Threshold
    {
      get { return _sensor.Configuration.D1_Falling_Start_Threshold; }
      set { _sensor.Configuration.D1_Falling_Start_Threshold = value; }
    }

    public short D2_Falling_End_Threshold
    {
      get { return _sensor.Configuration.D2_Falling_End_Threshold; }
      set { _sensor.Configuration.D2_Falling_End_Threshold = value; }
    }

    /// <summary>
    /// The ratio settings come in Max and Min pairs of floats, and each value is assigned on its
    /// own, so the two values of a pair are never compared here.
    /// </summary>
    public float Max_Speed_Risetime_Ratio
    {
      get { return _sensor.Configuration.Max_Speed_Risetime_Ratio; }
      set { _sensor.Configuration.Max_Speed_Risetime_Ratio = value; }
    }

    public float Min_Speed_Risetime_Ratio
    {
      get { return _sensor.Configuration.Min_Speed_Risetime_Ratio; }
      set { _sensor.Configuration.Min_Speed_Risetime_Ratio = value; }
    }

    public float Max_Rise_Time_Ratio
    {
      get { return _sensor.Configuration.Max_Rise_Time_Ratio; }
      set { _sensor.Configuration.Max_Rise_Time_Ratio = value; }
    }

    public float Min_Rise_Time_Ratio
    {
      get { return _sensor.Configuration.Min_Rise_Time_Ratio; }
      set { _sensor.Configuration.Min_Rise_Time_Ratio = value; }
    }

    public float Max_Speed_Turn_Ratio
    {
      get { return _sensor.Configuration.Max_Speed_Turn_Ratio; }
      set { _sensor.Configuration.Max_Speed_Turn_Ratio = value; }
    }

    public float Min_Speed_Turn_Ratio
    {
      get { return _sensor.Configuration.Min_Speed_Turn_Ratio; }
      set { _sensor.Configuration.Min_Speed_Turn_Ratio = value; }
    }

    public float Max_Turn_Value_Ratio
    {
      get { return _sensor.Configuration.Max_Turn_Value_Ratio; }
      set { _sensor.Configuration.Max_Turn_Value_Ratio = value; }
    }

    public float Min_Turn_Value_Ratio
    {
      get { return _sensor.Configuration.Min_Turn_Value_Ratio; }
      set { _sensor.Configuration.Min_Turn_Value_Ratio = value; }
    }

    public float Max_Speed_Ratio
    {
      get { return _sensor.Configuration.Max_Speed_Ratio; }
      set { _sensor.Configuration.Max_Speed_Ratio = value; }
    }

    public float Min_Speed_Ratio
    {
      get { return _sensor.Configuration.Min_Speed_Ratio; }
      set { _sensor.Configuration.Min_Speed_Ratio = value; }
    }

    public float Max_Turn_Ratio
    {
      get { return _sensor.Configuration.Max_Turn_Ratio; }
      set { _sensor.Configuration.Max_Turn_Ratio = value; }
    }

    public float Min_Turn_Ratio
    {
      get { return _sensor.Configuration.Min_Turn_Ratio; }
      set { _sensor.Configuration.Min_Turn_Ratio = value; }
    }

    public float Max_Turn_Time_Ratio
    {
      get { return _sensor.Configuration.Max_Turn_Time_Ratio; }
      set { _sensor.Configuration.Max_Turn_Time_Ratio = value; }
    }

    public float Min_Turn_Time_Ratio
    {
      get { return _sensor.Configuration.Min_Turn_Time_Ratio; }
      set { _sensor.Configuration.Min_Turn_Time_Ratio = value; }
    }

    public float Max_Swing_Ratio
    {
      get { return _sensor.Configuration.Max_Swing_Ratio; }
      set { _sensor.Configuration.Max_Swing_Ratio = value; }
    }

    public float Min_Swing_Ratio
    {
      get { return _sensor.Configuration.Min_Swing_Ratio; }
      set { _sensor.Configuration.Min_Swing_Ratio = value; }
    }
    /// <summary>
    /// A second group with the Pull_ prefix, passed through to the configuration exactly like the
    /// group above.
    /// </summary>
    public ushort Pull_Max_Wish_Duration
    {
      get { return _sensor.Configuration.Pull_Max_Wish_Duration; }
      set { _sensor.Configuration.Pull_Max_Wish_Duration = value; }
    }

    public ushort Pull_Min_Wish_Duration
    {
      get { return _sensor.Configuration.Pull_Min_Wish_Duration; }
      set { _sensor.Configuration.Pull_Min_Wish_Duration = value; }
    }
    public ushort Pull_Door_Opening_Time
    {
      get { return _sensor.Configuration.Pull_Door_Opening_Time; }
      set { _sensor.Configuration.Pull_Door_Opening_Time = value; }
    }
    public ushort Pull_Lock_Duration
    {
      get { return _sensor.Configuration.Pull_Lock_Duration; }
      set { _sensor.Configuration.Pull_Lock_Duration = value; }
    }
    public ushort Pull_DoorClose_Lock_Duration
    {
      get { return _sensor.Configuration.Pull_DoorClose_Lock_Duration; }
      set { _sensor.Configuration.Pull_DoorClose_Lock_Duration = value; }
    }

    public short Pull_Opening_Threshold
    {
      get { return _sensor.Configuration.Pull_Opening_Threshold; }
      set { _sensor.Configuration.Pull_Opening_Threshold = value; }
    }
    public short Pull_D1_Lock_Threshold
    {
      get { return _sensor.Configuration.Pull_D1_Lock_Threshold; }
      set { _sensor.Configuration.Pull_D1_Lock_Threshold = value; }
    }

    public short Pull_D1_Detection_Threshold
    {
      get { return _sensor.Configuration.Pull_D1_Detection_Threshold; }
      set { _sensor.Configuration.Pull_D1_Detection_Threshold = value; }
    }
    public short Pull_D0_OpenDoor_Position
    {
      get { return _sensor.Configuration.Pull_D0_OpenDoor_Position; }
      set { _sensor.Configuration.Pull_D0_OpenDoor_Position = value; }
    }

    /// <summary>
    /// The equality check skips the notification when the value is unchanged; the lambda form ties
    /// the notified name to the property itself.
    /// </summary>
    public bool MeasureRawData
    {
      get { return _measureRawData; }
      set
      {
        if (value.Equals(_measureRawData)) return;
        _measureRawData = value;
        NotifyOfPropertyChange(() => MeasureRawData);
      }
    }
    public bool MeasureAll
    {
      get { return _measureAll; }
      set
      {
        if (value.Equals(_measureAll)) return;
        _measureAll = value;
        NotifyOfPropertyChange(() => MeasureAll);
      }
    }


    #endregion

    #region Methods

    /// <summary>
    /// Raw data wins when both flags are set. If neither is set, no sensor start method is called,
    /// yet the state still switches to running and polling begins.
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

    /// <summary>
    /// One _sensor.Stop call ends either mode; the timer is stopped first so polling ends before
    /// the sensor stops.
    /// </summary>
    public void Stop()
    {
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

    public bool CanStart
    {
      get { return !_running; }
    }

    public bool CanStop
    {
      get { return _running; }
    }

    /// <summary>
    /// Always true, so Configure stays enabled even while measuring, unlike the running-based
    /// guards above.
    /// </summary>
    public bool CanConfigure
    {
      get { return true; }
    }

    /// <summary>
    /// Depends only on the prefix of the machine name; Hidden keeps the layout space reserved,
    /// whereas Collapsed would remove it.
    /// </summary>
    public Visibility ConfigurationVisible
    {
      get
      {
        return System.Environment.MachineName.StartsWith("LE-")
          ? Visibility.Visible : Visibility.Hidden;
      }
    }

    #endregion
  }
}
