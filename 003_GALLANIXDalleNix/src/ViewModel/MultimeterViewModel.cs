/*
 * Drives a multimeter measurement from the UI and plots its voltage and current. StartMeasurement
 * builds fresh plot models, starts a 500 ms DispatcherTimer and queues the device start on the UI
 * thread. Each tick raises change notification for the four formatted readings and appends the
 * latest voltage and current to the plots. StopMeasurement cancels the device's token source and
 * stops the timer. The Enabled and millisecond properties write straight through to the device, so
 * the view model keeps no copy of those settings.
 */
using System;
using System.Windows.Threading;
using Caliburn.Micro;
using Gallanix.Components.Keysight;
using OxyPlot;
using OxyPlot.Series;

namespace GALLANIX.DalleNix.ViewModel
{
    public class MultimeterViewModel : Screen
    {
        private readonly KeySight34460A _multimeter;
        private DispatcherTimer _dispatcherTimer;

        public MultimeterViewModel(KeySight34460A multimeter)
        {
            DisplayName = "Device";
            _multimeter = multimeter;
        }

        /// <summary>
        /// Order matters here: the plot models must exist before the timer starts, because each
        /// tick calls Plot, which casts Series[0] of both models.
        /// </summary>
        public void StartMeasurement()
        {
            IsMeasurementActive = true;

            PreparePlotModel();

            // A new timer is created on each start, so the tick handler is attached to a fresh
            // instance.
            _dispatcherTimer = new DispatcherTimer();
            _dispatcherTimer.Interval = TimeSpan.FromMilliseconds(500);
            _dispatcherTimer.Tick += _dispatcherTimer_Tick;
            _dispatcherTimer.Start();

            // BeginOnUIThread queues the call and returns, so StartMeasurement finishes before the
            // device has started. The device's active flag is copied first, so it is already set
            // when the device's StartMeasurement runs.
            Execute.BeginOnUIThread(() =>
            {
                _multimeter.IsMeasurementActive = IsMeasurementActive;
                _multimeter.StartMeasurement();
            });
        }

        /// <summary>
        /// Any exception from cancelling or stopping is swallowed, for example when no start has
        /// created the timer yet. The active flags are reset in every case.
        /// </summary>
        public void StopMeasurement()
        {
            try
            {
                _multimeter.TokenSource.Cancel();
                _dispatcherTimer.Stop();
            }
            catch (Exception e)
            {
            }
            IsMeasurementActive = false;
            _multimeter.IsMeasurementActive = IsMeasurementActive;
        }

        public bool VoltageEnabled
        {
            get => _multimeter.VoltageEnabled;
            set { _multimeter.VoltageEnabled = value; }
        }

        public bool CurrentEnabled
        {
            get => _multimeter.CurrentEnabled;
            set { _multimeter.CurrentEnabled = value; }
        }

        public bool ResistanceEnabled
        {
            get => _multimeter.ResistanceEnabled;
            set { _multimeter.ResistanceEnabled = value; }
        }

        public bool CapacityEnabled
        {
            get => _multimeter.CapacityEnabled;
            set { _multimeter.CapacityEnabled = value; }
        }

        public string Voltage => $"{_multimeter.Voltage:F3} V";
        public string Current => $"{_multimeter.Current:F3} A";

        /// <summary>
        /// Readings above 1E8 show Overload. Otherwise ohms are divided by 1000, so 2200 gives
        /// "2.200 kOhm".
        /// </summary>
        public string Resistance
        {
            get
            {
                if (_multimeter.Resistance > 1E8)
                {
                    return "Overload";
                }
                else
                {
                    return $"{_multimeter.Resistance / 1000:F3} kOhm";
                }
            }
        }

        /// <summary>
        /// Farads are multiplied by 1E9 for display, so 4.7E-9 shows "4.700 nF". Values above 1E8
        /// show Overload.
        /// </summary>
        public string Capacity
        {
            get
            {
                if (_multimeter.Capacity > 1E8)
                {
                    return "Overload";
                }
                else
                {
                    return $"{_multimeter.Capacity * 1E9:F3} nF";
                }
            }
        }

        public string Name => _multimeter.Name;

        /// <summary>
        /// Runs every 500 ms on the UI thread. The string names must match the property names
        /// exactly for the bindings to refresh.
        /// </summary>
        private void _dispatcherTimer_Tick(object sender, EventArgs e)
        {
            NotifyOfPropertyChange("Voltage");
            NotifyOfPropertyChange("Resistance");
            NotifyOfPropertyChange("Current");
            NotifyOfPropertyChange("Capacity");

            Plot();
        }

        public int MilliSecondBetweenMeasurements
        {
            get => _multimeter.MilliSecondsBetweenMeasurements;
            set => _multimeter.MilliSecondsBetweenMeasurements = value;
        }

        public int MilliSecondBetweenScans
        {
            get => _multimeter.MilliSecondsBetweenScans;
            set => _multimeter.MilliSecondsBetweenScans = value;
        }

        private uint _milliSecondBetweenMeasurements;

        private bool isMeasurementActive;

        public bool IsMeasurementActive
        {
            get => isMeasurementActive;
            set
            {
                isMeasurementActive = value;
                NotifyOfPropertyChange(() => IsMeasurementActive);
            }
        }

        private PlotModel _plotModel_Voltage;

        public PlotModel PlotModel_Voltage
        {
            get => _plotModel_Voltage;
            set
            {
                _plotModel_Voltage = value;
                NotifyOfPropertyChange(() => PlotModel_Voltage);
            }
        }

        private PlotModel _plotModel_Current;

        public PlotModel PlotModel_Current
        {
            get => _plotModel_Current;
            set
            {
                _plotModel_Current = value;
                NotifyOfPropertyChange(() => PlotModel_Current);
            }
        }

        /// <summary>
        /// Milliseconds between TimeStart and the last Plot call, used as the x value of each new
        /// point.
        /// </summary>
        public long tick;

        DateTime TimeStart = DateTime.Now;

        /// <summary>
        /// Each plot gets one line series prefilled with 250 zero points at x 0 to 249, so the
        /// window is full at once and every Plot call keeps the count at 250. TimeStart is reset so
        /// that x values restart near zero.
        /// </summary>
        public void PreparePlotModel()
        {
            PlotModel_Voltage = new PlotModel();
            PlotModel_Voltage.Series.Add(new LineSeries
            {
                Title = "Voltage",
                Color = OxyColor.FromRgb(04, 116, 200)
            });

            PlotModel_Current = new PlotModel();
            PlotModel_Current.Series.Add(new LineSeries
            {
                Title = "Current",
                Color = OxyColor.FromRgb(04, 116, 200)
            });

            for (double x = 0; x < 250; x++)
            {
                ((LineSeries) PlotModel_Voltage.Series[0]).Points.Add(new DataPoint(x, 0));
                ((LineSeries) PlotModel_Current.Series[0]).Points.Add(new DataPoint(x, 0));
            }

            TimeStart = DateTime.Now;
        }

        /// <summary>
        /// Appends one point per series and, once a series holds more than 250 points, drops the
        /// oldest, giving a sliding window. For example, after the prefill the first call makes 251
        /// points and removes x 0. InvalidatePlot(true) makes OxyPlot re-read the point lists
        /// before redrawing.
        /// </summary>
        public void Plot()
        {
            tick = (long) DateTime.Now.Subtract(TimeStart).TotalMilliseconds;
            int index = 0;
            ((LineSeries) PlotModel_Voltage.Series[index]).Points.Add(new DataPoint(tick, _multimeter.Voltage));
            if (((LineSeries) PlotModel_Voltage.Series[index]).Points.Count > 250)
            {
                ((LineSeries) PlotModel_Voltage.Series[index]).Points.RemoveAt(0);
            }

            index = 0;

            ((LineSeries) PlotModel_Current.Series[index]).Points.Add(new DataPoint(tick, _multimeter.Current));
            if (((LineSeries) PlotModel_Current.Series[index]).Points.Count > 250)
            {
                ((LineSeries) PlotModel_Current.Series[index]).Points.RemoveAt(0);
            }


            PlotModel_Voltage.InvalidatePlot(true);
            PlotModel_Current.InvalidatePlot(true);
        }

        /// <summary>
        /// The models exist only after the first StartMeasurement, hence the null checks. The
        /// series stay in place, just with no points.
        /// </summary>
        public void ClearPlot()
        {
            int index = 0;
            if (PlotModel_Voltage != null)
            {
                ((LineSeries) PlotModel_Voltage.Series[index]).Points.Clear();
            }

            if (PlotModel_Current != null)
            {
                ((LineSeries) PlotModel_Current.Series[index]).Points.Clear();
            }
        }
    }
}
