/*
 * Presents a GarraRaSensor to a WPF view: its readings are exposed as string properties for
 * binding, and Start and Stop drive both the sensor and a 10 ms DispatcherTimer. Each refresh
 * comes either from the timer or from the sensor through a SensorTriggerAdapter. It raises change
 * notifications for the readings and then, depending on SelectedTabIndex, either redraws an arc
 * geometry (tab 0) or appends points to OxyPlot models (tabs 1 to 3). PreparePlotModel builds a
 * tab's plot models during Start, and Plot reaches their series and axes by position, so the two
 * methods must keep the same layout. Each plotted series is kept to the latest 250 points.
 */
using Caliburn.Micro;
using GALLANIX.DalleNix.Model;
using GALLANIX.DalleNix.Model.GarraRa;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using SignalManagement;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace GALLANIX.DalleNix.ViewModel.GarraRa
{
    public class GarraRaViewModel : Screen
    {
        private readonly GarraRaSensor _sensor;
        /// <summary>
        /// Created anew in each Start and stopped in Stop. Stop dereferences it, so Stop depends on
        /// Start having run first; the CanStop guard reports exactly that state.
        /// </summary>
        private DispatcherTimer _refreshTimer;
        /// <summary>
        /// Backs the CanStart and CanStop guards. Start and Stop flip it together with
        /// IsMeasurementActive.
        /// </summary>
        private bool _running;
        public ISignalManager SignalManager;
        /// <summary>
        /// Holds the callback that lets the sensor trigger the same refresh that the timer runs; it
        /// is subscribed to the sensor once, in the constructor.
        /// </summary>
        private SensorTriggerAdapter _adapter;

        private GarraRaConfiguration _configuration;

        /// <summary>
        /// Initialised to the sensor's own Configuration object, so the view edits the sensor's
        /// settings rather than a separate set.
        /// </summary>
        public GarraRaConfiguration Configuration
        {
            get
            {
                return _configuration;
            }
            set
            {
                _configuration = value;
                NotifyOfPropertyChange(() => Configuration);
            }
        }

        private int _selectedTabIndex;

        /// <summary>
        /// Drives several decisions: it is copied to the sensor's ActiveMeasurement at Start, it
        /// picks which plot models PreparePlotModel builds, and it picks the branch in each
        /// refresh. Tab 0 draws the arc, tab 1 plots P1/P2, tab 2 plots the push value, and tab 3
        /// plots P1/P2 with center points.
        /// </summary>
        public int SelectedTabIndex
        {
            get { return _selectedTabIndex; }
            set
            {
                _selectedTabIndex = value;
                NotifyOfPropertyChange(() => SelectedTabIndex);
            }
        }

        private PathGeometry _circleData;

        public PathGeometry CircleData
        {
            get
            {
                return _circleData;
            }
            set
            {
                _circleData = value;
                NotifyOfPropertyChange(() => CircleData);
            }
        }

        private bool _isMeasurementActive;

        public bool IsMeasurementActive
        {
            get
            {
                return _isMeasurementActive;
            }
            set
            {
                _isMeasurementActive = value;
                NotifyOfPropertyChange(() => IsMeasurementActive);
            }
        }

        /// <summary>
        /// Not among the names raised on each tick, so the view sees it change only through Refresh
        /// in Start and the explicit notification in Stop.
        /// </summary>
        public string MeasurementState
        {
            get
            {
                
                if (!_sensor.DaqRunning)
                {
                    return "Stopped";
                }
                return "Running";
            }
        }

        public string Connection
        {
            get
            {
                return _sensor.Connection;
            }
        }

        /// <summary>
        /// The readings are turned into strings with Convert.ToString, which uses the current
        /// culture. The refresh and Plot parse these strings back with double.Parse, also in the
        /// current culture, so the round trip stays consistent. A string that is not a number makes
        /// double.Parse throw.
        /// </summary>
        public string MA3Value
        {
            get
            {
                return Convert.ToString(_sensor.MA3Value);
            }
        }

        public string P1Value
        {
            get
            {
                return Convert.ToString(_sensor.P1Value);
            }
        }

        public string P2Value
        {
            get
            {
                return Convert.ToString(_sensor.P2Value);
            }
        }

        public string TemperatureValue
        {
            get
            {
                return Convert.ToString(_sensor.TemperatureValue);
            }
        }

        public string P1CenterPointValue
        {
            get
            {
                return Convert.ToString(_sensor.P1CenterPointValue);
            }
        }

        public string P2CenterPointValue
        {
            get
            {
                return Convert.ToString(_sensor.P2CenterPointValue);
            }
        }

        public string P1SValue
        {
            get
            {
                return Convert.ToString(_sensor.P1SValue);
            }
        }

        public string P2SValue
        {
            get
            {
                return Convert.ToString(_sensor.P2SValue);
            }
        }

        public string State
        {
            get
            {
                return Convert.ToString(_sensor.State);
            }
        }

        public string PushValue
        {
            get
            {
                return Convert.ToString(_sensor.PushValue);
            }
        }

        public string SoftwareName
        {
            get
            {
                return _sensor.SoftwareName;
            }
        }

        /// <summary>
        /// Formats only the Major, Minor and Revision components, e.g. Major 1, Minor 2, Revision 5
        /// gives "V1.2.5".
        /// </summary>
        public string SoftwareVersion
        {
            get
            {
                return $"V{_sensor.SoftwareVersion.Major}.{_sensor.SoftwareVersion.Minor}.{_sensor.SoftwareVersion.Revision}";
            }
        }

        /// <summary>
        /// Plain auto-property with no change notification, so a bound view does not see values
        /// assigned later in code.
        /// </summary>
        public int Prescaler { get; set; }

        public long SerialNumber
        {
            get
            {
                return _sensor.SerialNumber;
            }
        }

        public string ProductionDate
        {
            get 
            { 
                return _sensor.Configuration.ProductionDate; 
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
        /// Caliburn.Micro treats a Can-prefixed property as the guard for the action method of the
        /// same name. Start and Stop raise notifications for both guards after changing _running.
        /// </summary>
        public bool CanStart
        {
            get
            {
                return !_running;
            }
        }

        public bool CanStop
        {
            get
            {
                return _running;
            }
        }


        private PlotModel _plotModelP1;

        public PlotModel PlotModelP1
        {
            get
            {
                return _plotModelP1;
            }
            set
            {
                _plotModelP1 = value;
                NotifyOfPropertyChange(() => PlotModelP1);
            }
        }


        private PlotModel _plotModelP2;

        public PlotModel PlotModelP2
        {
            get
            {
                return _plotModelP2;
            }
            set
            {
                _plotModelP2 = value;
                NotifyOfPropertyChange(() => PlotModelP2);
            }
        }


        private PlotModel _plotModelP1P2;

        public PlotModel PlotModelP1P2
        {
            get
            {
                return _plotModelP1P2;
            }
            set
            {
                _plotModelP1P2 = value;
                NotifyOfPropertyChange(() => PlotModelP1P2);
            }
        }


        private PlotModel _plotModelPushButton;

        public PlotModel PlotModelPushButton
        {
            get
            {
                return _plotModelPushButton;
            }
            set
            {
                _plotModelPushButton = value;
                NotifyOfPropertyChange(() => PlotModelPushButton);
            }
        }


        private PlotModel _plotModelP1Eval;

        public PlotModel PlotModelP1Eval
        {
            get
            {
                return _plotModelP1Eval;
            }
            set
            {
                _plotModelP1Eval = value;
                NotifyOfPropertyChange(() => PlotModelP1Eval);
            }
        }


        private PlotModel _plotModelP2Eval;

        public PlotModel PlotModelP2Eval
        {
            get
            {
                return _plotModelP2Eval;
            }
            set
            {
                _plotModelP2Eval = value;
                NotifyOfPropertyChange(() => PlotModelP2Eval);
            }
        }


        private PlotModel _plotModelP1P2Eval;

        public PlotModel PlotModelP1P2Eval
        {
            get
            {
                return _plotModelP1P2Eval;
            }
            set
            {
                _plotModelP1P2Eval = value;
                NotifyOfPropertyChange(() => PlotModelP1P2Eval);
            }
        }

        private DateTime TimeStart;
        /// <summary>
        /// The adapter's action is set before subscribing, so any trigger the sensor raises already
        /// finds a callback.
        /// </summary>
        public GarraRaViewModel(GarraRaSensor sensor)
        {
            _sensor = sensor;
            Configuration = _sensor.Configuration;
            _adapter = new SensorTriggerAdapter();
            _adapter.TriggerAction = () =>
            {
                // Runs the full tick handler with null arguments; the handler ignores its sender
                // and args, so this matches a timer tick.
                _refreshTimer_Tick(null, null);
            };
            _sensor.Subscribe(_adapter);
        }

        /// <summary>
        /// Order matters here. The plot models must exist before the timer can fire a tick that
        /// plots into them. TimeStart is set just before the sensor starts, so Plot's elapsed-time
        /// X values begin near zero. ActiveMeasurement is handed over before the sensor starts.
        /// </summary>
        public void Start()
        {
            IsMeasurementActive = true;
            PreparePlotModel();
            _running = true;
            // A fresh timer is created on each Start; the previous one was stopped in Stop.
            _refreshTimer = new DispatcherTimer();
            _refreshTimer.Interval = TimeSpan.FromMilliseconds(10);
            _refreshTimer.Tick += _refreshTimer_Tick;
            _refreshTimer.Start();
            _sensor.ActiveMeasurement = SelectedTabIndex;
            TimeStart = DateTime.Now;
            _sensor.Start();
            // Caliburn's Refresh raises change notification for every property, which also updates
            // MeasurementState after the sensor starts.
            Refresh();

            NotifyOfPropertyChange(() => CanStart);
            NotifyOfPropertyChange(() => CanStop);
        }

        /// <summary>
        /// Stops the sensor before the timer. A trigger from the adapter can still call the tick
        /// handler afterwards.
        /// </summary>
        public void Stop()
        {
            IsMeasurementActive = false;
            _running = false;
            _sensor.Stop();
            _refreshTimer.Stop();
            NotifyOfPropertyChange(() => MeasurementState);

            NotifyOfPropertyChange(() => CanStart);
            NotifyOfPropertyChange(() => CanStop);
        }

        /// <summary>
        /// Only disconnects the sensor. It does not stop the timer, so Stop is the call that ends
        /// refreshing.
        /// </summary>
        public void DeInit()
        {
            _sensor.Disconnect();
        }

        /// <summary>
        /// Shared refresh path for the timer and the sensor trigger. It pushes the current sensor
        /// values to the view, then updates the graphic for the selected tab.
        /// </summary>
        private void _refreshTimer_Tick(object sender, EventArgs e)
        {
            // The property names are passed as strings, so renaming any of these properties
            // requires updating the matching string here.
            NotifyOfPropertyChange("MA3Value");
            NotifyOfPropertyChange("P1Value");
            NotifyOfPropertyChange("P2Value");
            NotifyOfPropertyChange("TemperatureValue");
            NotifyOfPropertyChange("P1CenterPointValue");
            NotifyOfPropertyChange("P2CenterPointValue");
            NotifyOfPropertyChange("P1SValue");
            NotifyOfPropertyChange("P2SValue");
            NotifyOfPropertyChange("State");
            NotifyOfPropertyChange("PushValue");

            // Tabs 1 to 3 go to Plot, which relies on PreparePlotModel having built the models for
            // the same tab index.
            if (SelectedTabIndex == 0)
            {
                // The reading is scaled to degrees for the arc's end angle. For example, MA3Value
                // "500" gives 500 * 0.352 = 176 degrees.
                DrawArc(double.Parse(MA3Value) * 0.352);
                NotifyOfPropertyChange("CircleData");
            }
            else
            {
                Plot();
            }
        }

        private double DegreeToRadian(double angle)
        {
            return Math.PI * angle / 180.0;
        }

        /// <summary>
        /// Builds a 25-degree arc on a circle of radius 100 centred at (125,125), ending at
        /// end_angle degrees. The result is published through CircleData, whose setter raises the
        /// change notification.
        /// </summary>
        public void DrawArc(double end_angle)
        {
            Vector center = new Vector(125, 125);

            double inner_dist = 100;
            // For an end angle of 176 degrees the arc starts at 151 degrees; both values are then
            // converted to radians.
            double start_angle = DegreeToRadian(end_angle - 25);
            end_angle = DegreeToRadian(end_angle);
            if (end_angle < start_angle)
            {
                double swap = end_angle;
                end_angle = start_angle;
                start_angle = swap;
            }

            // The span is always 25 degrees (about 0.436 rad). That is below π, so IsLargeArc is
            // false and WPF draws the short arc between the two points.
            double angle = end_angle - start_angle;

            PathGeometry geom = new PathGeometry();
            PathFigure figure = new PathFigure();
            ArcSegment arc = new ArcSegment();
            arc.IsLargeArc = (angle >= Math.PI);
            // The points use the standard cos/sin parametrisation around the center. WPF's y axis
            // points down, so growing angles move clockwise on screen, which matches the Clockwise
            // sweep from start to end. At 176 degrees the end point is about (25.2, 132.0).
            figure.StartPoint = new Point(center.X + inner_dist * Math.Cos(start_angle), center.Y + inner_dist * Math.Sin(start_angle));
            arc.Point = new Point(center.X + inner_dist * Math.Cos(end_angle), center.Y + inner_dist * Math.Sin(end_angle));
            // A Size equal to the radius in both directions makes the segment a circular arc on
            // the same circle as the two points.
            arc.Size = new Size(inner_dist, inner_dist);
            arc.SweepDirection = SweepDirection.Clockwise;
            figure.Segments.Add(arc);
            geom.Figures.Add(figure);
            CircleData = geom;
        }

        /// <summary>
        /// Creates new plot models only for the currently selected tab, which discards points from
        /// any earlier run. The order in which series and axes are added here is the index layout
        /// that Plot relies on.
        /// </summary>
        public void PreparePlotModel()
        {
            if (SelectedTabIndex == 1)
            {
                PlotModelP1 = new PlotModel { Title = "P1" };
                PlotModelP1.Series.Add(new LineSeries()
                {
                    Title = "P1",
                    Color = OxyColor.FromRgb(4, 116, 200),
                    MarkerFill = OxyColor.FromRgb(4, 116, 200),
                    MarkerType = MarkerType.Circle
                });

                PlotModelP2 = new PlotModel { Title = "P2" };
                PlotModelP2.Series.Add(new LineSeries()
                {
                    Title = "P2",
                    Color = OxyColor.FromRgb(4, 116, 200),
                    MarkerFill = OxyColor.FromRgb(4, 116, 200),
                    MarkerType = MarkerType.Circle
                });

                PlotModelP1P2 = new PlotModel { Title = "P1 - P2" };
                // A transparent line color shows only the circle markers, so P1 against P2 appears
                // as a scatter plot.
                PlotModelP1P2.Series.Add(new LineSeries()
                {
                    Title = "P1 - P2",
                    Color = OxyColors.Transparent,
                    MarkerFill = OxyColor.FromRgb(4, 116, 200),
                    MarkerType = MarkerType.Circle
                });
                // These fixed limits apply only until the first Plot call on this tab, which
                // overwrites both axes with the data range. Axes[0] is the bottom axis and Axes[1]
                // is the left axis.
                PlotModelP1P2.Axes.Add(new LinearAxis { Position = AxisPosition.Bottom, Minimum = 2720, Maximum = 3050, Key = "Horizontal" });
                PlotModelP1P2.Axes.Add(new LinearAxis { Position = AxisPosition.Left, Minimum = 2720, Maximum = 3050, Key = "Vertical" });
                PlotModelP1P2.Series.Add(new LineSeries()
                {
                    Title = "P1 Center Point",
                    Color = OxyColors.Red
                });
                PlotModelP1P2.Series.Add(new LineSeries()
                {
                    Title = "P2 Center Point",
                    Color = OxyColors.Red
                });
            }
            else if (SelectedTabIndex == 2)
            {
                PlotModelPushButton = new PlotModel { Title = "Push Value" };
                PlotModelPushButton.Series.Add(new LineSeries()
                {
                    Title = "Push Value",
                    Color = OxyColor.FromRgb(4, 116, 200),
                    MarkerFill = OxyColor.FromRgb(4, 116, 200),
                    MarkerType = MarkerType.Circle
                });
            }
            else if (SelectedTabIndex == 3)
            {
                PlotModelP1Eval = new PlotModel { Title = "P1" };
                PlotModelP1Eval.Series.Add(new LineSeries()
                {
                    Title = "P1",
                    Color = OxyColor.FromRgb(4, 116, 200),
                    MarkerFill = OxyColor.FromRgb(4, 116, 200),
                    MarkerType = MarkerType.Circle
                });
                // Series[1] carries the P1 center-point value over time, drawn in red under the P1
                // samples.
                PlotModelP1Eval.Series.Add(new LineSeries()
                {
                    Title = "P1 Center Point",
                    Color = OxyColors.Red
                });

                PlotModelP2Eval = new PlotModel { Title = "P2" };
                PlotModelP2Eval.Series.Add(new LineSeries()
                {
                    Title = "P2",
                    Color = OxyColor.FromRgb(4, 116, 200),
                    MarkerFill = OxyColor.FromRgb(4, 116, 200),
                    MarkerType = MarkerType.Circle
                });
                PlotModelP2Eval.Series.Add(new LineSeries()
                {
                    Title = "P2 Center Point",
                    Color = OxyColors.Red
                });

                PlotModelP1P2Eval = new PlotModel { Title = "P1 - P2" };
                PlotModelP1P2Eval.Series.Add(new LineSeries()
                {
                    Title = "P1 - P2",
                    Color = OxyColors.Transparent,
                    MarkerFill = OxyColor.FromRgb(4, 116, 200),
                    MarkerType = MarkerType.Circle
                });
                // As on tab 1, Plot replaces these limits on each tick for this tab.
                PlotModelP1P2Eval.Axes.Add(new LinearAxis { Position = AxisPosition.Bottom, Minimum = 2720, Maximum = 3050, Key = "Horizontal" });
                PlotModelP1P2Eval.Axes.Add(new LinearAxis { Position = AxisPosition.Left, Minimum = 2720, Maximum = 3050, Key = "Vertical" });
                // Series[1] and Series[2] become the vertical and horizontal center-point lines
                // that Plot redraws on every tick.
                PlotModelP1P2Eval.Series.Add(new LineSeries()
                {
                    Title = "P1 Center Point",
                    Color = OxyColors.Red
                });
                PlotModelP1P2Eval.Series.Add(new LineSeries()
                {
                    Title = "P2 Center Point",
                    Color = OxyColors.Red
                });
            }
        }

        /// <summary>
        /// Milliseconds elapsed since Start. It is reused as the shared X value for all time series
        /// in one Plot call.
        /// </summary>
        private long tick;
        /// <summary>
        /// Casts each series and axis by index. A tab whose models were not built by
        /// PreparePlotModel makes the property null and the call throws.
        /// </summary>
        public void Plot()
        {
            // The elapsed time is truncated to whole milliseconds. For example, 1234.7 ms after
            // Start gives X = 1234.
            tick = (long) DateTime.Now.Subtract(TimeStart).TotalMilliseconds;
            if (SelectedTabIndex == 1)
            {
                ((LineSeries)PlotModelP1.Series[0]).Points.Add(new DataPoint(tick, double.Parse(P1Value)));
                // One point is added per call and at most one removed, so each series holds the
                // most recent 250 samples as a sliding window.
                if (((LineSeries)PlotModelP1.Series[0]).Points.Count > 250)
                {
                    ((LineSeries)PlotModelP1.Series[0]).Points.RemoveAt(0);
                }
                ((LineSeries)PlotModelP2.Series[0]).Points.Add(new DataPoint(tick, double.Parse(P2Value)));
                if (((LineSeries)PlotModelP2.Series[0]).Points.Count > 250)
                {
                    ((LineSeries)PlotModelP2.Series[0]).Points.RemoveAt(0);
                }
                ((LineSeries)PlotModelP1P2.Series[0]).Points.Add(new DataPoint(double.Parse(P1Value), double.Parse(P2Value)));
                // Both axes get the same range: the smallest and largest value over all X and Y,
                // so the scatter keeps a square scale. For example, points (2800,2900) and
                // (2850,2760) give min 2760 and max 2900 on both axes.
                double min = Math.Min(((LineSeries)PlotModelP1P2.Series[0]).Points.Min(d => d.X), ((LineSeries)PlotModelP1P2.Series[0]).Points.Min(d => d.Y));
                double max = Math.Max(((LineSeries)PlotModelP1P2.Series[0]).Points.Max(d => d.X), ((LineSeries)PlotModelP1P2.Series[0]).Points.Max(d => d.Y));
                ((LinearAxis)PlotModelP1P2.Axes[0]).Minimum = min;
                ((LinearAxis)PlotModelP1P2.Axes[0]).Maximum = max;
                ((LinearAxis)PlotModelP1P2.Axes[1]).Minimum = min;
                ((LinearAxis)PlotModelP1P2.Axes[1]).Maximum = max;
                // The range above is computed before this trim, so it also includes the point
                // about to be dropped.
                if (((LineSeries)PlotModelP1P2.Series[0]).Points.Count > 250)
                {
                    ((LineSeries)PlotModelP1P2.Series[0]).Points.RemoveAt(0);
                }

                // InvalidatePlot(true) makes OxyPlot re-read the changed point collections and
                // axis limits before redrawing.
                PlotModelP1.InvalidatePlot(true);
                PlotModelP2.InvalidatePlot(true);
                PlotModelP1P2.InvalidatePlot(true);
            }
            if (SelectedTabIndex == 2)
            {
                ((LineSeries)PlotModelPushButton.Series[0]).Points.Add(new DataPoint(tick, double.Parse(PushValue)));
                // The push value series uses the same 250-point window as the others.
                if (((LineSeries)PlotModelPushButton.Series[0]).Points.Count > 250)
                {
                    ((LineSeries)PlotModelPushButton.Series[0]).Points.RemoveAt(0);
                }
                PlotModelPushButton.InvalidatePlot(true);
            }
            if (SelectedTabIndex == 3)
            {
                ((LineSeries)PlotModelP1Eval.Series[0]).Points.Add(new DataPoint(tick, double.Parse(P1Value)));
                if (((LineSeries)PlotModelP1Eval.Series[0]).Points.Count > 250)
                {
                    ((LineSeries)PlotModelP1Eval.Series[0]).Points.RemoveAt(0);
                }
                ((LineSeries)PlotModelP1Eval.Series[1]).Points.Add(new DataPoint(tick, double.Parse(P1CenterPointValue)));
                if (((LineSeries)PlotModelP1Eval.Series[1]).Points.Count > 250)
                {
                    ((LineSeries)PlotModelP1Eval.Series[1]).Points.RemoveAt(0);
                }
                ((LineSeries)PlotModelP2Eval.Series[0]).Points.Add(new DataPoint(tick, double.Parse(P2Value)));
                if (((LineSeries)PlotModelP2Eval.Series[0]).Points.Count > 250)
                {
                    ((LineSeries)PlotModelP2Eval.Series[0]).Points.RemoveAt(0);
                }
                ((LineSeries)PlotModelP2Eval.Series[1]).Points.Add(new DataPoint(tick, double.Parse(P2CenterPointValue)));
                if (((LineSeries)PlotModelP2Eval.Series[1]).Points.Count > 250)
                {
                    ((LineSeries)PlotModelP2Eval.Series[1]).Points.RemoveAt(0);
                }
                ((LineSeries)PlotModelP1P2Eval.Series[0]).Points.Add(new DataPoint(double.Parse(P1Value), double.Parse(P2Value)));
                double min = Math.Min(((LineSeries)PlotModelP1P2Eval.Series[0]).Points.Min(d => d.X), ((LineSeries)PlotModelP1P2Eval.Series[0]).Points.Min(d => d.Y));
                double max = Math.Max(((LineSeries)PlotModelP1P2Eval.Series[0]).Points.Max(d => d.X), ((LineSeries)PlotModelP1P2Eval.Series[0]).Points.Max(d => d.Y));
                ((LinearAxis)PlotModelP1P2Eval.Axes[0]).Minimum = min;
                ((LinearAxis)PlotModelP1P2Eval.Axes[0]).Maximum = max;
                ((LinearAxis)PlotModelP1P2Eval.Axes[1]).Minimum = min;
                ((LinearAxis)PlotModelP1P2Eval.Axes[1]).Maximum = max;
                if (((LineSeries)PlotModelP1P2Eval.Series[0]).Points.Count > 250)
                {
                    ((LineSeries)PlotModelP1P2Eval.Series[0]).Points.RemoveAt(0);
                }
                ((LineSeries)PlotModelP1P2Eval.Series[1]).Points.Clear();
                ((LineSeries)PlotModelP1P2Eval.Series[1]).Points.Add(new DataPoint(double.Parse(P1CenterPointValue), min));
                ((LineSeries)PlotModelP1P2Eval.Series[1]).Points.Add(new DataPoint(double.Parse(P1CenterPointValue), max));
                ((LineSeries)PlotModelP1P2Eval.Series[2]).Points.Clear();
                ((LineSeries)PlotModelP1P2Eval.Series[2]).Points.Add(new DataPoint(min, double.Parse(P2CenterPointValue)));
                ((LineSeries)PlotModelP1P2Eval.Series[2]).Points.Add(new DataPoint(max, double.Parse(P2CenterPointValue)));

                // All three tab 3 models are invalidated together so their charts show the same
                // sample.
                PlotModelP1Eval.InvalidatePlot(true);
                PlotModelP2Eval.InvalidatePlot(true);
                PlotModelP1P2Eval.InvalidatePlot(true);
            }
        }
    }
}
