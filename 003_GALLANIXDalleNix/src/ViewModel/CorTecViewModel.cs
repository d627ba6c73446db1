/*
 * Shows a CorTecSensor's Transmission and VRef values. The constructor finds both signals by name.
 * While a measurement runs, a 100 ms DispatcherTimer raises change notifications so the view
 * re-reads their formatted values. Starting and stopping switch the sensor and the timer together
 * and refresh the Caliburn.Micro guard properties.
 */
using Caliburn.Micro;
using GALLANIX.DalleNix.Model;
using SignalManagement;
using System;
using System.Linq;
using System.Windows.Threading;

namespace GALLANIX.DalleNix.ViewModel
{
    public class CorTecViewModel : Screen
    {
        private DispatcherTimer _dispatcherTimer;
        private ISignal _valueSignal;
        private ISignal _vrefSignal;
        private CorTecSensor _sensor;

        public CorTecViewModel(CorTecSensor sensor)
        {
            DisplayName = "Sensor";
            _sensor = sensor;
            // FirstOrDefault leaves these fields null when the sensor has no signal with that
            // name. The Transmission and VRef getters read FormattedValue from them directly.
            _valueSignal = _sensor.GetSignals().FirstOrDefault(s => s.Name == "Transmission");
            _vrefSignal = _sensor.GetSignals().FirstOrDefault(s => s.Name == "VRef");
            _dispatcherTimer = new DispatcherTimer();
            _dispatcherTimer.Interval = TimeSpan.FromMilliseconds(100);
            _dispatcherTimer.Tick += _dispatcherTimer_Tick;
        }

        public string Connection
        {
            get
            {
                return _sensor.Connection;
            }
        }

        public string Name
        {
            get
            {
                return _sensor.Name;
            }
        }

        /// <summary>
        /// No values are stored here. The tick only tells the view to call the getters again, and
        /// they read the live signals.
        /// </summary>
        private void _dispatcherTimer_Tick(object sender, EventArgs e)
        {
            NotifyOfPropertyChange(() => Transmission);
            NotifyOfPropertyChange(() => VRef);
        }

        public bool CanStartMeasurement
        {
            get
            {
                return !_sensor.MeasurementRunning;
            }
        }

        public bool CanStopMeasurement
        {
            get
            {
                return _sensor.MeasurementRunning;
            }
        }

        public void StartMeasurement()
        {
            // The sensor is started before the timer, so the first tick already sees a running
            // measurement.
            _sensor.StartMeasurement();
            _dispatcherTimer.Start();
            NotifyOfPropertyChange("CanStartMeasurement");
            NotifyOfPropertyChange("CanStopMeasurement");
        }

        public void StopMeasurement()
        {
            // The timer is stopped before the sensor, so no tick reads values once measurement has
            // ended.
            _dispatcherTimer.Stop();
            _sensor.StopMeasurement();
            NotifyOfPropertyChange("CanStartMeasurement");
            NotifyOfPropertyChange("CanStopMeasurement");
        }

        public string Transmission
        {
            get
            {
                return _valueSignal.FormattedValue;
            }
        }

        public string VRef
        {
            get
            {
                return _vrefSignal.FormattedValue;
            }
        }

        public void Close()
        {
            // Stopping the timer before DeInit keeps ticks from reading a sensor that has been
            // torn down.
            _dispatcherTimer.Stop();
            _sensor.DeInit();
        }
    }
}
