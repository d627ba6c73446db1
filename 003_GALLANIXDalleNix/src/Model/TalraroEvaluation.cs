/*
 * Classifies a tank from two readings, diff and lzv, as having no tank, an empty tank, a full tank
 * or a dirty tank, using settable thresholds. Update runs the handler for the current state; each
 * handler tests diff against ranges with both bounds exclusive and may switch state. Wetting is
 * then recomputed from the same reading. A reading that falls in no tested range leaves the state
 * unchanged.
 */
namespace GALLANIX.DalleNix.Model
{
    public enum EvaluationState
    {
        // Init and Undefined: the state an evaluation starts in, before its first reading.
        Undefined,
        Init = Undefined,
        NoTank,
        EmptyTank,
        FullTank,
        DirtyTank
    }

    public class TalraroEvaluation
    {
        public int NoTankMinimum { get; set; } = 320;
        public int NoTankMaximum { get; set; } = 550;
        public int EmptyTankMinimum { get; set; } = 600;
        public int EmptyTankMaximum { get; set; } = 5000;
        public int FullTankMaximum { get; set; } = 300;

        public int FullTankMinimum { get; set; }

        public int BioFilmThreshold { get; set; } = 69;
        public int WettingThreshold { get; set; } = 1000;
        public int WettingBioThreshold { get; set; } = -50;

        public bool Wetting { get; set; }

        /// <summary>
        /// Starts in NoTank. No handler ever assigns Undefined, so the default branch of Update is
        /// not reached.
        /// </summary>
        private EvaluationState _state = EvaluationState.NoTank;

        public EvaluationState State
        {
            get { return _state; }
        }

        /// <summary>
        /// Example from NoTank with default thresholds: diff 1200 and lzv 10 lie in (600, 5000),
        /// giving EmptyTank. Since 1200 &gt; 1000, Wetting becomes true.
        /// </summary>
        public void Update(int diff, int lzv)
        {
            switch (_state)
            {
                case EvaluationState.NoTank:
                    NoTank(diff, lzv);
                    break;

                case EvaluationState.EmptyTank:
                    EmptyTank(diff, lzv);
                    break;

                case EvaluationState.FullTank:
                    FullTank(diff, lzv);
                    break;

                case EvaluationState.DirtyTank:
                    DirtyTank(diff, lzv);
                    break;

                default:
                    throw new System.ArgumentOutOfRangeException();
            }

            // Both comparisons are strict. With the defaults, diff 1000 or lzv -50 alone leaves
            // Wetting false.
            if (diff > WettingThreshold || lzv < WettingBioThreshold)
            {
                Wetting = true;
            }
            else
            {
                Wetting = false;
            }
        }

        private void NoTank(int diff, int lzv)
        {
            // The later else-if reaches the same DirtyTank result for these inputs. lzv exactly 69
            // also ends as dirty, because the later test requires lzv < 69.
            if (lzv > BioFilmThreshold && diff > FullTankMinimum && diff < FullTankMaximum)
            {
                _state = EvaluationState.DirtyTank;
            }

            if (diff > EmptyTankMinimum && diff < EmptyTankMaximum)
            {
                _state = EvaluationState.EmptyTank;
            }
            else if (diff > FullTankMinimum && diff < FullTankMaximum)
            {
                // Biofilm will only appears with a full tank.
                if (lzv < BioFilmThreshold)
                {
                    _state = EvaluationState.FullTank;
                }
                else
                {
                    _state = EvaluationState.DirtyTank;
                }
            }
        }

        private void EmptyTank(int diff, int lzv)
        {
            // EmptyTank has no branch for the empty range itself, so such readings keep the state.
            if (diff > NoTankMinimum && diff < NoTankMaximum)
            {
                _state = EvaluationState.NoTank;
            }
            else if (diff > FullTankMinimum && diff < FullTankMaximum)
            {
                // Biofilm will only appears with a full tank.
                if (lzv < BioFilmThreshold)
                {
                    _state = EvaluationState.FullTank;
                }
                else
                {
                    _state = EvaluationState.DirtyTank;
                }
            }
        }

        private void FullTank(int diff, int lzv)
        {
            if (diff > NoTankMinimum && diff < NoTankMaximum)
            {
                _state = EvaluationState.NoTank;
            }
            else if (diff > EmptyTankMinimum && diff < EmptyTankMaximum)
            {
                _state = EvaluationState.EmptyTank;
            }
            else if (diff > FullTankMinimum && diff < FullTankMaximum)
            {
                // Biofilm will only appears with a full tank.
                if (lzv < BioFilmThreshold)
                {
                    _state = EvaluationState.FullTank;
                }
                else
                {
                    _state = EvaluationState.DirtyTank;
                }
            }
        }

        private void DirtyTank(int diff, int lzv)
        {
            // Leaving DirtyTank for NoTank also requires lzv below the biofilm threshold.
            // Otherwise the tank stays dirty.
            if (diff > NoTankMinimum && diff < NoTankMaximum)
            {
                if (lzv < BioFilmThreshold)
                {
                    _state = EvaluationState.NoTank;
                }
                else
                {
                    _state = EvaluationState.DirtyTank;
                }
            }
            else if (diff > EmptyTankMinimum && diff < EmptyTankMaximum)
            {
                _state = EvaluationState.EmptyTank;
            }
            else if (diff > FullTankMinimum && diff < FullTankMaximum)
            {
                // Biofilm will only appears with a full tank.
                if (lzv < BioFilmThreshold)
                {
                    _state = EvaluationState.FullTank;
                }
                else
                {
                    _state = EvaluationState.DirtyTank;
                }
            }
        }
    }
}
