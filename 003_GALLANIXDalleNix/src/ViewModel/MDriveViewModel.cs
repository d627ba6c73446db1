/*
 * Shows and edits the motion settings of an IMDrive and issues moves from key presses. Every
 * getter queries the drive on each read. A 100 ms dispatcher timer is started in the constructor
 * and never stopped here; it re-notifies position, motion and error state, so the view polls them
 * continuously. Setters write to the drive, and most of them raise a notification so the view
 * reads the drive's value back.
 */
using System;
using System.Windows.Input;
using System.Windows.Threading;
using Caliburn.Micro;
using LinearSlideController.MDrive;

namespace GALLANIX.DalleNix.ViewModel
{
  public class MDriveViewModel : Screen
  {
    #region Constants and Fields

    private readonly IMDrive _drive;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Local inputs for the two move commands; they are never read from the drive and are reset to
    /// 0 after each move.
    /// </summary>
    private int _moveRelativeValue;
    private int _moveAbsoluteValue;

    #endregion

    #region Constructor

    public MDriveViewModel(IMDrive drive)
    {
      DisplayName = "Drive";
      _drive = drive;
      _timer = new DispatcherTimer();
      _timer.Interval = TimeSpan.FromMilliseconds(100);
      _timer.Tick += _timer_Tick;
      // Unlike the sensor view models, polling starts at construction, so the drive is queried
      // every 100 ms for as long as the timer runs.
      _timer.Start();
    }

    void _timer_Tick(object sender, EventArgs e)
    {
      NotifyOfPropertyChange("ActualPosition");
      NotifyOfPropertyChange("IsMoving");
      NotifyOfPropertyChange("ErrorCode");
    }

    #endregion

    #region Properties
    /// <summary>
    /// Notifying after the write makes the view call the getter again, which asks the drive instead
    /// of echoing the typed value.
    /// </summary>
    public int Acceleration
    {
      get { return _drive.GetAcceleration(); }
      set
      {
        _drive.SetAcceleration(value);
        NotifyOfPropertyChange("Acceleration");
      }
    }

    public int Deceleration
    {
      get { return _drive.GetDeceleration(); }
      set
      {
        _drive.SetDeceleration(value);
        NotifyOfPropertyChange("Deceleration");
      }
    }

    public int HoldCurrent
    {
      get { return _drive.GetHoldCurrent(); }
      set
      {
        _drive.SetHoldCurrent(value);
        NotifyOfPropertyChange("HoldCurrent");
      }
    }

    public int RunCurrent
    {
      get { return _drive.GetRunCurrent(); }
      set
      {
        _drive.SetRunCurrent(value);
        NotifyOfPropertyChange("RunCurrent");
      }
    }

    public int InitialVelocity
    {
      get { return _drive.GetInitialVelocity(); }
      set
      {
        _drive.SetInitialVelocity(value);
        NotifyOfPropertyChange("InitialVelocity");
      }
    }

    public int MaximumVelocity
    {
      get { return _drive.GetMaximumVelocity(); }
      set
      {
        _drive.SetMaximumVelocity(value);
        NotifyOfPropertyChange("MaximumVelocity");
      }
    }
    public int ActualPosition
    {
      get { return _drive.GetCurrentPostion(); }
    }

    #endregion

    #region Methods

    public void ClearError()
    {
      // Writing 0 as the error number clears it; ErrorCode shows the result on the next tick,
      // within 100 ms.
      _drive.SetErrorNumber(0);
    }

    public void ZeroPosition()
    {
      _drive.SetZeroPosition();
    }

    public bool EncoderMode
    {
      get { return _drive.GetEncoderMode(); }
      set 
      {
        _drive.SetEncoderMode(value);
        // Refresh notifies every property, so all getters query the drive again after the encoder
        // mode changes.
        Refresh();
      }
    }

    public bool PostionMaintanance
    {
      get { return _drive.GetPostionMaintanance(); }
      // This setter, like those of StallMode and StallFactor, raises no notification, so the view
      // is not told to read the drive's value back.
      set
      {
        _drive.SetPostionMaintanance(value);
      }
    }

    public int MoveRelativeValue
    {
      get
      {
        return _moveRelativeValue;
      }
      set
      {
        _moveRelativeValue = value;
        NotifyOfPropertyChange("MoveRelativeValue");
      }
    }

    public int MoveAbsoluteValue
    {
      get
      {
        return _moveAbsoluteValue;
      }
      set
      {
        _moveAbsoluteValue = value;
        NotifyOfPropertyChange("MoveAbsoluteValue");
      }
    }

    public int ErrorCode
    {
      get { return _drive.GetErrorNumber(); }
    }

    public bool StallMode
    {
      get { return _drive.GetStallMode(); }
      set
      {
        _drive.SetStallMode(value);
      }
    }

    public int StallFactor
    {
      get { return _drive.GetStallFactor(); }
      set
      {
        _drive.SetStallFactor(value);
      }
    }

    public bool IsMoving
    {
      get { return _drive.IsMoving(); }
    }

    /// <summary>
    /// Only the Return key sends the move. For example, typing 500 and pressing Return calls
    /// MoveRelative(500) and clears the box to 0, so a second Return sends a move of 0.
    /// </summary>
    public void MoveRelative(object sender, KeyEventArgs eventArgs)
    {
      if (eventArgs.Key == Key.Return)
      {
        _drive.MoveRelative(MoveRelativeValue);
        MoveRelativeValue = 0;
      }
    }

    /// <summary>
    /// Same pattern with an absolute target; after the reset, a further Return moves to position 0.
    /// </summary>
    public void MoveAbsolute(object sender, KeyEventArgs eventArgs)
    {
      if (eventArgs.Key == Key.Return)
      {
        _drive.MoveAbsolute(MoveAbsoluteValue);
        MoveAbsoluteValue = 0;
      }
    }

    #endregion
  }
}
