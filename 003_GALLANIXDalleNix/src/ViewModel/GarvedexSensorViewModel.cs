/*
 * Presents a GarvedexSensorAdapter's raw and compensated signals as formatted strings and lets the
 * view start and stop measuring. The constructor only builds the 200 ms timer. StartMeasurementRaw
 * and StartMeasurementCal start it and pass false or true to the adapter's Start, and
 * StopMeasurement or Close halt it. Each tick raises notifications so bindings re-read the
 * getters. CanStartMeasurement and CanStopMeasurement follow the adapter's Running flag and are
 * re-announced after every start and stop.
 */
using System;
using Caliburn.Micro;
using GALLANIX.DalleNix.Model;
using System.Windows.Threading;

namespace GALLANIX.DalleNix.ViewModel
{
    public class GarvedexSensorViewModel : Screen
    {
        private DispatcherTimer _dispatcherTimer;
        private GarvedexSensorAdapter _sensor;

        public GarvedexSensorViewModel(GarvedexSensorAdapter sensor)
        {
            //  pass title of views here
            this.DisplayName = "Sensor";
            _sensor = sensor;

            //  create timer to update the view;
            this._dispatcherTimer = new DispatcherTimer();
            // The timer is not started here, so no refresh happens until one of the Start methods
            // runs.
            this._dispatcherTimer.Interval = TimeSpan.FromMilliseconds(200);
            this._dispatcherTimer.Tick += _dispatcherTimer_Tick;
        }

        private void _dispatcherTimer_Tick(object sender, EventArgs e)
        {
            this.NotifyOfPropertyChange(() => this.Callavik);
            this.NotifyOfPropertyChange(() => this.DaltavexLong);
            this.NotifyOfPropertyChange(() => this.DaltavexShort);
            this.NotifyOfPropertyChange(() => this.Lzv);
            this.NotifyOfPropertyChange(() => this.CallavikComp);
            this.NotifyOfPropertyChange(() => this.DaltavexLongComp);
            this.NotifyOfPropertyChange(() => this.DaltavexShortComp);
            this.NotifyOfPropertyChange(() => this.State);
            this.NotifyOfPropertyChange(() => this.Temperature);
        }

        public void StartMeasurementRaw()
        {
            // The timer starts before the adapter, and the Can properties are re-announced
            // afterwards so bindings see the new Running state.
            this._dispatcherTimer.Start();
            this._sensor.Start(false);
            NotifyOfPropertyChange(() => CanStartMeasurement);
            NotifyOfPropertyChange(() => CanStopMeasurement);
        }

        public void StartMeasurementCal()
        {
            this._dispatcherTimer.Start();
            // Passing true selects the calibrated run; the raw variant passes false. Both share
            // the same timer and notifications.
            this._sensor.Start(true);
            NotifyOfPropertyChange(() => CanStartMeasurement);
            NotifyOfPropertyChange(() => CanStopMeasurement);
        }

        public void StopMeasurement()
        {
            this._dispatcherTimer.Stop();
            this._sensor.Stop();
            NotifyOfPropertyChange(() => CanStartMeasurement);
            NotifyOfPropertyChange(() => CanStopMeasurement);
        }

        public void Close()
        {
            // Stops the timer and closes the adapter, but does not re-announce CanStartMeasurement
            // or CanStopMeasurement.
            this._dispatcherTimer.Stop();
            this._sensor.Close();
        }

        public string Callavik
        {
            // Read from the adapter each time a binding asks, which the tick prompts every 200 ms.
            get { return _sensor.CallavikSignal.FormattedValue; }
        }

        public string DaltavexLong
        {
            get { return _sensor.DaltavexLongSignal.FormattedValue; }
        }

        public string DaltavexShort
        {
            get { return _sensor.DaltavexShortSignal.FormattedValue; }
        }

        public string Lzv
        {
            get { return _sensor.LzvSignal.FormattedValue; }
        }

        // Cal
        public string CallavikComp
        {
            // Refreshed on the same tick as the raw values, whichever Start method was used.
            get { return _sensor.CallavikCompSignal.FormattedValue; }
        }

        public string DaltavexLongComp
        {
            get { return _sensor.DaltavexLongCompSignal.FormattedValue; }
        }

        public string DaltavexShortComp
        {
            get { return _sensor.DaltavexShortCompSignal.FormattedValue; }
        }


        public string State
        {
            // The adapter's state signal is formatted like a measurement and refreshed with them.
            get { return _sensor.StateSignal.FormattedValue; }
        }


        public string Temperature
        {
            get { return _sensor.TemperatureSignal.FormattedValue; }
        }

        public string Connection
        {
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

        public bool CanStartMeasurement
        {
            // The negation of Running, so exactly one of the two Can properties is true at any
            // moment.
            get { return !_sensor.Running; }
        }

        public bool CanStopMeasurement
        {
            // Under Caliburn.Micro's naming convention this property guards the StopMeasurement
            // action.
            get { return _sensor.Running; }
        }

    }
}
