/*
 * Shows one BradavelSensor's name, connection, serial number and five live readings in a Caliburn
 * screen. The constructor picks the signal for each reading once and starts a 100 ms timer. Each
 * tick raises change notifications for Value, T, X, Y and Z, so the view re-reads each signal's
 * FormattedValue at that rate. DeInit stops the refresh and closes the sensor.
 */
using System;
using System.Linq;
using System.Windows.Threading;
using Caliburn.Micro;

using GALLANIX.DalleNix.Model;
using SignalManagement;

namespace GALLANIX.DalleNix.ViewModel
{
    public class BradavelSensorViewModel : Screen
    {
        private DispatcherTimer _dispatcherTimer;
        private ISignal _valueSignal;
        private ISignal _tSignal;
        private ISignal _xSignal;
        private ISignal _ySignal;
        private ISignal _zSignal;

        private BradavelSensor _sensor;

        public BradavelSensorViewModel(BradavelSensor sensor)
        {
            _sensor = sensor;
            // Each field holds the first signal whose name contains the given text, so the order
            // of GetSignals decides between several matches. With no match the field stays null,
            // and reading its property throws a NullReferenceException.
            _valueSignal = _sensor.GetSignals().FirstOrDefault(s => s.Name.Contains("Raw"));
            _tSignal = _sensor.GetSignals().FirstOrDefault(s => s.Name.Contains("Temperatur"));
            _xSignal = _sensor.GetSignals().FirstOrDefault(s => s.Name.Contains("Pos-Mess"));
            _ySignal = _sensor.GetSignals().FirstOrDefault(s => s.Name.Contains("Coil0"));
            _zSignal = _sensor.GetSignals().FirstOrDefault(s => s.Name.Contains("Coil1"));

            _dispatcherTimer = new DispatcherTimer();
            _dispatcherTimer.Interval = TimeSpan.FromMilliseconds(100);
            _dispatcherTimer.Tick += _dispatcherTimer_Tick;
            _dispatcherTimer.Start();
        }

        public string Name
        {
            get
            {
                return _sensor.Name;
            }
        }

        public string Connection
        {
            get
            {
                return _sensor.Connection;
            }
        }

        public string SerialNumber
        {
            get
            {
                return _sensor.SerialNumber.ToString();
            }
        }

        /// <summary>
        /// The tick only raises notifications; the values come from the getters below when the view
        /// reads them.
        /// </summary>
        void _dispatcherTimer_Tick(object sender, EventArgs e)
        {
            NotifyOfPropertyChange(() => Value);
            NotifyOfPropertyChange(() => T);
            NotifyOfPropertyChange(() => X);
            NotifyOfPropertyChange(() => Y);
            NotifyOfPropertyChange(() => Z);
        }

        public string Value
        {
            get
            {
                return _valueSignal.FormattedValue;
            }
        }

        public string T
        {
            get
            {
                return _tSignal.FormattedValue;
            }
        }

        public string X
        {
            get
            {
                return _xSignal.FormattedValue;

            }
        }

        public string Y
        {
            get
            {
                return _ySignal.FormattedValue;
            }
        }

        public string Z
        {
            get
            {
                return _zSignal.FormattedValue;
            }
        }

        public void DeInit()
        {
            // The timer is stopped before the sensor is closed, so no further refresh
            // notifications follow the close.
            _dispatcherTimer.Stop();
            _sensor.Close();
        }
    }
}
