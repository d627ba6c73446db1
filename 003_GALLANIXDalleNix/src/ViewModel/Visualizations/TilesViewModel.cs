/*
 * Holds one tile's intensity, capped at 10, and exposes it for binding as an opacity of Intensity
 * / 10.
 */
using Caliburn.Micro;
using PelveVo;
using System;
using System.Windows;
using System.Windows.Threading;

namespace GALLANIX.DalleNix.ViewModel.Visualizations
{
    public class TilesViewModel : PropertyChangedBase
    {
        DispatcherTimer _resetChangeTimer;
        public TilesViewModel()
        {
            _resetChangeTimer = new DispatcherTimer();
            _resetChangeTimer.Interval = TimeSpan.FromMilliseconds(10);
            _resetChangeTimer.Tick += _resetChangeTimer_Tick;
        }

        private void _resetChangeTimer_Tick(object sender, EventArgs e)
        {
            NotifyOfPropertyChange(nameof(Opacity));
        }

        public int Index { get; set; }

        int _intensity;
        public int Intensity
        {
            get
            {
                return _intensity;
            }

            set
            {
                if (value == _intensity)
                {
                    return;
                }

                // Values above 10 are stored as 10, e.g. 15 becomes 10, while lower values,
                // negatives included, pass through; the equality check above compares the uncapped
                // value, so setting 15 again re-notifies.
                if (value > 10)
                {
                    _intensity = 10;
                }
                else
                {
                    _intensity = value;
                }
                // Opacity is derived from Intensity, so both are notified together.
                NotifyOfPropertyChange(nameof(Intensity));
                NotifyOfPropertyChange(nameof(Opacity));
            }
        }

        public double Opacity
        {
            // Intensity is divided by 10, so 7 gives 0.7 and 10 gives full opacity.
            get { return _intensity / 10.0; }
        }
    }
}
