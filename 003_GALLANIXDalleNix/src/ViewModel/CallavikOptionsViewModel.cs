/*
 * Binds one scan list entry's options and parameters to a view, writing each edit straight into
 * the objects passed in rather than into copies held here. The channel is stored as a single byte
 * and shown as two mutually exclusive booleans. The measurement window is exposed as an int over a
 * ushort field.
 */
using Gallanix.Measurement.Model;
using System;

namespace GALLANIX.DalleNix.ViewModel
{
    /// <summary>
    /// Edits one Callavik scan list entry. Channel is 0 or 1, shown as a pair of radio buttons.
    /// </summary>
    public class CallavikOptionsViewModel : Caliburn.Micro.Screen, IOptionsViewModel
    {
        public Action Changed { get; set; }

        private CallavikParameters _parameters;
        private CallavikOptions _options;
        private TimingCalculator _timingCalculator = new TimingCalculator(48000000);

        public CallavikOptionsViewModel(IScanListOptions options, IScanListParameters parameters, int index)
        {
            // The as-casts expect the Callavik variants; any other type leaves these fields null.
            _options = options as CallavikOptions;
            _parameters = parameters as CallavikParameters;

            Index = index;
        }

        public int Index { get; set; }

        public bool UseChannel1
        {
            get => _options.Channel == 0;
            set
            {
                // A false value does nothing, so the channel only moves when a setter receives
                // true. Both properties are then refreshed so the pair of radio buttons stays in
                // step, e.g. choosing channel 1 sets the byte to 1 and clears UseChannel1 on
                // screen.
                if (value)
                {
                    _options.Channel = (byte)0;
                    NotifyOfPropertyChange(() => UseChannel1);
                    NotifyOfPropertyChange(() => UseChannel2);
                }
            }
        }

        public bool UseChannel2
        {
            get => _options.Channel == 1;
            set
            {
                if (value)
                {
                    _options.Channel = (byte)1;
                    NotifyOfPropertyChange(() => UseChannel2);
                    NotifyOfPropertyChange(() => UseChannel1);
                }
            }
        }

        public int MeasurementWindow
        {
            get => _parameters.MeasurementWindow;
            set
            {
                _parameters.MeasurementWindow = (ushort)value;
                NotifyOfPropertyChange("MeasurementWindow");
                Changed?.Invoke();
            }
        }
    }
}
