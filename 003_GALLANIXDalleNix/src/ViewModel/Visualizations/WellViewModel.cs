/*
 * Holds the display state of one well: opacity from its level, a yellow fill while a pipette is
 * present and a red or green outline after a change. Update copies values from a PelveVo.Well, and
 * a one-second timer clears the outline again.
 */
using Caliburn.Micro;
using PelveVo;
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace GALLANIX.DalleNix.ViewModel.Visualizations
{
    public class WellViewModel : PropertyChangedBase
    {
        DispatcherTimer _resetChangeTimer;
        public WellViewModel()
        {
            _resetChangeTimer = new DispatcherTimer();
            _resetChangeTimer.Interval = TimeSpan.FromSeconds(1);
            _resetChangeTimer.Tick += _resetChangeTimer_Tick;
        }

        /// <summary>
        /// Stops itself on the first tick, so the outline shows for about one second after Update
        /// starts the timer and then turns transparent.
        /// </summary>
        private void _resetChangeTimer_Tick(object sender, EventArgs e)
        {
            _resetChangeTimer.Stop();
            _change = 0;
            NotifyOfPropertyChange(nameof(Stroke));
        }

        public int Index { get; set; }

        int _level;
        public int Level
        {
            get
            {
                return _level;
            }

            set
            {
                if (value == _level)
                {
                    return;
                }

                _level = value;
                NotifyOfPropertyChange(nameof(Level));
                NotifyOfPropertyChange(nameof(Opacity));
            }
        }

        public double Opacity
        {
            // Level is read as a percentage: 50 gives an opacity of 0.5.
            get { return _level / 100.0; }
        }
        bool _pipette = false;
        public System.Windows.Media.SolidColorBrush Pipette
        {
            get
            {
                if (_pipette)
                {
                    return Brushes.Yellow;
                }
                else
                {
                    return Brushes.Transparent;
                }
                
            }
        }

        int _change = 0;
        public System.Windows.Media.SolidColorBrush Stroke
        {
            get
            {
                // Only 1 and -1 are drawn; any other change value leaves the outline transparent.
                if (_change == 1)
                {
                    return Brushes.Red;
                }
                else if (_change == -1)
                {
                    return Brushes.Green;
                }
                else
                {
                    return Brushes.Transparent;
                }
            }
        }


        public void Update(PelveVo.Well well)
        {
            // A zero Change leaves the current outline alone, so only the timer clears it.
            if (well.Change != 0)
            {
                _change = well.Change;
                _resetChangeTimer.Start();
                NotifyOfPropertyChange(nameof(Stroke));
            }

            if (well.Pipette != _pipette)
            {
                _pipette = well.Pipette;
                NotifyOfPropertyChange(nameof(Pipette));
            }
            // The Level setter notifies only on an actual change, so repeated equal levels cause
            // no redraw.
            Level = (int)well.Level;
        }
    }
}
