/*
 * Edits and controls a remote monitor resolved from the IoC container when the view model is
 * built. Start and Stop call the monitor and then Refresh, so CanStart and CanStop are re-read
 * from its Running flag. Save calls SaveConfiguration after the settings have been assigned
 * through the properties.
 */
using Caliburn.Micro;
using RemoteMonitoring;

namespace GALLANIX.DalleNix.ViewModel
{
  public class RemoteMonitorConfigurationViewModel : Screen
  {
    #region Constants and Fields

    private readonly IRemoteMonitor _monitor;
    #endregion

    #region Constructor

    public RemoteMonitorConfigurationViewModel()
    {
      DisplayName = "Monitoring";
      _monitor = IoC.Get<IRemoteMonitor>();
    }

    #endregion

    #region Properties

    public void Start()
    {
      _monitor.Start();
      Refresh();
    }

    public void Save()
    {
      _monitor.SaveConfiguration();
    }

    public bool CanStart
    {
      get
      {
        return !_monitor.Running;
      }
    }

    public void Stop()
    {
      _monitor.Close();
      Refresh();
    }

    public bool CanStop
    {
      get
      {
        return _monitor.Running;
      }
    }

    public int Interval
    {
      get { return _monitor.Interval; }
      set
      {
        _monitor.Interval = value;
        NotifyOfPropertyChange("Interval");
      }
    }

    /// <summary>
    /// The Autostart and Server setters raise no notification, unlike Interval.
    /// </summary>
    public bool Autostart
    {
      get { return _monitor.Autostart; }
      set { _monitor.Autostart = value; }
    }

    public string Server
    {
      get { return _monitor.Server; }
      set
      {
        _monitor.Server = value;
      }
    }

    public string Channel
    {
      get { return _monitor.Channel; }
    } 
    #endregion
  }

}
