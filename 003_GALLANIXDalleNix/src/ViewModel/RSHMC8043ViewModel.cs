/*
 * Front end for a three-channel power supply. A 10 ms DispatcherTimer started in the constructor
 * asks the device for a new measurement on every tick. It then raises change notification for the
 * six measured strings and copies the device's channel and master enable states into this view
 * model. The voltage and current setpoint properties only hold values for the view. Setting values
 * and switching channels go through SetVoltage, SetCurrent, EnableChannel, DisableChannel and the
 * master methods, which pass their arguments to the device unchanged.
 */
using Caliburn.Micro;
using Gallanix.Components.RS;
using System;
using System.Windows.Threading;

namespace GALLANIX.DalleNix.ViewModel
{
    public class RSHMC8043ViewModel : Screen
    {
        private readonly RsHmc8043 _powersupply;

        public string Name => _powersupply.Name;

        /// <summary>
        /// Setpoints start at 1 and are only stored and announced; nothing in this class forwards
        /// them to the device.
        /// </summary>
        private double _voltageCH1 = 1;

        public double VoltageCH1
        {
            get => _voltageCH1;
            set
            {
                _voltageCH1 = value;
                NotifyOfPropertyChange(() => VoltageCH1);
            }
        }

        private double _voltageCH2 = 1;

        public double VoltageCH2
        {
            get => _voltageCH2;
            set
            {
                _voltageCH2 = value;
                NotifyOfPropertyChange(() => VoltageCH2);
            }
        }

        private double _voltageCH3 = 1;

        public double VoltageCH3
        {
            get => _voltageCH3;
            set
            {
                _voltageCH3 = value;
                NotifyOfPropertyChange(() => VoltageCH3);
            }
        }

        private double _currentCH1 = 1;

        public double CurrentCH1
        {
            get => _currentCH1;
            set
            {
                _currentCH1 = value;
                NotifyOfPropertyChange(() => CurrentCH1);
            }
        }

        private double _currentCH2 = 1;

        public double CurrentCH2
        {
            get => _currentCH2;
            set
            {
                _currentCH2 = value;
                NotifyOfPropertyChange(() => CurrentCH2);
            }
        }

        private double _currentCH3 = 1;

        public double CurrentCH3
        {
            get => _currentCH3;
            set
            {
                _currentCH3 = value;
                NotifyOfPropertyChange(() => CurrentCH3);
            }
        }

        /// <summary>
        /// Mirrors the device state and is overwritten on every tick, so a value set from the view
        /// lasts at most until the next 10 ms tick.
        /// </summary>
        private bool _isCH1Checked;

        public bool IsCH1Checked
        {
            get => _isCH1Checked;
            set
            {
                _isCH1Checked = value;
                NotifyOfPropertyChange(() => IsCH1Checked);
            }
        }

        private bool _isCH2Checked;

        public bool IsCH2Checked
        {
            get => _isCH2Checked;
            set
            {
                _isCH2Checked = value;
                NotifyOfPropertyChange(() => IsCH2Checked);
            }
        }

        private bool _isCH3Checked;

        public bool IsCH3Checked
        {
            get => _isCH3Checked;
            set
            {
                _isCH3Checked = value;
                NotifyOfPropertyChange(() => IsCH3Checked);
            }
        }

        private bool _isMasterEnabled;

        public bool IsMasterEnabled
        {
            get => _isMasterEnabled;
            set
            {
                _isMasterEnabled = value;
                NotifyOfPropertyChange(() => IsMasterEnabled);
            }
        }

        /// <summary>
        /// Read-only strings built from the device's latest readings. They change on screen only
        /// when the timer raises their names.
        /// </summary>
        public string VoltageCH1_Measured => ToEngineeringNotation(_powersupply.VoltageCH1, "V");
        public string VoltageCH2_Measured => ToEngineeringNotation(_powersupply.VoltageCH2, "V");
        public string VoltageCH3_Measured => ToEngineeringNotation(_powersupply.VoltageCH3, "V");
        public string CurrentCH1_Measured => ToEngineeringNotation(_powersupply.CurrentCH1, "A");
        public string CurrentCH2_Measured => ToEngineeringNotation(_powersupply.CurrentCH2, "A");
        public string CurrentCH3_Measured => ToEngineeringNotation(_powersupply.CurrentCH3, "A");

        private DispatcherTimer _dispatcherTimer;

        public RSHMC8043ViewModel(RsHmc8043 powersupply)
        {
            DisplayName = "Device";

            _powersupply = powersupply;

            _dispatcherTimer = new DispatcherTimer();
            _dispatcherTimer.Interval = TimeSpan.FromMilliseconds(10);
            _dispatcherTimer.Tick += _dispatcherTimer_Tick;
            _dispatcherTimer.Start();
        }

        /// <summary>
        /// Runs every 10 ms on the UI thread. The device's StartMeasurement is called before the
        /// notifications, so bindings re-read after the device has been asked for new values. The
        /// check setters raise notification on every tick even when the value is unchanged.
        /// </summary>
        private void _dispatcherTimer_Tick(object sender, EventArgs e)
        {
            _powersupply.StartMeasurement();

            NotifyOfPropertyChange("VoltageCH1_Measured");
            NotifyOfPropertyChange("VoltageCH2_Measured");
            NotifyOfPropertyChange("VoltageCH3_Measured");
            NotifyOfPropertyChange("CurrentCH1_Measured");
            NotifyOfPropertyChange("CurrentCH2_Measured");
            NotifyOfPropertyChange("CurrentCH3_Measured");

            IsCH1Checked = _powersupply.IsCH1Checked;
            IsCH2Checked = _powersupply.IsCH2Checked;
            IsCH3Checked = _powersupply.IsCH3Checked;
            IsMasterEnabled = _powersupply.IsMasterEnabled;
        }

        /// <summary>
        /// Switches the master output on. Polling is not affected, since the timer has run since
        /// construction.
        /// </summary>
        public void StartMeasurement()
        {
            _powersupply.EnableMaster();
        }

        /// <summary>
        /// Switches the master output off and stops the polling timer, which no method here starts
        /// again, so the measured strings and enable states stay frozen afterwards. Exceptions from
        /// either call are ignored.
        /// </summary>
        public void StopMeasurement()
        {
            try
            {
                _powersupply.DisableMaster();
                _dispatcherTimer.Stop();
            }
            catch (Exception e)
            {
                // ignored
            }
        }

        /// <summary>
        /// The channel number and value are passed to the device without any range check here.
        /// </summary>
        public void SetVoltage(int channel, double voltage)
        {
            _powersupply.SetVoltage(channel, voltage);
        }

        public void SetCurrent(int channel, double current)
        {
            _powersupply.SetCurrent(channel, current);
        }

        public void EnableChannel(int channel)
        {
            _powersupply.EnableChannel(channel);
        }

        public void DisableChannel(int channel)
        {
            _powersupply.DisableChannel(channel);
        }

        public void EnableMaster()
        {
            _powersupply.EnableMaster();
        }

        public void DisableMaster()
        {
            _powersupply.DisableMaster();
        }

        /// <summary>
        /// Picks an SI prefix from the decimal exponent of |d| in groups of three, then divides or
        /// multiplies d by the matching power of ten. The result is printed with default
        /// formatting, so the sign is kept and digits are not rounded. For example, 1500 has
        /// exponent 3.18, floor 3, giving "1.5 kV".
        /// </summary>
        private string ToEngineeringNotation(double d, string unit)
        {
            double exponent = Math.Log10(Math.Abs(d));
            
            // Magnitudes of one or more land in case 0 and up. Exponents of 24 and beyond all fall
            // to the Y prefix.
            if (Math.Abs(d) >= 1)
            {
                switch ((int)Math.Floor(exponent))
                {
                    case 0:
                    case 1:
                    case 2:
                        
                        return $"{d} {unit}";

                    case 3:
                    case 4:
                    case 5:

                        return $"{d/1E3} k{unit}";

                    case 6:
                    case 7:
                    case 8:

                        return $"{d/1E6} M{unit}";

                    case 9:
                    case 10:
                    case 11:

                        return $"{d/1E9} G{unit}";

                    case 12:
                    case 13:
                    case 14:

                        return $"{d/1E12} T{unit}";

                    case 15:
                    case 16:
                    case 17:

                        return $"{d/1E15} P{unit}";

                    case 18:
                    case 19:
                    case 20:

                        return $"{d/1E18} E{unit}";

                    case 21:
                    case 22:
                    case 23:

                        return $"{d/1E21} Z{unit}";

                    default:

                        return $"{d/1E24} Y{unit}";
                }
            }
            else if (Math.Abs(d) > 0)
            {
                // Here 0 < |d| < 1, so the floored exponent is -1 or less. For example, 0.5 has
                // exponent -0.30, floor -1, giving "500 mA" for unit A. Anything below -21 uses y.
                switch ((int)Math.Floor(exponent))
                {
                    case -3:
                    case -2:
                    case -1:

                        return $"{d*1E3} m{unit}";

                    case -6:
                    case -5:
                    case -4:

                        return $"{d*1E6} μ{unit}";

                    case -9:
                    case -8:
                    case -7:

                        return $"{d*1E9} n{unit}";

                    case -12:
                    case -11:
                    case -10:

                        return $"{d*1E12} p{unit}";

                    case -15:
                    case -14:
                    case -13:

                        return $"{d*1E15} f{unit}";

                    case -18:
                    case -17:
                    case -16:

                        return $"{d*1E18} a{unit}";

                    case -21:
                    case -20:
                    case -19:

                        return $"{d*1E21} z{unit}";

                    default:

                        return $"{d*1E24} y{unit}";
                }
            }
            else
            {
                // Reached for zero, and also for NaN, since both comparisons above are false for
                // it; a zero reading therefore shows as OFF.
                return $"OFF";
            }
        }
    }
}
