/*
 * Tracks a tank through a small state machine: each Update call moves between NoTank, EmptyTank
 * and FullTank based on the tank flag and the level. It then recomputes BioFilm from the bio value
 * and returns the new state. The state stays in _state between calls, so the result depends on the
 * whole sequence of calls and not only on the latest input.
 */
using System.Runtime.Versioning;


using Caliburn.Micro;

namespace GALLANIX.DalleNix.Model
{
  public class GenericEvaluationSimplified
  {
    private EvaluationState _state;

    private readonly EvaluationParameters _evaluation;

    private const int TransitionCount = 2;

    public GenericEvaluationSimplified(EvaluationParameters parameters)
    {
      _evaluation = parameters;
    }

    /// <summary>
    /// Dispatches on the current state. A call in Undefined only chooses between NoTank and
    /// EmptyTank, so reaching FullTank takes at least two calls.
    /// </summary>
    public EvaluationState Update(bool tank, double level, double bio)
    {
      if (_state == EvaluationState.Undefined)
      {
        Init(tank, level, bio);
      }
      else if (_state == EvaluationState.NoTank)
      {
        NoTank(tank, level, bio);
      }
      else if (_state == EvaluationState.EmptyTank)
      {
        EmptyTank(tank, level, bio);
      }
      else if (_state == EvaluationState.FullTank)
      {
        FullTank(tank, level, bio);
      }

      BioFilm = DoWeHaveBiofilm(bio);

      return _state;
    }

    public bool BioFilm { get; set; }

    /// <summary>
    /// Values below 0.7 count as biofilm: 0.69 gives true, and exactly 0.7 gives false.
    /// </summary>
    private bool DoWeHaveBiofilm(double lzv)
    {
      if (lzv < 0.7)
      {
        return true;
      }
      else
      {
        return false;
      }
    }


    void Init(bool tank, double level, double bio)
    {
      if (tank)
      {
        _state = EvaluationState.EmptyTank;
        return;
      }
      else
      {
        _state = EvaluationState.NoTank;
      }
    }

    void NoTank(bool tank, double level, double bio)
    {
      if (tank)
      {
        _state = EvaluationState.EmptyTank;
        return;
      }
      else
      {
        _state = EvaluationState.NoTank;
      }
    }

    void EmptyTank(bool tank, double level, double bio)
    {
      if (tank)
      {
        // The tank becomes full above 35 but only becomes empty again below 30 in FullTank. A
        // level between 30 and 35 therefore keeps the current state: 33 stays EmptyTank here and
        // stays FullTank there.
        if (level > 35)
        {
          _state = EvaluationState.FullTank;
        }

        return;
      }
      else
      {
        _state = EvaluationState.NoTank;
      }
    }

    void FullTank(bool tank, double level, double bio)
    {
      if (tank)
      {
        if (level < 30)
        {
          _state = EvaluationState.EmptyTank;
        }

        return;
      }
      else
      {
        _state = EvaluationState.NoTank;
      }
    }
  }
}
