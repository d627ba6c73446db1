/*
 * A bindable force test step: Active and WaitTime raise change notifications through
 * Caliburn.Micro's PropertyChangedBase, and the other properties are plain auto-properties.
 */
using Caliburn.Micro;


namespace GALLANIX.DalleNix.Model
{
  public class ForceTestStep : PropertyChangedBase
  {
    private bool _active;
    private int _waitTime;

    public ForceTestStep()
    {
      Active = false;
      Force = 0;
      WaitTime = 5;
    }


    public bool Active
    {
      get { return _active; }
      set
      {
        if (value.Equals(_active)) return;
        _active = value;
        this.NotifyOfPropertyChange("Active");
      }
    }

    public string Direction { get; set; }

    public double Force { get; set; }

    public int WaitTime
    {
      get { return _waitTime; }
      set
      {
        // Values below 100 are ignored and leave the stored time unchanged, but the change
        // notification is raised anyway.
        if (value >= 100) _waitTime = value;

        NotifyOfPropertyChange("WaitTime");
      }
    }

    public int SampleCount { get; set; }

    public bool Solenoid { get; set; }
  }
}
