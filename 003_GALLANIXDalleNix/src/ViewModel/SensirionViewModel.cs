/*
 * Shows a SensirionDevice's four humidity and four temperature readings as formatted strings. The
 * constructor starts a 500 ms timer at once. Each tick raises change notifications for those eight
 * properties, so bindings re-read them from the device through the getters. Name is outside the
 * tick's notifications.
 */
using System;
using Caliburn.Micro;
using GALLANIX.DalleNix.Model;
using System.Windows.Threading;

namespace GALLANIX.DalleNix.ViewModel
{
    public class SensirionViewModel : Screen
    {
        public string Name
        {
            // Read from the device on each get and not part of the timer's notifications.
            get { return _sensor.Name; }
        }

        private DispatcherTimer _dispatcherTimer;
        private SensirionDevice _sensor;

        public SensirionViewModel(SensirionDevice sensor)
        {
            //  pass title of views here
            this.DisplayName = "Sensor";
            _sensor = sensor;

            //  create timer to update the view;
            this._dispatcherTimer = new DispatcherTimer();
            // A 500 ms interval means each reading is re-read by the view twice a second.
            this._dispatcherTimer.Interval = TimeSpan.FromMilliseconds(500);
            this._dispatcherTimer.Tick += _dispatcherTimer_Tick;
            this._dispatcherTimer.Start();
        }

        private void _dispatcherTimer_Tick(object sender, EventArgs e)
        {
            // Only notifications are raised; each getter fetches the device's current formatted
            // value when the binding re-reads it.
            this.NotifyOfPropertyChange(() => this.Humidity0);
            this.NotifyOfPropertyChange(() => this.Humidity1);
            this.NotifyOfPropertyChange(() => this.Humidity2);
            this.NotifyOfPropertyChange(() => this.Humidity3);
            this.NotifyOfPropertyChange(() => this.Temperature0);
            this.NotifyOfPropertyChange(() => this.Temperature1);
            this.NotifyOfPropertyChange(() => this.Temperature2);
            this.NotifyOfPropertyChange(() => this.Temperature3);            
        }

        public string Humidity0
        {
            // Returns the signal's formatted value at the moment of the read, so a binding shows
            // whatever the device holds then.
            get { return _sensor.Humidity0.FormattedValue; }
        }

        public string Humidity1
        {
            get { return _sensor.Humidity1.FormattedValue; }
        }

        public string Humidity2
        {
            get { return _sensor.Humidity2.FormattedValue; }
        }

        public string Humidity3
        {
            get { return _sensor.Humidity3.FormattedValue; }
        }

        public string Temperature0
        {
            get { return _sensor.Temperature0.FormattedValue; }
        }

        public string Temperature1
        {
            get { return _sensor.Temperature1.FormattedValue; }
        }

        public string Temperature2
        {
            get { return _sensor.Temperature2.FormattedValue; }
        }

        public string Temperature3
        {
            get { return _sensor.Temperature3.FormattedValue; }
        }
    }
}
