/*
 * Refreshes a debug view of one Synolia application from a dispatcher timer that the constructor
 * starts at 100 ms. Each tick replaces Signals with a new list taken from the application and, on
 * every third tick, flips a blinking LED flag. Disconnect forwards straight to the application.
 */
using GALLANIX.DalleNix.Model;
using GALLANIX.DalleNix.Model.Applications.SynoliaDebug;
using Caliburn.Micro;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using SignalManagement;
using System;

namespace GALLANIX.DalleNix.ViewModel.Applications
{
    public class SynoliaDebugViewModel : Screen
    {
        private static Gallanix.Logging.ILogger Logger = Gallanix.Logging.Logger<SynoliaDebugViewModel>.Create();
        private SynoliaDebugApplication _sensor;
        public ISignalManager SignalManager;
        private List<ISignal> _signals;
        private int _ledCounter = 0;
        private bool _ledState = false;
        private DispatcherTimer _refreshTimer;

        public List<ISignal> Signals
        {
            get { return _signals; }
            set
            {
                _signals = value;
                NotifyOfPropertyChange(() => Signals);
            }
        }

        /// <summary>
        /// The setter raises no notification; the timer tick announces the change by name.
        /// </summary>
        public bool LedState
        {
            get
            {
                return _ledState;
            }
            set
            {
                _ledState = value;
            }
        }

        public string Name => _sensor.Name;

        private bool _isMeasurementActive = true;

        public bool IsMeasurementActive
        {
            get { return _isMeasurementActive; }
            set
            {
                _isMeasurementActive = value;
                NotifyOfPropertyChange(() => IsMeasurementActive);
            }
        }

        public SynoliaDebugViewModel(SynoliaDebugApplication sensor)
        {
            _sensor = sensor;
            DisplayName = "Sensor";

            // setup refresh timer
            _refreshTimer = new DispatcherTimer();
            // A DispatcherTimer ticks on the dispatcher of the thread that created it, so the tick
            // handler's property changes reach the view on that thread.
            _refreshTimer.Interval = TimeSpan.FromMilliseconds(100);
            _refreshTimer.Tick += _refreshTimer_Tick;
            _refreshTimer.Start();
        }

        public void Disconnect()
        {
            _sensor.Disconnect();
        }

        private void _refreshTimer_Tick(object sender, EventArgs e)
        {
            // A new list on every tick makes the Signals notification fire every 100 ms, even when
            // the application returns the same signals.
            Signals = _sensor.GetSignals().ToList();

            // toggle LED state every 3th refresh -> 300ms
            _ledCounter++;
            // Counts 3, 6, 9 and so on flip the flag, so the LED changes every 300 ms and
            // completes an on-off cycle in 600 ms.
            if (_ledCounter % 3 == 0)
            {
                LedState = !LedState;
                NotifyOfPropertyChange("LedState");
            }
        }
    }
}
