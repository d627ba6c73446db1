/*
 * Maps one entry's enum and tick-count fields to view-friendly ints and nanoseconds. Link step
 * modes are offered only for entries after the first, because a link target must be an earlier
 * entry. The choices for that target are the indices 0 to Index-1. LinkEnabled is derived from
 * StepMode, so changing the mode also refreshes it.
 */
using Gallanix.Measurement.Model;
using System;
using System.Collections.Generic;

namespace GALLANIX.DalleNix.ViewModel
{
    /// <summary>
    /// Edits one Daltavex scan list entry. Every setter writes straight into the shared options or
    /// parameters objects and then raises Changed, so the caller sees each edit at once.
    /// </summary>
    public class DaltavexOptionsViewModel : Caliburn.Micro.Screen, IOptionsViewModel
    {
        public Action Changed { get; set; }

        private DaltavexParameters _parameters;
        private DaltavexOptions _options;
        private TimingCalculator _timingCalculator = new TimingCalculator(48000000);
        private List<int> _linkIndices;

        public DaltavexOptionsViewModel(IScanListOptions options, IScanListParameters parameters, int index)
        {
            DisplayName = "Options";
            _options = options as DaltavexOptions;
            _parameters = parameters as DaltavexParameters;

            Index = index;
            // The first entry has no earlier entry to link to, so it gets only the two non-link
            // modes.
            if (index == 0)
            {
                StepModes = new List<string> { "Fixed", "Dynamic" };
            }
            else
            {
                StepModes = new List<string> { "Fixed", "Dynamic", "SoftLink", "HardLink" };
            }
        }

        public List<string> StepModes { get; private set; }

        public int Index { get; set; }

        public int TimingMode
        {
            get => (int)_options.TimingMode;
            set
            {
                _options.TimingMode = (TimingMode)value;
                Changed?.Invoke();
            }
        }

        public int DacMode
        {
            get => (int)_options.DacMode;
            set
            {
                _options.DacMode = (DacMode)value;
                Changed?.Invoke();
            }
        }

        public uint PulseLength
        {
            // The parameters hold a tick count; the calculator converts it both ways so the view
            // works in nanoseconds.
            get => _timingCalculator.TicksToNanoSeconds(_parameters.PulseLength);
            set
            {
                _parameters.PulseLength = (byte)_timingCalculator.NanoSecondsToTicks(value);
                Changed?.Invoke();
            }
        }

        public ushort Steps
        {
            get => _parameters.StepCount;
            set
            {
                _parameters.StepCount = value;
                Changed?.Invoke();
            }
        }

        public bool LinkEnabled
        {
            get
            {
                // Entry 0 never reports links as enabled, whatever mode is stored.
                if (Index == 0)
                {
                    return false;
                }

                return _options.StepMode == Gallanix.Measurement.Model.StepMode.LinkHard || _options.StepMode == Gallanix.Measurement.Model.StepMode.LinkSoft;
            }
        }

        public int StepMode
        {
            get => (int)_options.StepMode;
            set
            {
                _options.StepMode = (StepMode)value;
                // LinkEnabled has no setter of its own, so it is raised here to let the view show
                // or hide the link selector.
                NotifyOfPropertyChange(() => LinkEnabled);
                Changed?.Invoke();
            }
        }

        public byte LinkIndex
        {
            get => _parameters.LinkIndex;
            set
            {
                _parameters.LinkIndex = value;
                Changed?.Invoke();
            }
        }

        public List<int> LinkIndices
        {
            get
            {
                // Built once, on first read, from Index at that moment. For example, Index 3 gives
                // 0, 1, 2 and Index 0 gives an empty list. Later changes to Index do not rebuild
                // it.
                if (_linkIndices == null)
                {
                    _linkIndices = new List<int>();
                    for (int i = 0; i < Index; i++)
                    {
                        _linkIndices.Add(i);
                    }
                }
                return _linkIndices;
            }
        }

    }
}
