/*
 * Presents a RangingSensor with live per-pixel range, rate and state readings, a short-lived
 * gesture label, and start/stop control. A 100 ms timer raises change notifications for every
 * S{sensor}_{Range|Rate|State}_{pixel} name that the sensor's counts produce. The matching
 * properties read their signal's FormattedValue on demand. Gestures arrive through the sensor's
 * GestureDetected event, are mapped to text and stay visible for a few ticks. Start and Stop
 * switch the sensor and the timer together and keep CanStart and CanStop opposite.
 */
using System.Windows.Threading;

using Caliburn.Micro;
using System;
using GALLANIX.DalleNix.Model;

namespace GALLANIX.DalleNix.ViewModel
{
    public class RangingSensorViewModel : Screen
    {
        private DispatcherTimer _dispatcherTimer;
        private RangingSensor _sensor;
        /// <summary>
        /// True between Start and Stop; it drives CanStart and CanStop.
        /// </summary>
        private bool _running;
        /// <summary>
        /// Countdown, in timer ticks, of how long the current gesture text stays shown.
        /// </summary>
        private int _gestureDisplayTicks;

        public string Connection
        {
            get
            {
                return _sensor.Connection;
            }
        }

        public RangingSensorViewModel(RangingSensor sensor)
        {
            DisplayName = "Sensor";
            _sensor = sensor;
            _sensor.GestureDetected += GestureDetected;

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

        public string Software
        {
            get
            {
                // Example: software name X with version 1.2.3 shows "X V1.2.3".
                return _sensor.SoftwareName + " V" + _sensor.SoftwareVersion.Major + "." + _sensor.SoftwareVersion.Minor + "." + _sensor.SoftwareVersion.Revision;
            }
        }

        public void Disconnect()
        {
            _sensor.Disconnect();
        }

        public string Gesture { get; set; }

        /// <summary>
        /// Codes 1 to 6 map to gesture texts; any other code clears the text but still resets the
        /// countdown.
        /// </summary>
        private void GestureDetected(int code)
        {
            switch (code)
            {
                case 1:
                    Gesture = "Swipe Left to Right";
                    break;

                case 2:
                    Gesture = "Swipe Right to Left";
                    break;

                case 3:
                    Gesture = "Rotation Clockwise";
                    break;

                case 4:
                    Gesture = "Rotation Anti-Clockwise";
                    break;

                case 5:
                    Gesture = "Up Motion";
                    break;

                case 6:
                    Gesture = "Down Motion";
                    break;

                default:
                    Gesture = "";
                    break;
            }

            // The countdown starts at 4 and drops by one per 100 ms tick, so the text is cleared
            // on the fifth tick, about half a second later.
            _gestureDisplayTicks = 4;
            NotifyOfPropertyChange(() => Gesture);
        }

        void _dispatcherTimer_Tick(object sender, EventArgs e)
        {
            // The notified names must match the property names below exactly, since the view binds
            // by name; for example, sensor 0 and pixel 1 give S0_Range_1.
            for (int twr = 0; twr < _sensor.SensorCount; twr++)
            {
                for (int ranging = 0; ranging < _sensor.PixelCount; ranging++)
                {
                    NotifyOfPropertyChange("S" + twr + "_Range_" + ranging);
                    NotifyOfPropertyChange("S" + twr + "_Rate_" + ranging);
                    NotifyOfPropertyChange("S" + twr + "_State_" + ranging);
                }
            }

            _gestureDisplayTicks--;
            // The counter keeps falling below zero while no gesture arrives, so the empty text is
            // re-notified on every later tick.
            if (_gestureDisplayTicks < 0)
            {
                Gesture = "";
                NotifyOfPropertyChange(() => Gesture);
            }
        }

        public void Start()
        {
            _running = true;
            _sensor.Start();
            NotifyOfPropertyChange(() => CanStart);
            NotifyOfPropertyChange(() => CanStop);

            _dispatcherTimer.Start();
        }

        public void Stop()
        {
            // The timer stops first, so no signal reads are requested from a stopping sensor.
            _dispatcherTimer.Stop();
            _running = false;
            _sensor.Stop();
            NotifyOfPropertyChange(() => CanStart);
            NotifyOfPropertyChange(() => CanStop);
        }

        public bool CanStart
        {
            get { return !_running; }
        }

        public bool CanStop
        {
            get { return _running; }
        }

        #region Sensor 0 signals

        public string S0_Range_0
        {
            get
            {
                // The signal is looked up by name on each read, so every tick costs one lookup per
                // displayed value.
                return _sensor.GetSignal("S0_Range_0").FormattedValue;
            }
        }

        public string S0_Range_1
        {
            get
            {
                return _sensor.GetSignal("S0_Range_1").FormattedValue;
            }
        }

        public string S0_Rate_0
        {
            get
            {
                return _sensor.GetSignal("S0_Rate_0").FormattedValue;
            }
        }

        public string S0_Rate_1
        {
            get
            {
                return _sensor.GetSignal("S0_Rate_1").FormattedValue;
            }
        }

        public string S0_State_0
        {
            get
            {
                return _sensor.GetSignal("S0_State_0").FormattedValue;
            }
        }

        public string S0_State_1
        {
            get
            {
                return _sensor.GetSignal("S0_State_1").FormattedValue;
            }
        }

        #endregion
    }
}
