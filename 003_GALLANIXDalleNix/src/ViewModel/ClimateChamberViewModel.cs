/*
 * Presents an IClimateChamber and re-reads it every 100 ms: the timer started in the constructor
 * calls Refresh, which re-announces all properties, so the computed temperature and humidity
 * strings (one decimal plus unit, for example 23.456 → "23.5 °C") are rebuilt from the chamber on
 * each tick.
 */
using System;
using System.Windows.Threading;
using Caliburn.Micro;
using ClimateContoller;

namespace GALLANIX.DalleNix.ViewModel
{
    public class ClimateChamberViewModel : Screen
    {
        private IClimateChamber _climateChamber;
        private readonly DispatcherTimer _dispatcherTimer;

        public string Name => _climateChamber.Name;

        public ClimateChamberViewModel(IClimateChamber climateChamber)
        {
            DisplayName = "Device";

            _climateChamber = climateChamber;
            
            _dispatcherTimer = new DispatcherTimer();
            _dispatcherTimer.Interval = TimeSpan.FromMilliseconds(100);
            _dispatcherTimer.Tick += _dispatcherTimer_Tick;
            _dispatcherTimer.Start();
        }

        /// <summary>
        /// Has no notifying setter; the periodic Refresh is what makes a changed value appear.
        /// </summary>
        public string Connection { get; set; }

        public string DesiredTemperature => $"{_climateChamber.DesiredTemperature:F1} °C";

        public string ActualTemperature => $"{_climateChamber.ActualTemperature:F1} °C";

        public string DesiredHumidity => $"{_climateChamber.DesiredHumidty:F1} %";

        public string ActualHumidity => $"{_climateChamber.ActualHumidty:F1} %";

        private void _dispatcherTimer_Tick(object sender, EventArgs e)
        {
            Refresh();
        }
    }
}
