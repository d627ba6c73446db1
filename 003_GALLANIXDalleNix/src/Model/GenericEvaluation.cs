/*
 * Classifies a tank as no tank, empty, full or dirty from four integer readings, with a debounce
 * so that some changes need two readings. Update runs the handler for the current state, and each
 * handler either sets one transition counter straight to TransitionCount, adds one to it, or
 * clears all counters. Update then switches to the state whose counter has reached TransitionCount
 * and clears every counter. Counters that were only incremented carry over between calls until a
 * clearing path runs, so the two readings behind a debounced change need not come back to back.
 */
using System;
using System.Threading;

namespace GALLANIX.DalleNix.Model
{
    public class GenericEvaluation
    {
        /// <summary>
        /// Starts at the enum's default value and changes only inside Update.
        /// </summary>
        private EvaluationState _state;
        private readonly EvaluationParameters _evaluation;

        public GenericEvaluation(EvaluationParameters parameters)
        {
            _evaluation = parameters;
        }

        /// <summary>
        /// The threshold every counter must reach. Handlers that assign it directly cause the
        /// change on the same Update, and handlers that increment need two qualifying calls.
        /// </summary>
        private const int TransitionCount = 2;


        private int _transitionToFullTankCounter;
        private int _transitionToEmptyTankCounter;
        private int _transitionToNoTankCounter;
        private int _transitionToDirtyTankCounter;

        /// <summary>
        /// The arguments reach the handlers by position, so cFernNah arrives as fernMinusNah,
        /// cObenUnten as obenMinusUnten and cLzv as lzv.
        /// </summary>
        public EvaluationState Update(int cFernNah, int cObenUnten, int cLzv, int c56)
        {

            var newState = _state;

            // A value outside the five handled states throws, leaving the state and the counters
            // untouched.
            switch (_state)
            {
                case EvaluationState.Init:
                    Init(cFernNah, cObenUnten, cLzv, c56);
                    break;
                case EvaluationState.NoTank:
                    NoTank(cFernNah, cObenUnten, cLzv, c56);
                    break;
                case EvaluationState.EmptyTank:
                    EmptyTank(cFernNah, cObenUnten, cLzv, c56);
                    break;
                case EvaluationState.FullTank:
                    FullTank(cFernNah, cObenUnten, cLzv, c56);
                    break;
                case EvaluationState.DirtyTank:
                    DirtyTank(cFernNah, cObenUnten, cLzv, c56);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            // No handler ever raises the counter of its own state, and only one counter changes
            // per call, so at most one counter can be at the threshold here. If several were, the
            // last check, DirtyTank, would win.
            if (_transitionToNoTankCounter >= TransitionCount)
            {
                newState = EvaluationState.NoTank;
            }
            if (_transitionToFullTankCounter >= TransitionCount)
            {
                newState = EvaluationState.FullTank;
            }
            if (_transitionToEmptyTankCounter >= TransitionCount)
            {
                newState = EvaluationState.EmptyTank;
            }
            if (_transitionToDirtyTankCounter >= TransitionCount)
            {
                newState = EvaluationState.DirtyTank;
            }

            // Counters are cleared only on a change, so partial counts survive while the state
            // holds. For example, in EmptyTank a NoTank-range reading makes the no-tank counter 1,
            // a biofilm reading without water makes the dirty counter 1, and a second NoTank-range
            // reading lifts the no-tank counter to 2 and switches to NoTank.
            if (newState != _state)
            {
                ResetTransitionCounters();
                _state = newState;
            }

            return _state;
        }

        private void ResetTransitionCounters()
        {
            _transitionToFullTankCounter = 0;
            _transitionToEmptyTankCounter = 0;
            _transitionToNoTankCounter = 0;
            _transitionToDirtyTankCounter = 0;
        }

        /// <summary>
        /// Only blocks the caller for 100 ms; no state or counter changes.
        /// </summary>
        public void Stop()
        {
            Thread.Sleep(100);
        }

        /// <summary>
        /// Bounds are exclusive on both sides. With threshold 100 and radius 10, 89 and 111 are
        /// outside and 91 to 109 are inside, while exactly 90 or 110 is neither outside nor inside.
        /// </summary>
        private bool IsObenMinusUntenOutsideEqualityRadius(int obenMinusUnten)
        {
            if (obenMinusUnten < _evaluation.TopBottomThreshold - _evaluation.TopBottomRadius
                || obenMinusUnten > _evaluation.TopBottomThreshold + _evaluation.TopBottomRadius)
            {
                return true;
            }
            return false;
        }

        private bool IsObenMinusUntenInsideEqualityRadius(int obenMinusUnten)
        {
            if ((obenMinusUnten > _evaluation.TopBottomThreshold - _evaluation.TopBottomRadius)
                && (obenMinusUnten < _evaluation.TopBottomThreshold + _evaluation.TopBottomRadius))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Both ends are exclusive, so a value equal to NoTankMinimum or NoTankMaximum is not in
        /// range. The handlers test the empty, no-tank and full ranges in that order, so where
        /// ranges overlap the earlier one decides.
        /// </summary>
        private bool IsInNoTankRange(int fernMinusNah)
        {
            if (fernMinusNah > _evaluation.NoTankMinimum && fernMinusNah < _evaluation.NoTankMaximum)
            {
                return true;
            }
            return false;
        }

        private bool IsInEmptyTankRange(int fernMinusNah)
        {
            if (fernMinusNah > _evaluation.EmptyTankMinimum && fernMinusNah < _evaluation.EmptyTankMaximum)
            {
                return true;
            }
            return false;
        }

        private bool IsInFullTankRange(int fernMinusNah)
        {
            if (fernMinusNah > _evaluation.FullTankMinimum && fernMinusNah < _evaluation.FullTankMaximum)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The value must be strictly above the threshold; a value equal to it counts as no
        /// biofilm.
        /// </summary>
        private bool DoWeHaveBiofilm(int lzv)
        {
            if (lzv > _evaluation.BioFilmThreshold)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Water means a value below the threshold; at exactly the threshold, both C56DetectsWater
        /// and C56DetectsNoWater are false.
        /// </summary>
        private bool C56DetectsWater(int c56)
        {
            if (c56 < _evaluation.C56Threshold)
            {
                return true;
            }
            return false;
        }

        private bool C56DetectsNoWater(int c56)
        {
            if (c56 > _evaluation.C56Threshold)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Every matching branch sets a counter straight to TransitionCount, so the first matching
        /// Update leaves Init at once. A reading that matches nothing clears the counters and stays
        /// in Init. The conductive check runs first and overrides the distance ranges.
        /// </summary>
        private void Init(int fernMinusNah, int obenMinusUnten, int lzv, int c56)
        {
            // biofilm or top and bottom not similar (conductive)
            if (DoWeHaveBiofilm(lzv) || IsObenMinusUntenOutsideEqualityRadius(obenMinusUnten))
            {
                // Within the conductive branch, water decides between full and dirty; a c56 equal
                // to the threshold counts as no water and leads to dirty.
                if (C56DetectsWater(c56))
                {
                    _transitionToFullTankCounter = TransitionCount;
                    return;
                }
                _transitionToDirtyTankCounter = TransitionCount;
                return;
            }

            if (IsInEmptyTankRange(fernMinusNah))
            {
                _transitionToEmptyTankCounter = TransitionCount;
                return;
            }

            if (IsInNoTankRange(fernMinusNah))
            {
                _transitionToNoTankCounter = TransitionCount;
                return;
            }

            if (IsInFullTankRange(fernMinusNah))
            {
                if (C56DetectsWater(c56))
                {
                    _transitionToFullTankCounter = TransitionCount;
                    return;
                }
                _transitionToDirtyTankCounter = TransitionCount;
                return;
            }

            ResetTransitionCounters();
        }

        /// <summary>
        /// Only the dirty change from the conductive branch is debounced; empty and full readings
        /// switch on the same Update. A reading still in the no-tank range clears partial counts.
        /// </summary>
        private void NoTank(int fernMinusNah, int obenMinusUnten, int lzv, int c56)
        {
            if (DoWeHaveBiofilm(lzv) || IsObenMinusUntenOutsideEqualityRadius(obenMinusUnten))
            {
                if (C56DetectsWater(c56))
                {
                    _transitionToFullTankCounter = TransitionCount;
                    return;
                }
                _transitionToDirtyTankCounter++;
                return;
            }

            if (IsInEmptyTankRange(fernMinusNah))
            {
                _transitionToEmptyTankCounter = TransitionCount;
                return;
            }

            if (IsInNoTankRange(fernMinusNah))
            {
                ResetTransitionCounters();
                return;
            }

            if (IsInFullTankRange(fernMinusNah))
            {
                if (C56DetectsWater(c56))
                {
                    _transitionToFullTankCounter = TransitionCount;
                    return;
                }
                _transitionToDirtyTankCounter = TransitionCount;
                return;
            }

            ResetTransitionCounters();
        }

        /// <summary>
        /// Dirty from the conductive branch and NoTank are debounced, while full, and dirty from
        /// the full range, switch at once. A reading still in the empty range clears partial
        /// counts.
        /// </summary>
        private void EmptyTank(int fernMinusNah, int obenMinusUnten, int lzv, int c56)
        {
            if (DoWeHaveBiofilm(lzv) || IsObenMinusUntenOutsideEqualityRadius(obenMinusUnten))
            {
                if (C56DetectsWater(c56))
                {
                    _transitionToFullTankCounter = TransitionCount;
                    return;
                }
                _transitionToDirtyTankCounter++;
                return;
            }

            if (IsInEmptyTankRange(fernMinusNah))
            {
                ResetTransitionCounters();
                return;
            }

            if (IsInNoTankRange(fernMinusNah))
            {
                _transitionToNoTankCounter++;
                return;
            }

            if (IsInFullTankRange(fernMinusNah))
            {
                if (C56DetectsWater(c56))
                {
                    _transitionToFullTankCounter = TransitionCount;
                    return;
                }
                _transitionToDirtyTankCounter = TransitionCount;
                return;
            }

            ResetTransitionCounters();
        }

        /// <summary>
        /// A conductive or full-range reading with water confirms the state and clears counts.
        /// Without water, the conductive branch needs two readings to reach dirty, while a
        /// full-range reading switches to dirty at once.
        /// </summary>
        private void FullTank(int fernMinusNah, int obenMinusUnten, int lzv, int c56)
        {
            if (DoWeHaveBiofilm(lzv) || IsObenMinusUntenOutsideEqualityRadius(obenMinusUnten))
            {
                if (C56DetectsWater(c56))
                {
                    ResetTransitionCounters();
                    return;
                }
                _transitionToDirtyTankCounter++;
                return;
            }

            if (IsInEmptyTankRange(fernMinusNah))
            {
                _transitionToEmptyTankCounter = TransitionCount;
                return;
            }

            if (IsInNoTankRange(fernMinusNah))
            {
                _transitionToNoTankCounter++;
                return;
            }

            if (IsInFullTankRange(fernMinusNah))
            {
                if (C56DetectsWater(c56))
                {
                    ResetTransitionCounters();
                    return;
                }
                _transitionToDirtyTankCounter = TransitionCount;
                return;
            }

            ResetTransitionCounters();
        }

        /// <summary>
        /// Water in the conductive or full-range branch switches to full at once; without water,
        /// both branches confirm dirty and clear counts. Empty switches at once, and no tank needs
        /// two readings.
        /// </summary>
        private void DirtyTank(int fernMinusNah, int obenMinusUnten, int lzv, int c56)
        {
            if (DoWeHaveBiofilm(lzv) || IsObenMinusUntenOutsideEqualityRadius(obenMinusUnten))
            {
                if (C56DetectsWater(c56))
                {
                    _transitionToFullTankCounter = TransitionCount;
                    return;
                }
                ResetTransitionCounters();
                return;
            }

            if (IsInEmptyTankRange(fernMinusNah))
            {
                _transitionToEmptyTankCounter = TransitionCount;
                return;
            }

            if (IsInNoTankRange(fernMinusNah))
            {
                _transitionToNoTankCounter++;
                return;
            }

            if (IsInFullTankRange(fernMinusNah))
            {
                if (C56DetectsWater(c56))
                {
                    _transitionToFullTankCounter = TransitionCount;
                    return;
                }
                ResetTransitionCounters();
                return;
            }

            ResetTransitionCounters();
        }

        private void Evaluation(int fernMinusNah, int obenMinusUnten, int lzv, int c56)
        {
            if (!DoWeHaveBiofilm(lzv) &&
                !IsObenMinusUntenOutsideEqualityRadius(obenMinusUnten) &&
                !IsInEmptyTankRange(fernMinusNah) &&
                !IsInNoTankRange(fernMinusNah) &&
                IsInFullTankRange(fernMinusNah))
            {
                C56DetectsWater(c56);
            }
        }
    }

}
