/*
 * Shows bits 0 and 1 of a shared output mask byte as two independent checkboxes, so none, either
 * or both channels can be chosen. Each setter changes only its own bit and leaves the other bits
 * of the byte as they were.
 */
using Gallanix.Measurement.Model;
using System;

namespace GALLANIX.DalleNix.ViewModel
{
    public class CortecOptionsViewModel : Caliburn.Micro.Screen, IOptionsViewModel
    {
        public Action Changed { get; set; }

        private CortecOptions _options;

        public CortecOptionsViewModel(IScanListOptions options, IScanListParameters parameters, int index)
        {
            _options = options as CortecOptions;

            Index = index;
        }

        public int Index { get; set; }

        public bool UseChannel0
        {
            get => (_options.PrbsOutputMask & 1) != 0;
            set
            {
                if (value)
                {
                    _options.PrbsOutputMask |= (1 << 0);
                }
                else
                {
                    // Clearing ANDs with the inverse mask. For example, ~(1 << 0) has every bit
                    // set except bit 0, so a mask of 3 becomes 2. The unchecked byte cast lets the
                    // negative int result fit the byte field.
                    _options.PrbsOutputMask &= unchecked((byte)(~(1 << 0)));
                }
                NotifyOfPropertyChange(() => UseChannel0);
                NotifyOfPropertyChange(() => UseChannel1);
            }
        }

        public bool UseChannel1
        {
            get => (_options.PrbsOutputMask & 2) != 0;
            set
            {
                if (value)
                {
                    _options.PrbsOutputMask |= (1 << 1);
                }
                else
                {
                    _options.PrbsOutputMask &= unchecked((byte)(~(1 << 1)));
                }
                NotifyOfPropertyChange(() => UseChannel0);
                NotifyOfPropertyChange(() => UseChannel1);
            }
        }
    }
}
