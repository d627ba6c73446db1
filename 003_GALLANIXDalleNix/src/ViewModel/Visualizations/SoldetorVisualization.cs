/*
 * Loads SoldetorConfiguration.xml and two tank images. It then opens the sensor port at 115200
 * baud with a one-wire XCP transport, creates a MovingAverage filter and a PCB3500 scale, and
 * starts the sensor's user DAQ. Every trigger runs CalculateDaltavexFillLevel through
 * SoldetorSensorTriggerAdapter, and no timer is involved, so TankStateImage, FillLevel and
 * ReferenceLevel change only when the sensor triggers. That method picks the tank image with
 * hysteresis, derives a filtered fill level from one signal, and derives a reference level from
 * the scale weight by piecewise-linear interpolation.
 */
using Gallanix.Equipment.KernUndSohn;
using GALLANIX.DalleNix.Model;
using Gallanix.Equipment.LevelController;
using SignalManagement;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Media.Imaging;
using xcp = Gallanix.Framework.Xcp;

namespace GALLANIX.DalleNix.ViewModel.Visualizations
{
    /// <summary>
    /// Settings read from SoldetorConfiguration.xml. Factor and Offset map the distance signal to a
    /// fill level. ScaleX1 to ScaleX4 are ascending weight breakpoints, with reference levels
    /// ScaleY1 to ScaleY4.
    /// </summary>
    public class SoldetorConfiguration
    {
        public string SoldetorSensorComPort { get; set; }
        public string ScaleComPort { get; set; }
        public int TankThreshold { get; set; }
        public double Factor { get; set; }
        public double Offset { get; set; }

        public double ScaleX1 { get; set; }

        public double ScaleX2 { get; set; }

        public double ScaleX3 { get; set; }

        public double ScaleX4 { get; set; }

        public double ScaleY1 { get; set; }

        public double ScaleY2 { get; set; }

        public double ScaleY3 { get; set; }

        public double ScaleY4 { get; set; }
    }


    /// <summary>
    /// Same trigger-to-delegate bridge as DaltavexSwitchTriggerAdapter; a null TriggerAction makes
    /// Trigger do nothing.
    /// </summary>
    public class SoldetorSensorTriggerAdapter : ITriggerSink
    {
        public Action TriggerAction { get; set; }
        public void Trigger()
        {
            TriggerAction?.Invoke();
        }
    }

    public class SoldetorVisualizationViewModel: Caliburn.Micro.Screen
    {
        TrinitySensor _soldetorSensor;
        readonly ShellViewModel _shellViewModel;

        SoldetorSensorTriggerAdapter _soldetorSensorTriggerAdapter;

        /// <summary>
        /// Key 0 holds the no-tank image and key 1 the tank image; _imageIndex selects between
        /// them.
        /// </summary>
        private Dictionary<int, BitmapImage> _images = new Dictionary<int, BitmapImage>();
        private int _imageIndex = 0;
        /// <summary>
        /// Half-width of the dead band around TankThreshold.
        /// </summary>
        private int _tankHyst = 2;
        private double _fillLevel = 0;

        Dictionary<string, MovingAverage> _filters = new Dictionary<string, MovingAverage>();

        Gallanix.Equipment.KernUndSohn.PCB3500 _scale;

        double _referenceLevel = 0.0;

        SoldetorConfiguration _soldetorConfiguration;

        public SoldetorVisualizationViewModel(ShellViewModel shellViewModel)
        {
            _shellViewModel = shellViewModel;

            // Load configuration
            _soldetorConfiguration =
                (SoldetorConfiguration)Caliburn.Micro.IoC
                    .Get<ConfigurationManager>()
                    .LoadConfiguration($"{Properties.Settings.Default.ConfigurationDirectory}\\SoldetorConfiguration.xml");

            // Prepare images
            _images.Add(0, new BitmapImage(new Uri($"{Directory.GetCurrentDirectory()}\\Visu\\Resources\\Soldetor_NoTank.PNG")));
            // Both paths are built from the process working directory, not the executable's
            // folder.
            _images.Add(1, new BitmapImage(new Uri($"{Directory.GetCurrentDirectory()}\\Visu\\Resources\\Soldetor_Tank.PNG")));
            // Declared outside the try so the catch can close it.
            SerialPort port = null;
            try
            {
                if (!string.IsNullOrEmpty(_soldetorConfiguration.SoldetorSensorComPort))
                {
                    port = new SerialPort(_soldetorConfiguration.SoldetorSensorComPort, 115200);
                    port.Open();
                    var protocol = new xcp.Protocol.XcpProtocol(new xcp.Transport.Rs232OneWireTransport(port));
                    protocol.Start();
                    _soldetorSensor = DaltavexSensorFactory.Create(protocol) as TrinitySensor;
                    _soldetorSensor.Init();

                    // CalculateDaltavexFillLevel looks up this key and reads _scale on every
                    // trigger, so both must exist before triggers arrive.
                    _filters.Add("CDiff_II_cal_filter", new MovingAverage(16));  // Use Daltavex value

                    _scale = new PCB3500();
                    _scale.Init(_soldetorConfiguration.ScaleComPort);

                    // Subscribe to DAQ event
                    _soldetorSensorTriggerAdapter = new SoldetorSensorTriggerAdapter()
                    {
                        TriggerAction = CalculateDaltavexFillLevel
                    };
                    _soldetorSensor.Subscribe(_soldetorSensorTriggerAdapter);

                    // The adapter is subscribed before the DAQ is configured and started, so no
                    // trigger arrives before it is attached.
                    _soldetorSensor.ConfigureDaq(1, 1);   // PreScaler = 1
                    _soldetorSensor.SetupUserMeasurement();
                    _soldetorSensor.StartUserDaq();
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Daltavex sensor initialisation failed:\n{ex.Message}");
                _soldetorSensor = null;
                port?.Close();
                // With an empty port name none of the setup runs and no triggers occur, so
                // TankStateImage stays on key 0.
                _scale?.Dispose();
            }

        }


        /// <summary>
        /// Reads two Int32 signals by name; First throws if either name is missing.
        /// </summary>
        private void CalculateDaltavexFillLevel()
        {
            int y = (_soldetorSensor.GetSignals().First(s => s.Name == "CDiff_IV_cal") as Signal<Int32>).Value;

            int z_tab = (_soldetorSensor.GetSignals().First(s => s.Name == "distanceCIIFern") as Signal<Int32>).Value;

            // Hysteresis detection
            if (y < (_soldetorConfiguration.TankThreshold - _tankHyst))
            {
                _imageIndex = 1;
                NotifyOfPropertyChange(() => TankStateImage);

                // Factor * z_tab + Offset goes through the filter, then the cast truncates toward
                // zero. The filter is fed only while a tank is detected.
                _fillLevel = (int)_filters["CDiff_II_cal_filter"].Filter(_soldetorConfiguration.Factor * z_tab + _soldetorConfiguration.Offset);

                if (_fillLevel < 0.0)
                {
                    _fillLevel = 0.0;
                }

            }
            else if (y > (_soldetorConfiguration.TankThreshold + _tankHyst))
            {
                _imageIndex = 0;
                NotifyOfPropertyChange(() => TankStateImage);
                _fillLevel = 0.0;
            }

            // Linear interpolation between the two breakpoints around the weight, truncated to an
            // integer. Example: X1 0, Y1 0, X2 100, Y2 50 and weight 40 give m 0.5, b 0 and a
            // level of 20. A weight below ScaleX1, or at or above ScaleX4, leaves the previous
            // value.
            if ((_scale.Weight >= _soldetorConfiguration.ScaleX1) && (_scale.Weight < _soldetorConfiguration.ScaleX2))
            {
                double m = (_soldetorConfiguration.ScaleY2 - _soldetorConfiguration.ScaleY1) / (_soldetorConfiguration.ScaleX2 - _soldetorConfiguration.ScaleX1);
                double b = _soldetorConfiguration.ScaleY1 - m * _soldetorConfiguration.ScaleX1;
                _referenceLevel = (int)(m * _scale.Weight + b);
            }
            else if ((_scale.Weight >= _soldetorConfiguration.ScaleX2) && (_scale.Weight < _soldetorConfiguration.ScaleX3))
            {
                double m = (_soldetorConfiguration.ScaleY3 - _soldetorConfiguration.ScaleY2) / (_soldetorConfiguration.ScaleX3 - _soldetorConfiguration.ScaleX2);
                double b = _soldetorConfiguration.ScaleY2 - m * _soldetorConfiguration.ScaleX2;
                _referenceLevel = (int)(m * _scale.Weight + b);
            }
            else if ((_scale.Weight >= _soldetorConfiguration.ScaleX3) && (_scale.Weight < _soldetorConfiguration.ScaleX4))
            {
                double m = (_soldetorConfiguration.ScaleY4 - _soldetorConfiguration.ScaleY3) / (_soldetorConfiguration.ScaleX4 - _soldetorConfiguration.ScaleX3);
                double b = _soldetorConfiguration.ScaleY3 - m * _soldetorConfiguration.ScaleX3;
                _referenceLevel = (int)(m * _scale.Weight + b);
            }

            // Raised directly, on every trigger even when unchanged, because the fields above are
            // written without the setters.
            NotifyOfPropertyChange(() => FillLevel);
            NotifyOfPropertyChange(() => ReferenceLevel);
        }

        public double FillLevel
        {
            get
            {
                return _fillLevel;
            }
            set
            {
                // An equal value raises no notification.
                if (value == _fillLevel) return;
                _fillLevel = value;
                NotifyOfPropertyChange(() => FillLevel);
            }
        }

        public double ReferenceLevel
        {
            get
            {
                return _referenceLevel;
            }
            set
            {
                if (value == _referenceLevel) return;
                _referenceLevel = value;
                NotifyOfPropertyChange(() => ReferenceLevel);
            }
        }

        public BitmapImage TankStateImage
        {
            // Starts on key 0 until a trigger detects a tank.
            get { return _images[_imageIndex]; }
        }
    }
}
