/*
 * Exposes a GarvedexCallavikAdapter's signals to a view as formatted strings, read from the
 * adapter on every get. The timer tick only raises change notifications for the seven measurement
 * properties, which makes bindings pull fresh values; Connection, Name and Software are left out
 * of it. Stop halts the timer before the adapter, so no further tick queries the adapter once it
 * is stopped.
 */
using System;
using Caliburn.Micro;
using GALLANIX.DalleNix.Model;
using System.Windows.Threading;

namespace GALLANIX.DalleNix.ViewModel
{
    /// <summary>
    /// Live view over a GarvedexCallavikAdapter. Polling starts in the constructor, and every 100 ms
    /// the signal properties are re-read.
    /// </summary>
    public class GarvedexCallavikViewModel : Screen
    {
        private DispatcherTimer _dispatcherTimer;
        private GarvedexCallavikAdapter _sensor;

        public GarvedexCallavikViewModel(GarvedexCallavikAdapter sensor)
        {
            //  pass title of views here
            this.DisplayName = "Sensor";
            _sensor = sensor;

            //  create timer to update the view;
            this._dispatcherTimer = new DispatcherTimer();
            this._dispatcherTimer.Interval = TimeSpan.FromMilliseconds(100);
            this._dispatcherTimer.Tick += _dispatcherTimer_Tick;
            this._dispatcherTimer.Start();
        }

        private void _dispatcherTimer_Tick(object sender, EventArgs e)
        {
            // Only notifications are raised here. The values are read through the getters below
            // when a binding asks for them.
            this.NotifyOfPropertyChange(() => this.Callavik);
            this.NotifyOfPropertyChange(() => this.Callavik1);
            this.NotifyOfPropertyChange(() => this.Callavik2);
            this.NotifyOfPropertyChange(() => this.DaltavexLong);
            this.NotifyOfPropertyChange(() => this.DaltavexShort);
            this.NotifyOfPropertyChange(() => this.DaltavexLzv);
            this.NotifyOfPropertyChange(() => this.Temperature);
        }

        public string Callavik1
        {
            // Each getter returns the signal's formatted value at the moment of the read, not a
            // value captured at the tick.
            get { return _sensor.CallavikSignal1.FormattedValue; }
        }

        public string Callavik2
        {
            get { return _sensor.CallavikSignal2.FormattedValue; }
        }

        public string Callavik
        {
            get { return _sensor.CallavikSignal.FormattedValue; }
        }

        public string DaltavexShort
        {
            get { return _sensor.DaltavexShortSignal.FormattedValue; }
        }

        public string DaltavexLong
        {
            get { return _sensor.DaltavexLongSignal.FormattedValue; }
        }

        public string DaltavexLzv
        {
            get { return _sensor.DaltavexLzvSignal.FormattedValue; }
        }

        public string Temperature
        {
            get { return _sensor.TemperatureSignal.FormattedValue; }
        }

        public string Connection
        {
            // Not part of the tick's notifications, as with Name and Software.
            get { return _sensor.Connection; }
        }

        public string Name
        {
            get { return _sensor.Name; }
        }

        public string Software
        {
            get { return _sensor.Software; }
        }

        public void Stop()
        {
            // The timer is stopped first, then the adapter.
            this._dispatcherTimer.Stop();
            this._sensor.Stop();
        }

    }
}
