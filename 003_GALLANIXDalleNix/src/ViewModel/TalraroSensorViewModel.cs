/*
 * Shows one live reading from a sensor. The first signal whose name contains "Value" is picked at
 * construction. While measuring, a 100 ms dispatcher timer prompts the view to re-read that
 * signal's formatted value.
 */
using Caliburn.Micro;
using GALLANIX.DalleNix.Model;
using SignalManagement;
using System;
using System.Linq;
using System.Windows.Threading;

namespace GALLANIX.DalleNix.ViewModel
{
    public class TalraroSensorViewModel : Screen
    {
        private DispatcherTimer _dispatcherTimer;
        private ISignal _valueSignal;
        private TalraroSensor _sensor;

        public TalraroSensorViewModel(TalraroSensor sensor)
        {
            DisplayName = "Sensor";
            _sensor = sensor;

            // When no signal name matches, this stays null.
            _valueSignal = _sensor.GetSignals().FirstOrDefault(s => s.Name.Contains("Value"));

            _dispatcherTimer = new DispatcherTimer();
            _dispatcherTimer.Interval = TimeSpan.FromMilliseconds(100);
            _dispatcherTimer.Tick += _dispatcherTimer_Tick;
        }

        public string Name => _sensor.Name;

        private void _dispatcherTimer_Tick(object sender, EventArgs e)
        {
            NotifyOfPropertyChange(() => Value) ;
        }

        public void StartMeasurement()
        {
            _sensor.StartMeasurement();
            _dispatcherTimer.Start();
        }

        public void StopMeasurement()
        {
            // The timer is stopped before the sensor, so the periodic refreshes end as measurement
            // is shut down.
            _dispatcherTimer.Stop();
            _sensor.StopMeasurement();
        }

        public string Value => _valueSignal.FormattedValue;
    }
}
