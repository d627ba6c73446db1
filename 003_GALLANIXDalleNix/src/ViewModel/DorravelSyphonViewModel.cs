/*
 * Reads a transmission value from a sensor found through the signal manager and turns it into a
 * two-state level with hysteresis for display. The constructor finds and starts the sensor, then
 * starts a 250 ms dispatcher timer. That timer stops only if an update throws something other than
 * a divide-by-zero. Each tick reads the value, updates _state and notifies the view. The class
 * also offers that one signal again as a signal source.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Caliburn.Micro;
using GALLANIX.DalleNix.Model;
using SignalManagement;

namespace GALLANIX.DalleNix.ViewModel
{
  public class DorravelSyphonViewModel : Screen, ISignalSource
  {
    private readonly DispatcherTimer _refreshTimer;
    private CorTecSensor _sensor;
    /// <summary>
    /// Level kept between ticks; it changes only when Transmission leaves the band from 45 to 65.
    /// </summary>
    private bool _state;
    private readonly ShellViewModel _shellViewModel;
    private ISignal _transmissionSignal;

    public DorravelSyphonViewModel(ShellViewModel shellViewModel)
    {
      DisplayName = "Sensor";
      _shellViewModel = shellViewModel;
      // Runs before the timer exists, so a failed lookup leaves _sensor null before the first
      // tick.
      CreateSensor();
      _refreshTimer = new DispatcherTimer();
      _refreshTimer.Interval = System.TimeSpan.FromMilliseconds(250);
      _refreshTimer.Tick += _refreshTimer_Tick;
      _refreshTimer.Start();
    }

    void _refreshTimer_Tick(object sender, System.EventArgs e)
    {
      UpdateVisualization();
    }

    #region Properties

    public Visibility ValuesVisible
    {
      // Checks on every read for a file relative to the process's current directory; Collapsed
      // removes the values from layout when the file is absent.
      get { return (System.IO.File.Exists("ct.dll")) ? Visibility.Visible : Visibility.Collapsed; }
    }

    #endregion

    private void CreateSensor()
    {
      #region Sensor

      try
      {
        // The sensor the shell connected on its port and initialised.
        _sensor = IoC.Get<ISignalManager>().SignalSources.OfType<CorTecSensor>().First();

        // If no signal name contains that text the field stays null, the first tick's read throws,
        // and UpdateVisualization stops polling.
        _transmissionSignal = _sensor.GetSignals().FirstOrDefault(s => s.Name.Contains("Transmission"));

        _sensor.StartMeasurement();

      }
      catch (System.Exception x)
      {
        // Any failure above, including First finding no matching sensor, leaves _sensor null, so
        // UpdateSensor does nothing on every later tick.
        MessageBox.Show("Fehler beim Initialisieren von Sensor1:\n " + x.Message);
        _sensor = null;
      }
      #endregion
    }

    private void UpdateSensor()
    {
      if (_sensor != null)
      {
        Transmission = (int)_transmissionSignal.GetValue();

        // Hysteresis: the full state drops only below 45 and the empty state rises only above 65.
        // For example, readings 70, 50, 40 give true, true, false, and a later 50 stays false.
        if (_state)
        {
          if (Transmission < 45)
          {
            _state = false;
          }
        }
        else
        {
          if (Transmission > 65)
          {
            _state = true;
          }
        }


        NotifyOfPropertyChange("SensorState");
        NotifyOfPropertyChange("Transmission");

      }
    }

    private void UpdateVisualization()
    {
      try
      {
        // A DivideByZeroException is swallowed and the next tick tries again; any other exception
        // stops the timer for good and shows the message.
        UpdateSensor();
      }
      catch (System.DivideByZeroException)
      { }
      catch (System.Exception x)
      {
        _refreshTimer.Stop();
        MessageBox.Show("Es ist ist folgender Fehler aufgetreten: " + x.Message +
                        "\nDie Anwendung muss neu gestartet werden.");
      }
    }

    #region Properties

    public string SensorState
    {
      get { return StateToString(_state); }
    }

    private string StateToString(bool state)
    {
      return state ? "Voll" : "Leer";
    }
    #endregion

    #region IGetSignals Member

    public IEnumerable<ISignal> GetSignals()
    {
      // Always yields exactly one element, which is null if the signal was not found or the lookup
      // failed before it was set.
      yield return _transmissionSignal;
    }

    #endregion

    public string Name
    {
      get { return "Fabrikam Siphon"; }
    }
    
    #region Transmission
    public int Transmission { get; set; }
    #endregion
  }
}
