/*
 * Connects to serial-attached sensors, turns their raw signals into tank-present and fill-band
 * states, and exposes the matching pictures as bindable images. The constructor loads the
 * configuration and preloads two tank pictures and twelve fill pictures keyed by index. It then
 * starts the Daltavex tank, Daltavex fill-level and Cortec fill-level sensors one after another.
 * Each Create method wires a SensorTriggerAdapter whose action is one of the Calculate methods,
 * which read named signals, average them through the shared _filters dictionary, apply temperature
 * and calibration terms, and store image indices that the getters look up after
 * NotifyOfPropertyChange. Results cross sensors: the Daltavex tank reading also sets the Cortec
 * tank picture, and the Cortec fill level takes tank presence from the Daltavex fill-level
 * reading. Exit closes the opened ports and hands control back to the shell.
 */
using Caliburn.Micro;
using Gallanix.Equipment.LevelController;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;

namespace GALLANIX.DalleNix.ViewModel.Visualizations
{
    /// <summary>
    /// Derives from the Caliburn.Micro Screen, whose NotifyOfPropertyChange raises PropertyChanged
    /// for the view bindings on the image getters below.
    /// </summary>
    public class FairDemoVisualizationViewModel : Screen
    {
        #region Member variables

        /// <summary>
        ///     The Configuration
        /// </summary>
        public FairDemoConfiguration _configuration;

        private readonly System.Windows.Threading.DispatcherTimer _refreshTimer;

        /// <summary>
        /// Each sensor is paired with the SerialPort it talks over, so Exit and the failure
        /// handlers can close the port. A sensor field left null makes its Calculate method do
        /// nothing.
        /// </summary>
        private Model.TrinitySensor _daltavexTankSensor;
        private SerialPort _daltavexTankPort;
        private Model.TrinitySensor _daltavexFillLevelSensor;
        private SerialPort _daltavexFillLevelPort;

        private Model.TrinitySensor _cortecTankSensor;
        private SerialPort _cortecTankPort;
        private Model.TrinitySensor _cortecFillLevelSensor;
        private SerialPort _cortecFillLevelPort;

        /// <summary>
        /// The adapters stay referenced in fields. Each one's TriggerAction is the Calculate method
        /// for its own sensor.
        /// </summary>
        private SensorTriggerAdapter _daltavexFillLevelSensorTriggerAdapter;
        private SensorTriggerAdapter _daltavexTankSensorTriggerAdapter;
        private SensorTriggerAdapter _cortecTankSensorTriggerAdapter;
        private SensorTriggerAdapter _cortecFillLevelSensorTriggerAdapter;

        /// <summary>
        /// Keys 0 and 1 match IMAGEINDEX_NOTANK and IMAGEINDEX_TANK. The constructor fills both
        /// dictionaries before any sensor starts, so the getters always find a complete set.
        /// </summary>
        private Dictionary<int, BitmapImage> _tankImages = new Dictionary<int, BitmapImage>();
        /// <summary>
        /// Holds keys 0 to 11. IMAGEINDEX_NOTANK is 0, so a no-tank state in a fill view shows the
        /// key 0 picture.
        /// </summary>
        private Dictionary<int, BitmapImage> _fillLevelImages = new Dictionary<int, BitmapImage>();

        /// <summary>
        /// Hold the latest filtered and calibrated values and are overwritten on each trigger.
        /// CalculateCortecFillLevel reads _cDiffIVFillLevelCalibrated, so a value written by one
        /// sensor's handler drives another sensor's picture.
        /// </summary>
        private double _cDiffIITankFiltered = 0;
        private double _cDiffIITankCalibrated = 0;
        private double _cDiffIVTankFiltered = 0;
        private double _cDiffIVTankCalibrated = 0;
        private double _cDiffIIFillLevelFiltered = 0;
        private double _cDiffIIFillLevelCalibrated = 0;
        private double _cDiffIVFillLevelFiltered = 0;
        private double _cDiffIVFillLevelCalibrated = 0;
        /// <summary>
        /// Derived from the calibrated II fill-level value, and mapped to a fill picture in
        /// CalculateDaltavexFillLevel.
        /// </summary>
        private double _volumeCTIIFillLevelSenosr = 0;

        /// <summary>
        /// Hold intermediate Cortec results from the last trigger of each Cortec sensor.
        /// </summary>
        private double _cortecRefCompTank = 0;
        private double _cortecSensorCompTank = 0;
        private double _cortecCorrectionTank = 0;
        private double _cortecRefCompFillLevel = 0;
        private double _cortecSensorCompFillLevel = 0;
        private double _cortecSensorCompFillLevelFiltered = 0;
        private double _cortecCorrectionFillLevel = 0;

        /// <summary>
        /// _tankHyst turns TankThreshold into a band of plus or minus 5. _tRef is the temperature
        /// at which the temperature term is zero. _tk3 and _tk0 are the slopes for the II and IV
        /// values. Example: T = 320 adds (320 - 300) * -0.00586 = -0.1172 to the filtered II value.
        /// </summary>
        private int _tankHyst = 5;
        private int _tRef = 300;
        private double _tk3 = -0.00586;
        private double _tk0 = -0.01639;

        /// <summary>
        /// All four index fields start at no-tank (0), so every getter returns an existing key
        /// before the first reading arrives.
        /// </summary>
        private const int IMAGEINDEX_NOTANK = 0;
        private const int IMAGEINDEX_TANK = 1;
        private int _imageIndexDaltavexTank = IMAGEINDEX_NOTANK;
        private int _imageIndexDaltavexFillLevel = IMAGEINDEX_NOTANK;
        private int _imageIndexCortecTank = IMAGEINDEX_NOTANK;
        private int _imageIndexCortecFillLevel = IMAGEINDEX_NOTANK;

        private readonly ShellViewModel _shellViewModel;

        private readonly List<SignalManagement.ITriggerSink> _triggerSinks = new List<SignalManagement.ITriggerSink>();

        /// <summary>
        /// Shared by all sensors, so every key must be unique across the Create methods. A
        /// MovingAverage instance keeps its own history per key.
        /// </summary>
        Dictionary<string, MovingAverage> _filters = new Dictionary<string, MovingAverage>();
        #endregion

        /// <summary>
        /// Configuration and pictures load before any sensor starts, because a started sensor's
        /// handler reads _configuration and notifies the image getters.
        /// </summary>
        public FairDemoVisualizationViewModel(ShellViewModel shellViewModel)
        {
            _shellViewModel = shellViewModel;
            // Resolves the ConfigurationManager from the Caliburn.Micro IoC container.
            Model.ConfigurationManager cfgManager = IoC.Get<Model.ConfigurationManager>();

            // The cast throws InvalidCastException if the file loads as another configuration
            // type. No try surrounds it, so the constructor then fails.
            _configuration = (FairDemoConfiguration)cfgManager.LoadConfiguration(Properties.Settings.Default.ConfigurationDirectory + @"\FairDemo.xml");

            // Paths are built from the process's current working directory, not the executable's
            // folder, so starting from another directory changes where the pictures are looked
            // for.
            _tankImages.Add(0, new BitmapImage(new Uri($@"{System.IO.Directory.GetCurrentDirectory()}\Visu\Resources\FD_No_Tank.PNG")));
            _tankImages.Add(1, new BitmapImage(new Uri($@"{System.IO.Directory.GetCurrentDirectory()}\Visu\Resources\FD_Tank_Empty.PNG")));

            // Loads FD_TankFill_0 to FD_TankFill_11, giving the twelve keys the fill getters
            // index.
            for (int i = 0; i < 12; i++)
            {
                _fillLevelImages.Add(i, new BitmapImage(new Uri($@"{System.IO.Directory.GetCurrentDirectory()}\Visu\Resources\FD_TankFill_{i}.PNG")));
            }
            // Each Create method catches its own errors, so a failing sensor does not stop the
            // next one. The Sleep calls block the constructing thread for 50 ms between start-ups.
            CreateDaltavexTankSensor();
            System.Threading.Thread.Sleep(50);
            CreateDaltavexFillLevelSensor();
            System.Threading.Thread.Sleep(50);
            CreateCortecFillLevelSensor();
        }

        /// <summary>
        /// The null-conditional closes skip ports that were never created, as when a COM port
        /// setting is empty or the sensor was not started.
        /// </summary>
        public void Exit()
        {
            _daltavexTankPort?.Close();
            _daltavexFillLevelPort?.Close();
            _cortecTankPort?.Close();
            _cortecFillLevelPort?.Close();
            // The relative path means CT.dll is looked for in the current working directory. When
            // it is present, the shell's ExitVisualization runs. Otherwise the shell is asked to
            // close, and the returned task is not awaited.
            if (System.IO.File.Exists("CT.dll"))
            {
                _shellViewModel.ExitVisualization();
            }
            else
            {
                _shellViewModel.TryCloseAsync();
            }
        }
        #region model helpers

        /// <summary>
        /// Starts a sensor in the same order used by all Create methods: open the port at 115200
        /// baud, start XCP over an RS-232 transport, create and initialise the sensor, subscribe
        /// the adapter, configure DAQ, set up raw measurement, then StartDaq.
        /// </summary>
        private void CreateCortecTankSensor()
        {
            /// --------------------------------------------------
            /// Create Cortec Tank Sensor
            /// --------------------------------------------------
            try
            {
                // A null or empty COM port setting skips this sensor without a message, leaving
                // its fields null.
                if (!string.IsNullOrEmpty(_configuration.ComPortCortecTankSensor))
                {
                    SerialPort port1 = new SerialPort(_configuration.ComPortCortecTankSensor, 115200);
                    // The port is stored before Open so the catch block can close it even if a
                    // later step throws.
                    _cortecTankPort = port1;
                    port1.Open();
                    Gallanix.Framework.Xcp.Protocol.XcpProtocol xcpImpl1 = new Gallanix.Framework.Xcp.Protocol.XcpProtocol(new Gallanix.Framework.Xcp.Transport.Rs232XTransport(port1));
                    xcpImpl1.Start();

                    // 2019-09-26: changed from TrinitySensor to DaltavexSensor
                    _cortecTankSensor = (Model.TrinitySensor)Model.DaltavexSensorFactory.Create(xcpImpl1);
                    // If the factory returns something that is not a TrinitySensor, the cast above
                    // throws InvalidCastException, which lands in the catch block below.
                    _cortecTankSensor.Init();
                    _cortecTankSensorTriggerAdapter = new SensorTriggerAdapter
                    {
                        TriggerAction = CalculateCortecTank
                    };
                    // Subscribing before StartDaq means the adapter is attached before acquisition
                    // begins.
                    _cortecTankSensor.Subscribe(_cortecTankSensorTriggerAdapter);
                    _cortecTankSensor.ConfigureDaq(1, 1);
                    _cortecTankSensor.SetupRawDataMeasurement();

                    _cortecTankSensor.StartDaq();
                }
            }
            catch (Exception ex)
            {
                // Any failure shows a message box and nulls the sensor, which turns
                // CalculateCortecTank into a no-op. The adapter created so far is left in its
                // field.
                System.Windows.MessageBox.Show("Cortec tank sensor initialisation failed:" + '\n' + ex.Message);
                _cortecTankSensor = null;
                _cortecTankPort?.Close();
            }
        }

        /// <summary>
        /// Follows the same start sequence as the tank version but adds its filter key only after
        /// StartDaq returns, so a failed start leaves no Cortec filter in _filters.
        /// </summary>
        private void CreateCortecFillLevelSensor()
        {
            /// --------------------------------------------------
            /// Create Cortec Fill Level Sensor
            /// --------------------------------------------------
            try
            {
                if (!string.IsNullOrEmpty(_configuration.ComPortCortecFillLevelSensor))
                {
                    SerialPort port1 = new SerialPort(_configuration.ComPortCortecFillLevelSensor, 115200);
                    _cortecFillLevelPort = port1;
                    port1.Open();
                    Gallanix.Framework.Xcp.Protocol.XcpProtocol xcpImpl1 = new Gallanix.Framework.Xcp.Protocol.XcpProtocol(new Gallanix.Framework.Xcp.Transport.Rs232XTransport(port1));
                    xcpImpl1.Start();

                    // 2019-09-26: changed from TrinitySensor to DaltavexSensor
                    _cortecFillLevelSensor = (Model.TrinitySensor)Model.DaltavexSensorFactory.Create(xcpImpl1);
                    _cortecFillLevelSensor.Init();
                    _cortecFillLevelSensorTriggerAdapter = new SensorTriggerAdapter
                    {
                        TriggerAction = CalculateCortecFillLevel
                    };
                    _cortecFillLevelSensor.Subscribe(_cortecFillLevelSensorTriggerAdapter);
                    _cortecFillLevelSensor.ConfigureDaq(1, 1);
                    _cortecFillLevelSensor.SetupRawDataMeasurement();

                    _cortecFillLevelSensor.StartDaq();
                    // The MovingAverage is built with 4, where the Daltavex filters use 8. The key
                    // must match the one CalculateCortecFillLevel reads.
                    _filters.Add("Cortec_FillLevel_filter", new MovingAverage(4));
                }
            }
            catch (Exception ex)
            {
                // On failure the sensor is nulled so CalculateCortecFillLevel does nothing, and
                // the port opened so far is closed.
                System.Windows.MessageBox.Show("Cortec fill level sensor initialisation failed:" + '\n' + ex.Message);
                _cortecFillLevelSensor = null;
                _cortecFillLevelPort?.Close();
            }
        }

        /// <summary>
        /// Starts the Daltavex fill-level sensor. Its two filters are added before the port opens,
        /// so they stay in _filters even when the rest of the start-up fails.
        /// </summary>
        private void CreateDaltavexFillLevelSensor()
        {
            try
            {
                if (!string.IsNullOrEmpty(_configuration.ComPortDaltavexFillLevelSensor))
                {
                    // Dictionary.Add throws ArgumentException on an existing key, so this method
                    // may run only once per instance. The keys must match the ones
                    // CalculateDaltavexFillLevel reads.
                    _filters.Add("CDiff_II_LZV_63_filter", new MovingAverage(8));
                    _filters.Add("CDiff_IV_filter", new MovingAverage(8));
                    // The port is kept in its field before Open so the catch block can close it.
                    SerialPort port1 = new SerialPort(_configuration.ComPortDaltavexFillLevelSensor, 115200);
                    _daltavexFillLevelPort = port1;
                    port1.Open();
                    Gallanix.Framework.Xcp.Protocol.XcpProtocol xcpImpl1 = new Gallanix.Framework.Xcp.Protocol.XcpProtocol(new Gallanix.Framework.Xcp.Transport.Rs232XTransport(port1));
                    xcpImpl1.Start();

                    // 2019-09-26: changed from TrinitySensor to DaltavexSensor
                    _daltavexFillLevelSensor = (Model.TrinitySensor)Model.DaltavexSensorFactory.Create(xcpImpl1);
                    _daltavexFillLevelSensor.Init();
                    _daltavexFillLevelSensorTriggerAdapter = new SensorTriggerAdapter
                    {
                        TriggerAction = CalculateDaltavexFillLevel
                    };
                    // The adapter is attached before DAQ starts, so CalculateDaltavexFillLevel
                    // handles the first trigger.
                    _daltavexFillLevelSensor.Subscribe(_daltavexFillLevelSensorTriggerAdapter);
                    _daltavexFillLevelSensor.ConfigureDaq(1, 1);
                    _daltavexFillLevelSensor.SetupRawDataMeasurement();

                    _daltavexFillLevelSensor.StartDaq();
                }
            }
            catch (Exception ex)
            {
                // Nulls the sensor so CalculateDaltavexFillLevel's guard skips its work.
                // _cDiffIVFillLevelCalibrated then stays at its last value, 0 if none arrived.
                MessageBox.Show("Daltavex fill level sensor initialisation failed:" + '\n' + ex.Message);
                _daltavexFillLevelSensor = null;
                _daltavexFillLevelPort?.Close();
            }
        }

        /// <summary>
        /// Starts the Daltavex tank sensor with the same sequence as the fill-level one, but with
        /// its own filter keys and port setting.
        /// </summary>
        private void CreateDaltavexTankSensor()
        {
            /// --------------------------------------------------
            /// Create Daltavex Tank Sensor
            /// --------------------------------------------------
            try
            {
                if (!string.IsNullOrEmpty(_configuration.ComPortDaltavexTankSensor))
                {
                    // Dictionary.Add throws ArgumentException on an existing key, so this method
                    // may run only once per instance. The keys must match the ones
                    // CalculateDaltavexTank reads.
                    _filters.Add("CDiff_II_LZV_63_filterTank", new MovingAverage(8));
                    _filters.Add("CDiff_IV_filterTank", new MovingAverage(8));
                    SerialPort port1 = new SerialPort(_configuration.ComPortDaltavexTankSensor, 115200);
                    // The port is stored before Open so the catch block can close it on any later
                    // failure.
                    _daltavexTankPort = port1;
                    port1.Open();
                    Gallanix.Framework.Xcp.Protocol.XcpProtocol xcpImpl1 = new Gallanix.Framework.Xcp.Protocol.XcpProtocol(new Gallanix.Framework.Xcp.Transport.Rs232XTransport(port1));
                    xcpImpl1.Start();

                    // 2019-09-26: changed from TrinitySensor to DaltavexSensor
                    _daltavexTankSensor = (Model.TrinitySensor)Model.DaltavexSensorFactory.Create(xcpImpl1);
                    _daltavexTankSensor.Init();
                    _daltavexTankSensorTriggerAdapter = new SensorTriggerAdapter
                    {
                        TriggerAction = CalculateDaltavexTank
                    };
                    _daltavexTankSensor.Subscribe(_daltavexTankSensorTriggerAdapter);
                    _daltavexTankSensor.ConfigureDaq(1, 1);
                    _daltavexTankSensor.SetupRawDataMeasurement();

                    _daltavexTankSensor.StartDaq();
                }
            }
            catch (Exception ex)
            {
                // On failure the sensor field is nulled and the port closed. The two filter keys
                // added above remain.
                MessageBox.Show("Daltavex tank detection sensor initialisation failed:" + '\n' + ex.Message);
                _daltavexTankSensor = null;
                _daltavexTankPort?.Close();
            }
        }

        /// <summary>
        /// Each signal is found with a linear First search by name. First throws
        /// InvalidOperationException if a name is absent, and the cast throws InvalidCastException
        /// if the signal's value type differs.
        /// </summary>
        private void CalculateDaltavexTank()
        {

            // The guard covers a sensor nulled by a failed start.
            if (_daltavexTankSensor != null)
            {
                /// --------------------------------------------------
                /// Calculate Daltavex Tank
                /// --------------------------------------------------
                ushort adc2 = ((SignalManagement.Signal<ushort>)_daltavexTankSensor.GetSignals().First(s => s.Name == "Adc_4")).Value;
                ushort adc3 = ((SignalManagement.Signal<ushort>)_daltavexTankSensor.GetSignals().First(s => s.Name == "Adc_5")).Value;
                ushort adc4 = ((SignalManagement.Signal<ushort>)_daltavexTankSensor.GetSignals().First(s => s.Name == "Adc_6")).Value;
                ushort adc5 = ((SignalManagement.Signal<ushort>)_daltavexTankSensor.GetSignals().First(s => s.Name == "Adc_7")).Value;
                ushort adc6 = ((SignalManagement.Signal<ushort>)_daltavexTankSensor.GetSignals().First(s => s.Name == "Adc_8")).Value;
                ushort adc7 = ((SignalManagement.Signal<ushort>)_daltavexTankSensor.GetSignals().First(s => s.Name == "Adc_9")).Value;
                ushort adc8 = ((SignalManagement.Signal<ushort>)_daltavexTankSensor.GetSignals().First(s => s.Name == "Adc_10")).Value;
                ushort adc9 = ((SignalManagement.Signal<ushort>)_daltavexTankSensor.GetSignals().First(s => s.Name == "Adc_11")).Value;
                ushort StepsReference_IV = ((SignalManagement.Signal<ushort>)_daltavexTankSensor.GetSignals().First(s => s.Name == "Steps_4")).Value; // Kanal 4
                ushort StepsMeasurement_IV = ((SignalManagement.Signal<ushort>)_daltavexTankSensor.GetSignals().First(s => s.Name == "Steps_5")).Value; // Kanal 5
                ushort Steps_II_Reference = ((SignalManagement.Signal<ushort>)_daltavexTankSensor.GetSignals().First(s => s.Name == "Steps_6")).Value; // Kanal 6
                ushort Steps_II_Measurement = ((SignalManagement.Signal<ushort>)_daltavexTankSensor.GetSignals().First(s => s.Name == "Steps_7")).Value; // Kanal 7
                ushort Steps_II_Ref = ((SignalManagement.Signal<ushort>)_daltavexTankSensor.GetSignals().First(s => s.Name == "Steps_8")).Value; // Kanal 8
                ushort Steps_II_Ref2 = ((SignalManagement.Signal<ushort>)_daltavexTankSensor.GetSignals().First(s => s.Name == "Steps_9")).Value; // Kanal 9
                ushort Steps_IV_Ref = ((SignalManagement.Signal<ushort>)_daltavexTankSensor.GetSignals().First(s => s.Name == "Steps_10")).Value; // Kanal 10
                ushort Steps_IV_Ref2 = ((SignalManagement.Signal<ushort>)_daltavexTankSensor.GetSignals().First(s => s.Name == "Steps_11")).Value; // Kanal 11
                // T is a signed 16-bit temperature reading compared against _tRef below.
                short T = ((SignalManagement.Signal<short>)_daltavexTankSensor.GetSignals().First(s => s.Name == "T")).Value;

                // Subtracting two ushorts promotes to int, so a negative difference stays negative
                // instead of wrapping. Each term scales an ADC difference by 220000 / (steps *
                // 8192), and the two terms are averaged. Example: adc6 - adc2 = 4096 with
                // Steps_II_Ref = 110 gives 4096 * 220000 / 901120 = 1000, and an IV term of 1000
                // too gives a mean of 1000. A step count of 0 gives infinity or NaN, not an
                // exception, because the divisor is a double.
                double cDiffIV_Mes = 0.5 * ((adc6 - adc2) * 220000d / (Steps_II_Ref * 2 * 4096d) + (adc8 - adc4) * 220000d / (Steps_IV_Ref * 2 * 4096d));
                // Has the same form, using the odd ADC channels and the second pair of reference
                // step counts.
                double cDiffII_Mes = 0.5 * ((adc7 - adc3) * 220000d / (Steps_II_Ref2 * 2 * 4096d) + (adc9 - adc5) * 220000d / (Steps_IV_Ref2 * 2 * 4096d));

                // These keys must match the ones CreateDaltavexTankSensor added to _filters. A
                // missing key throws KeyNotFoundException.
                _cDiffIITankFiltered = _filters["CDiff_II_LZV_63_filterTank"].Filter(cDiffII_Mes);
                _cDiffIVTankFiltered = _filters["CDiff_IV_filterTank"].Filter(cDiffIV_Mes);
                // The temperature term is added to the filtered value first, then the gain
                // FactorCTII63 and the offset CalOffset3 from the tank sensor configuration are
                // applied.
                _cDiffIITankCalibrated = (_cDiffIITankFiltered + (T - _tRef) * _tk3) * _configuration.DaltavexTankSensorConfiguration.FactorCTII63 + _configuration.DaltavexTankSensorConfiguration.CalOffset3;
                // The IV value uses slope _tk0, gain FactorCTIV and offset CalOffset0.
                _cDiffIVTankCalibrated = (_cDiffIVTankFiltered + (T - _tRef) * _tk0) * _configuration.DaltavexTankSensorConfiguration.FactorCTIV + _configuration.DaltavexTankSensorConfiguration.CalOffset0;


                // Hysteresis example: with TankThreshold 100, a value above 105 means no tank and
                // a value below 95 means a tank. Values from 95 to 105 inclusive, and NaN, match
                // neither branch, so the last pictures stay.
                if (_cDiffIVTankCalibrated > _configuration.DaltavexTankSensorConfiguration.TankThreshold + _tankHyst)
                {
                    // This reading sets the Cortec tank picture as well as the Daltavex one.
                    // CalculateCortecTank also writes the Cortec picture whenever its own sensor
                    // delivers.
                    _imageIndexDaltavexTank = IMAGEINDEX_NOTANK;
                    _imageIndexCortecTank = IMAGEINDEX_NOTANK;
                    NotifyOfPropertyChange(() => DaltavexTankStateImage);
                    NotifyOfPropertyChange(() => CortecTankStateImage);
                }
                else if (_cDiffIVTankCalibrated < _configuration.DaltavexTankSensorConfiguration.TankThreshold - _tankHyst)
                {
                    _imageIndexDaltavexTank = IMAGEINDEX_TANK;
                    _imageIndexCortecTank = IMAGEINDEX_TANK;
                    NotifyOfPropertyChange(() => DaltavexTankStateImage);
                    NotifyOfPropertyChange(() => CortecTankStateImage);
                }
            }
        }

        /// <summary>
        /// Repeats the signal reads, averaging and calibration of CalculateDaltavexTank with this
        /// sensor's own filter keys and the fill-level configuration. Tank presence then comes from
        /// the IV value and the fill band from the II value.
        /// </summary>
        private void CalculateDaltavexFillLevel()
        {
            if (_daltavexFillLevelSensor != null)
            {
                /// --------------------------------------------------
                /// Calculate Daltavex Fill Level
                /// --------------------------------------------------
                ushort adc2 = ((SignalManagement.Signal<ushort>)_daltavexFillLevelSensor.GetSignals().First(s => s.Name == "Adc_4")).Value;
                ushort adc3 = ((SignalManagement.Signal<ushort>)_daltavexFillLevelSensor.GetSignals().First(s => s.Name == "Adc_5")).Value;
                ushort adc4 = ((SignalManagement.Signal<ushort>)_daltavexFillLevelSensor.GetSignals().First(s => s.Name == "Adc_6")).Value;
                ushort adc5 = ((SignalManagement.Signal<ushort>)_daltavexFillLevelSensor.GetSignals().First(s => s.Name == "Adc_7")).Value;
                ushort adc6 = ((SignalManagement.Signal<ushort>)_daltavexFillLevelSensor.GetSignals().First(s => s.Name == "Adc_8")).Value;
                ushort adc7 = ((SignalManagement.Signal<ushort>)_daltavexFillLevelSensor.GetSignals().First(s => s.Name == "Adc_9")).Value;
                ushort adc8 = ((SignalManagement.Signal<ushort>)_daltavexFillLevelSensor.GetSignals().First(s => s.Name == "Adc_10")).Value;
                ushort adc9 = ((SignalManagement.Signal<ushort>)_daltavexFillLevelSensor.GetSignals().First(s => s.Name == "Adc_11")).Value;
                ushort StepsReference_IV = ((SignalManagement.Signal<ushort>)_daltavexFillLevelSensor.GetSignals().First(s => s.Name == "Steps_4")).Value; // Kanal 4
                ushort StepsMeasurement_IV = ((SignalManagement.Signal<ushort>)_daltavexFillLevelSensor.GetSignals().First(s => s.Name == "Steps_5")).Value; // Kanal 5
                ushort Steps_II_Reference = ((SignalManagement.Signal<ushort>)_daltavexFillLevelSensor.GetSignals().First(s => s.Name == "Steps_6")).Value; // Kanal 6
                ushort Steps_II_Measurement = ((SignalManagement.Signal<ushort>)_daltavexFillLevelSensor.GetSignals().First(s => s.Name == "Steps_7")).Value; // Kanal 7
                ushort Steps_II_Ref = ((SignalManagement.Signal<ushort>)_daltavexFillLevelSensor.GetSignals().First(s => s.Name == "Steps_8")).Value; // Kanal 8
                ushort Steps_II_Ref2 = ((SignalManagement.Signal<ushort>)_daltavexFillLevelSensor.GetSignals().First(s => s.Name == "Steps_9")).Value; // Kanal 9
                ushort Steps_IV_Ref = ((SignalManagement.Signal<ushort>)_daltavexFillLevelSensor.GetSignals().First(s => s.Name == "Steps_10")).Value; // Kanal 10
                ushort Steps_IV_Ref2 = ((SignalManagement.Signal<ushort>)_daltavexFillLevelSensor.GetSignals().First(s => s.Name == "Steps_11")).Value; // Kanal 11
                short T = ((SignalManagement.Signal<short>)_daltavexFillLevelSensor.GetSignals().First(s => s.Name == "T")).Value;

                double cDiffIV_Mes = 0.5 * ((adc6 - adc2) * 220000d / (Steps_II_Ref * 2 * 4096d) + (adc8 - adc4) * 220000d / (Steps_IV_Ref * 2 * 4096d));
                double cDiffII_Mes = 0.5 * ((adc7 - adc3) * 220000d / (Steps_II_Ref2 * 2 * 4096d) + (adc9 - adc5) * 220000d / (Steps_IV_Ref2 * 2 * 4096d));

                // These keys were added by CreateDaltavexFillLevelSensor and are separate from the
                // tank keys, so the two sensors never share averaging history.
                _cDiffIIFillLevelFiltered = _filters["CDiff_II_LZV_63_filter"].Filter(cDiffII_Mes);
                _cDiffIVFillLevelFiltered = _filters["CDiff_IV_filter"].Filter(cDiffIV_Mes);
                // The calibrated IV result below is also read by CalculateCortecFillLevel for its
                // tank-presence test.
                _cDiffIIFillLevelCalibrated = (_cDiffIIFillLevelFiltered + (T - _tRef) * _tk3) * _configuration.DaltavexFillLevelSensorConfiguration.FactorCTII63 + _configuration.DaltavexFillLevelSensorConfiguration.CalOffset3;
                _cDiffIVFillLevelCalibrated = (_cDiffIVFillLevelFiltered + (T - _tRef) * _tk0) * _configuration.DaltavexFillLevelSensorConfiguration.FactorCTIV + _configuration.DaltavexFillLevelSensorConfiguration.CalOffset0;

                /// --------------------------------------------------
                /// Calculate Daltavex Levl Sensor to Tank Images
                /// --------------------------------------------------
                _volumeCTIIFillLevelSenosr = -5.7158 * _cDiffIIFillLevelCalibrated + 2710;

                // Uses the same plus-or-minus-5 hysteresis as the tank check, around this sensor's
                // own TankThreshold. Between the bands neither branch runs and the picture holds.
                if (_cDiffIVFillLevelCalibrated > _configuration.DaltavexFillLevelSensorConfiguration.TankThreshold + _tankHyst) // no tank
                {
                    _imageIndexDaltavexFillLevel = IMAGEINDEX_NOTANK;
                    NotifyOfPropertyChange(() => DaltavexFillStateImage);
                }
                else if (_cDiffIVFillLevelCalibrated < _configuration.DaltavexFillLevelSensorConfiguration.TankThreshold - _tankHyst) // tank empty or filled
                {
                    // The volume falls by 5.7158 per unit of calibrated II from 2710, and each
                    // fill band is 26 volume units wide starting at 495. The int cast truncates
                    // toward zero. Example: calibrated II 362.15 gives a volume of about 640, and
                    // (640 - 495) / 26 = 5.58 gives index 5.
                    _imageIndexDaltavexFillLevel = (int)((_volumeCTIIFillLevelSenosr - 495) / 26);
                    // The notification is raised only for indices 1 to 11. The field is assigned
                    // before this check.
                    if (_imageIndexDaltavexFillLevel > 0 && _imageIndexDaltavexFillLevel < 12 && _fillLevelImages.ContainsKey(_imageIndexDaltavexFillLevel))
                    {
                        NotifyOfPropertyChange(() => DaltavexFillStateImage);
                    }
                }
            }
        }

        /// <summary>
        /// Compensates transmission for temperature and compares it with half the configured
        /// empty-to-no-tank span, scaled by a correction factor. It writes the same Cortec tank
        /// index that CalculateDaltavexTank also writes.
        /// </summary>
        private void CalculateCortecTank()
        {
            if (_cortecTankSensor != null)
            {
                /// --------------------------------------------------
                /// Calculate Cortec Tank
                /// --------------------------------------------------
                int transm1 = ((SignalManagement.Signal<int>)_cortecTankSensor.GetSignals().First(s => s.Name == "Transmission_1")).Value;
                int transm2 = ((SignalManagement.Signal<int>)_cortecTankSensor.GetSignals().First(s => s.Name == "Transmission_2")).Value;
                short T = ((SignalManagement.Signal<short>)_cortecTankSensor.GetSignals().First(s => s.Name == "T")).Value;
                _cortecRefCompTank = 100f * (transm1 - _configuration.CortecTankSensorConfiguration.CortecTranOffset) / (T - _configuration.CortecTankSensorConfiguration.CortecTempOffset);
                _cortecRefCompTank = transm2;
                // Compensation is 100 * (transmission - CortecTranOffset) / (T -
                // CortecTempOffset). Example: transm2 5000, offset 1000, T 300 and temperature
                // offset 100 give 100 * 4000 / 200 = 2000.
                _cortecSensorCompTank = 100f * (transm2 - _configuration.CortecTankSensorConfiguration.CortecTranOffset) / (T - _configuration.CortecTankSensorConfiguration.CortecTempOffset);
                // The correction divides the current _cortecRefCompTank by the configured
                // reference transmission, compensated with the same formula at temperature T0
                // instead of the live T.
                _cortecCorrectionTank = _cortecRefCompTank / (100f * (_configuration.CortecTankSensorConfiguration.CortecReferenceComp - _configuration.CortecTankSensorConfiguration.CortecTranOffset) / (_configuration.CortecTankSensorConfiguration.T0 - _configuration.CortecTankSensorConfiguration.CortecTempOffset));

                // Example: CortecEmpty 3000, CortecNoTank 1000 and a correction of 1 give
                // RangeTank 0.5 * 2000 = 1000.
                double RangeTank = 0.5 * ((_configuration.CortecTankSensorConfiguration.CortecEmpty - _configuration.CortecTankSensorConfiguration.CortecNoTank) * _cortecCorrectionTank);

                //Threshold is not needed because there are only: Tank empty and No Tank


                if (_cortecSensorCompTank < RangeTank)
                {
                    // Below RangeTank means no tank, at or above means tank. The two tests are
                    // complementary, so only a NaN value leaves the picture unchanged.
                    _imageIndexCortecTank = IMAGEINDEX_NOTANK;
                    NotifyOfPropertyChange(() => CortecTankStateImage);
                }
                else if (_cortecSensorCompTank >= RangeTank)
                {
                    _imageIndexCortecTank = IMAGEINDEX_TANK;
                    NotifyOfPropertyChange(() => CortecTankStateImage);
                }
            }
        }

        /// <summary>
        /// Picks one of eleven fill bands from the filtered, temperature-compensated transmission.
        /// Tank presence comes from the Daltavex fill-level sensor.
        /// </summary>
        private void CalculateCortecFillLevel()
        {
            // The guard makes this a no-op when the sensor failed to start.
            if (_cortecFillLevelSensor != null)
            {
                /// --------------------------------------------------
                /// Calculate Cortec Fill Level
                /// --------------------------------------------------
                int transm1 = ((SignalManagement.Signal<int>)_cortecFillLevelSensor.GetSignals().First(s => s.Name == "Transmission_1")).Value;
                short T = ((SignalManagement.Signal<short>)_cortecFillLevelSensor.GetSignals().First(s => s.Name == "T")).Value;

                _cortecRefCompFillLevel = -100f * (transm1 - _configuration.CortecFillLevelSensorConfiguration.CortecTranOffset) / (T - _configuration.CortecFillLevelSensorConfiguration.CortecTempOffset);

                // Same compensation as the tank case, applied to the first transmission channel.
                // This unfiltered value is published through CortecCompFillLevel, while the
                // filtered one picks the band.
                _cortecSensorCompFillLevel = 100f * (transm1 - _configuration.CortecFillLevelSensorConfiguration.CortecTranOffset) / (T - _configuration.CortecFillLevelSensorConfiguration.CortecTempOffset);
                // The key must have been added by CreateCortecFillLevelSensor, otherwise the
                // indexer throws KeyNotFoundException.
                _cortecSensorCompFillLevelFiltered = _filters["Cortec_FillLevel_filter"].Filter(_cortecSensorCompFillLevel);

                // No correction
                _cortecCorrectionFillLevel = 1;
                // With the correction fixed at 1, RangeTank is half of CortecEmpty minus
                // CortecNoTank, and the thresholds below are not scaled.
                double RangeTank = 0.5 * ((_configuration.CortecFillLevelSensorConfiguration.CortecEmpty - _configuration.CortecFillLevelSensorConfiguration.CortecNoTank) * _cortecCorrectionFillLevel);

                // Each threshold interpolates between CortecEmpty and CortecThresholdAbs by its
                // configured fraction. Example: Empty 200, ThresholdAbs 1200 and CortecThreshold1
                // 0.1 give 1000 * 0.1 + 200 = 300. The bands are tested in ascending order, so the
                // fractions must increase from 1 to 10 for every band to be reachable.
                var Threshold1 = ((_configuration.CortecFillLevelSensorConfiguration.CortecThresholdAbs - _configuration.CortecFillLevelSensorConfiguration.CortecEmpty) * _configuration.CortecFillLevelSensorConfiguration.CortecThreshold1 + _configuration.CortecFillLevelSensorConfiguration.CortecEmpty) * _cortecCorrectionFillLevel;
                var Threshold2 = ((_configuration.CortecFillLevelSensorConfiguration.CortecThresholdAbs - _configuration.CortecFillLevelSensorConfiguration.CortecEmpty) * _configuration.CortecFillLevelSensorConfiguration.CortecThreshold2 + _configuration.CortecFillLevelSensorConfiguration.CortecEmpty) * _cortecCorrectionFillLevel;
                var Threshold3 = ((_configuration.CortecFillLevelSensorConfiguration.CortecThresholdAbs - _configuration.CortecFillLevelSensorConfiguration.CortecEmpty) * _configuration.CortecFillLevelSensorConfiguration.CortecThreshold3 + _configuration.CortecFillLevelSensorConfiguration.CortecEmpty) * _cortecCorrectionFillLevel;
                var Threshold4 = ((_configuration.CortecFillLevelSensorConfiguration.CortecThresholdAbs - _configuration.CortecFillLevelSensorConfiguration.CortecEmpty) * _configuration.CortecFillLevelSensorConfiguration.CortecThreshold4 + _configuration.CortecFillLevelSensorConfiguration.CortecEmpty) * _cortecCorrectionFillLevel;
                var Threshold5 = ((_configuration.CortecFillLevelSensorConfiguration.CortecThresholdAbs - _configuration.CortecFillLevelSensorConfiguration.CortecEmpty) * _configuration.CortecFillLevelSensorConfiguration.CortecThreshold5 + _configuration.CortecFillLevelSensorConfiguration.CortecEmpty) * _cortecCorrectionFillLevel;
                var Threshold6 = ((_configuration.CortecFillLevelSensorConfiguration.CortecThresholdAbs - _configuration.CortecFillLevelSensorConfiguration.CortecEmpty) * _configuration.CortecFillLevelSensorConfiguration.CortecThreshold6 + _configuration.CortecFillLevelSensorConfiguration.CortecEmpty) * _cortecCorrectionFillLevel;
                var Threshold7 = ((_configuration.CortecFillLevelSensorConfiguration.CortecThresholdAbs - _configuration.CortecFillLevelSensorConfiguration.CortecEmpty) * _configuration.CortecFillLevelSensorConfiguration.CortecThreshold7 + _configuration.CortecFillLevelSensorConfiguration.CortecEmpty) * _cortecCorrectionFillLevel;
                var Threshold8 = ((_configuration.CortecFillLevelSensorConfiguration.CortecThresholdAbs - _configuration.CortecFillLevelSensorConfiguration.CortecEmpty) * _configuration.CortecFillLevelSensorConfiguration.CortecThreshold8 + _configuration.CortecFillLevelSensorConfiguration.CortecEmpty) * _cortecCorrectionFillLevel;
                var Threshold9 = ((_configuration.CortecFillLevelSensorConfiguration.CortecThresholdAbs - _configuration.CortecFillLevelSensorConfiguration.CortecEmpty) * _configuration.CortecFillLevelSensorConfiguration.CortecThreshold9 + _configuration.CortecFillLevelSensorConfiguration.CortecEmpty) * _cortecCorrectionFillLevel;
                var Threshold10 = ((_configuration.CortecFillLevelSensorConfiguration.CortecThresholdAbs - _configuration.CortecFillLevelSensorConfiguration.CortecEmpty) * _configuration.CortecFillLevelSensorConfiguration.CortecThreshold10 + _configuration.CortecFillLevelSensorConfiguration.CortecEmpty) * _cortecCorrectionFillLevel;

                // Tank presence here comes from the Daltavex fill-level sensor's calibrated IV
                // value. That field stays at its initial 0 while that sensor delivers nothing.
                if (_cDiffIVFillLevelCalibrated > _configuration.DaltavexFillLevelSensorConfiguration.TankThreshold + _tankHyst)
                {
                    // Blocks the thread running this handler for 150 ms on each no-tank reading
                    // before the picture changes.
                    System.Threading.Thread.Sleep(150);
                    _imageIndexCortecFillLevel = IMAGEINDEX_NOTANK;
                    NotifyOfPropertyChange(() => CortecFillStateImage);
                }
                else if (RangeTank <= _cortecSensorCompFillLevelFiltered && _cortecSensorCompFillLevelFiltered < Threshold1)
                {
                    // Band 1 spans RangeTank up to Threshold1. A filtered value below RangeTank
                    // matches no branch when a tank is present, so the index keeps its last value.
                    _imageIndexCortecFillLevel = 1;
                    NotifyOfPropertyChange(() => CortecFillStateImage);
                }
                else if (Threshold1 <= _cortecSensorCompFillLevelFiltered && _cortecSensorCompFillLevelFiltered < Threshold2)
                {
                    // Each later band is half-open, including its lower threshold and excluding
                    // its upper one, so a value exactly on a threshold belongs to the higher band.
                    _imageIndexCortecFillLevel = 2;
                    NotifyOfPropertyChange(() => CortecFillStateImage);
                }
                else if (Threshold2 <= _cortecSensorCompFillLevelFiltered && _cortecSensorCompFillLevelFiltered < Threshold3)
                {
                    _imageIndexCortecFillLevel = 3;
                    NotifyOfPropertyChange(() => CortecFillStateImage);
                }
                else if (Threshold3 <= _cortecSensorCompFillLevelFiltered && _cortecSensorCompFillLevelFiltered < Threshold4)
                {
                    _imageIndexCortecFillLevel = 4;
                    NotifyOfPropertyChange(() => CortecFillStateImage);
                }
                else if (Threshold4 <= _cortecSensorCompFillLevelFiltered && _cortecSensorCompFillLevelFiltered < Threshold5)
                {
                    _imageIndexCortecFillLevel = 5;
                    NotifyOfPropertyChange(() => CortecFillStateImage);
                }
                else if (Threshold5 <= _cortecSensorCompFillLevelFiltered && _cortecSensorCompFillLevelFiltered < Threshold6)
                {
                    _imageIndexCortecFillLevel = 6;
                    NotifyOfPropertyChange(() => CortecFillStateImage);
                }
                else if (Threshold6 <= _cortecSensorCompFillLevelFiltered && _cortecSensorCompFillLevelFiltered < Threshold7)
                {
                    _imageIndexCortecFillLevel = 7;
                    NotifyOfPropertyChange(() => CortecFillStateImage);
                }
                else if (Threshold7 <= _cortecSensorCompFillLevelFiltered && _cortecSensorCompFillLevelFiltered < Threshold8)
                {
                    _imageIndexCortecFillLevel = 8;
                    NotifyOfPropertyChange(() => CortecFillStateImage);
                }
                else if (Threshold8 <= _cortecSensorCompFillLevelFiltered && _cortecSensorCompFillLevelFiltered < Threshold9)
                {
                    _imageIndexCortecFillLevel = 9;
                    NotifyOfPropertyChange(() => CortecFillStateImage);
                }
                else if (Threshold9 <= _cortecSensorCompFillLevelFiltered && _cortecSensorCompFillLevelFiltered < Threshold10)
                {
                    _imageIndexCortecFillLevel = 10;
                    NotifyOfPropertyChange(() => CortecFillStateImage);
                }
                else if (_cortecSensorCompFillLevelFiltered >= Threshold10)
                {
                    // Anything at or above Threshold10 selects the top picture, key 11, the last
                    // key in _fillLevelImages.
                    _imageIndexCortecFillLevel = 11;
                    NotifyOfPropertyChange(() => CortecFillStateImage);
                }

                // Set on every call whichever branch ran, mirroring the current index and the
                // unfiltered compensated value for the view.
                ImageIndexCortecFillLevel = _imageIndexCortecFillLevel;
                CortecCompFillLevel = _cortecSensorCompFillLevel;

                NotifyOfPropertyChange(() => ImageIndexCortecFillLevel);
                NotifyOfPropertyChange(() => CortecCompFillLevel);
            }
        }
        #endregion


        #region Binding properties
        /// <summary>
        /// Each image getter returns the picture for its current index. Dictionary indexing throws
        /// KeyNotFoundException for an index that is not a key. Tank indices only ever hold 0 or 1.
        /// </summary>
        public BitmapImage DaltavexTankStateImage
        {
            get
            {
                return _tankImages[_imageIndexDaltavexTank];
            }
        }
        public BitmapImage DaltavexFillStateImage
        {
            get
            {
                // Reads the index set in CalculateDaltavexFillLevel. The dictionary holds keys 0
                // to 11.
                return _fillLevelImages[_imageIndexDaltavexFillLevel];
            }
        }

        public BitmapImage CortecTankStateImage
        {
            get
            {
                // Both CalculateDaltavexTank and CalculateCortecTank write this index, so the
                // latest reading from either one decides the picture.
                return _tankImages[_imageIndexCortecTank];
            }
        }
        public BitmapImage CortecFillStateImage
        {
            get
            {
                // Reads the index set in CalculateCortecFillLevel, which only assigns 0 to 11.
                return _fillLevelImages[_imageIndexCortecFillLevel];
            }
        }

        /// <summary>
        /// Set only by CalculateCortecFillLevel, which raises its change notification right after
        /// the assignment.
        /// </summary>
        public int ImageIndexCortecFillLevel { get; set; }

        /// <summary>
        /// Holds the unfiltered compensated Cortec fill-level value from the latest trigger.
        /// </summary>
        public double CortecCompFillLevel { get; set; }
        #endregion
    }
}
