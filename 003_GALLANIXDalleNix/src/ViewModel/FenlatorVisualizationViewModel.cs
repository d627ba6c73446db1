/*
 * Loads a fenlator configuration from XAML, opens up to four level sensors on the serial ports it
 * names, and turns their raw readings into filtered values and German state strings for the view.
 * The constructor reads the configuration first, because every Create method takes its port name
 * from Config and every Update method takes its thresholds from it. Then it creates the sensors
 * and starts a 250 ms timer whose tick runs UpdateVisualization. The milk-tank, gray-water and
 * pomace sensors are polled on that tick. Fresh-water values arrive through a trigger callback
 * that writes the backing fields, and the tick only announces and classifies them. The shared
 * _filters dictionary holds one moving average per derived value, keyed by a string that the
 * Create and Update methods must spell alike.
 */
using Caliburn.Micro;
using GALLANIX.DalleNix.Model;
using Gallanix.Framework.Xcp.Protocol;
using Gallanix.Framework.Xcp.Transport;
using GALLANIX.DalleNix.Properties;
using Gallanix.Equipment.LevelController;
using SignalManagement;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Threading;

namespace GALLANIX.DalleNix.ViewModel
{
    public class FenlatorVisualizationViewModel : Screen
    {
        /// <summary>
        /// Filled by the constructor and read by every Create and Update method. It stays null when
        /// the file is missing, and in that case no sensor or timer is created.
        /// </summary>
        public FenlatorConfiguration Config { get; set; }

        #region members
        /// <summary>
        /// Ticks every 250 ms on the dispatcher and drives UpdateVisualization. It is null when the
        /// configuration file was absent, and it is stopped when an update throws anything other
        /// than DivideByZeroException.
        /// </summary>
        private readonly DispatcherTimer _refreshTimer;

        /* Trester Sensor */
        private GarvedexSensorAdapter _pomaceSensor;
        /* Frischwasser Sensor */
        private DuotecSensor _freshWaterSensor;
        /* Grauwasser Sensor */
        private DuotecSensor _grayWaterSensor;
        /* Milchtank Sensor */
        private DuotecSensor _milkTankSensor;

        /* Trigger Frischwasser */
        private SensorTriggerAdapter _freshWaterTriggerAdapter;

        /* MovingAverage Filter */
        private Dictionary<string, MovingAverage> _filters = new Dictionary<string, MovingAverage>();

        /* Trester Status UI*/
        private string _tresterState;
        /* Frischwasser Status UI */
        private string _freshWaterState;
        /* Grauwasser Status UI*/
        private string _grayWaterState;
        /* Milchtank Sensor Status UI */
        private string _milkTankState;

        /* Frischwasser  DeltaC UI */
        private double _freshDeltaC;
        /* Frischwasser  LZV UI */
        private double _freshLZV;

        /* Trester Indu-Tec UI */
        private string _tresterCallavik;
        /* Trester Capa-Tec UI */
        private string _tresterDaltavex;
        /* Grauwasser Sensor _deltaC2 */
        private double _grayDeltaC2;
        /* Grauwasser Sensor _C3 */
        private double _grayC3;
        /* Grauwasser Sensor _C1 */
        private double _grayC1;
        /* Milchtank Delta C1 Status UI*/
        private double _milkDeltaC1;
        /* Milchtank Delta C2 Status UI*/
        private double _milkDeltaC2;
        #endregion members

        #region construction
        /// <summary>
        /// Sensors are created in the order milk tank, fresh water, pomace, gray water. Each Create
        /// method catches its own failures, so one bad port leaves only that sensor null while the
        /// others still start.
        /// </summary>
        public FenlatorVisualizationViewModel()
        {
            var configurationPath = Path.Combine(Settings.Default.ConfigurationDirectory, "FenlatorConfig.xml");
            if (File.Exists(configurationPath))
            {
                using (FileStream s = new FileStream(configurationPath, FileMode.Open, FileAccess.Read))
                    Config = (FenlatorConfiguration)XamlReader.Load(s);
                this.CreateMilkTankSensor();
                this.CreateFreshWaterSensor();
                this.CreatePomaceSensor();
                this.CreateGrayWaterSensor();

                _refreshTimer = new DispatcherTimer();
                _refreshTimer.Interval = TimeSpan.FromMilliseconds(250);
                _refreshTimer.Tick += _refreshTimer_Tick;
                // The timer is started only after all four Create calls have returned, so the
                // first tick sees every sensor field in its final state, either set or null.
                _refreshTimer.Start();
            }
            else
            {
                MessageBox.Show("Configuration file missing: \\Configuration\\FenlatorConfig.xml");
            }
        }

        private void _refreshTimer_Tick(object sender, EventArgs e)
        {
            this.UpdateVisualization();
        }
        #endregion construction

        #region properties
        /// <summary>
        /// Visible only while a file named ct.dll exists, resolved against the process's current
        /// directory. The check runs on every read, and no change notification is ever raised for
        /// this property.
        /// </summary>
        public Visibility ValuesVisible
        {
            get
            {
                if (File.Exists("ct.dll"))
                {
                    return Visibility.Visible;
                }
                else
                {
                    return Visibility.Collapsed;
                }
            }
        }

        /* Create Tresterbehälter-Sensor */
        private void CreatePomaceSensor()
        {
            try
            {
                // An empty or missing port name skips the pomace sensor without a message, and
                // UpdatePomaceSensor then does nothing because the field stays null.
                if (!(string.IsNullOrEmpty(this.Config.ComPortTrester)))
                {
                    this._pomaceSensor = GarvedexSensorAdapter.Create(this.Config.ComPortTrester);
                    // Create can return null instead of throwing, so a null result gets its own
                    // message.
                    if (this._pomaceSensor is null)
                    {
                        MessageBox.Show("Fehler beim Initialisieren des Tresterbehältersensors!");
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Fehler beim Initialisieren des Tresterbehältersensors:\n " + ex.Message);
                this._pomaceSensor = null;
            }
        }

        /* Create Milchtank-Sensor */
        private void CreateMilkTankSensor()
        {
            SerialPort serialPort = null;
            try
            {
                // The filters are added before the port is opened, so they exist even if opening
                // fails. Dictionary.Add throws on a repeated key, so each Create method can run
                // only once per instance.
                if (!(string.IsNullOrEmpty(this.Config.ComPortMilkTank)))
                {
                    this._filters.Add("MilkTankDeltaC", new MovingAverage(8));
                    this._filters.Add("MilkTankDeltaC2", new MovingAverage(8));

                    // The port is held in a local so the catch block can close it if any later
                    // step throws, for example when the factory result is not a DuotecSensor.
                    serialPort = new SerialPort(this.Config.ComPortMilkTank, 115200);
                    serialPort.Open();
                    var protocol = new XcpProtocol(new Rs232XTransport(serialPort));
                    protocol.Start();
                    this._milkTankSensor = (DuotecSensor)DaltavexSensorFactory.Create(protocol);
                    this._milkTankSensor.Init();
                    // Runs the same sequence as the gray-water sensor: Init, ConfigureDaq,
                    // SetupRawDataMeasurement, StartDaq. No trigger is subscribed, so these values
                    // are read by polling in UpdateMilkTankSensor.
                    this._milkTankSensor.ConfigureDaq(1, 1);
                    this._milkTankSensor.SetupRawDataMeasurement();
                    this._milkTankSensor.StartDaq();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Fehler beim Initialisieren des Milchtanksensors:\n " + ex.Message);
                // serialPort is still null when the failure came before or inside the SerialPort
                // constructor, hence the null-conditional close.
                serialPort?.Close();
                this._milkTankSensor = null;
            }
        }

        /* Create Frischwasser Sensor */
        private void CreateFreshWaterSensor()
        {
            SerialPort serialPort = null;
            try
            {
                if (!(string.IsNullOrEmpty(this.Config.ComPortFreshWater)))
                {
                    this._filters.Add("FreshDeltaC", new MovingAverage(8));
                    // LZV is averaged over 64 samples against 8 for DeltaC, so it follows changes
                    // more slowly.
                    this._filters.Add("FreshLZV", new MovingAverage(64));

                    serialPort = new SerialPort(this.Config.ComPortFreshWater, 115200);
                    serialPort.Open();
                    var protocol = new XcpProtocol(new Rs232XTransport(serialPort));
                    protocol.Start();
                    this._freshWaterSensor = (DuotecSensor)DaltavexSensorFactory.Create(protocol);
                    this._freshWaterSensor.Init();
                    // The adapter is subscribed before DAQ starts and calls
                    // CalculateFreshWaterSensor through TriggerAction. The fresh-water values are
                    // therefore computed there rather than in the timer tick.
                    this._freshWaterTriggerAdapter = new SensorTriggerAdapter();
                    this._freshWaterTriggerAdapter.TriggerAction = this.CalculateFreshWaterSensor;
                    this._freshWaterSensor.Subscribe(this._freshWaterTriggerAdapter);
                    this._freshWaterSensor.ConfigureDaq(1, 1);
                    this._freshWaterSensor.SetupRawDataMeasurement();
                    this._freshWaterSensor.StartDaq();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Fehler beim Initialisieren des Frischwassersensors:\n " + ex.Message);
                serialPort?.Close();
                this._freshWaterSensor = null;
            }
        }

        /* Frischwasser-Delta-C und Frischwasser-LZV filtern + ausrechnen */
        private void CalculateFreshWaterSensor()
        {
            // Writes the backing fields directly, bypassing the FreshDeltaC and FreshLZV setters.
            // No notification is raised here; UpdateFreshWaterSensor raises it on the next tick.
            if (!(this._freshWaterSensor is null))
            {
                // Each signal is looked up by name with First, which throws when the name is
                // absent. The cast fixes the element type the value must have.
                var adc1 = ((Signal<ushort>)this._freshWaterSensor.GetSignals().First(s => s.Name == "Adc_1")).Value;
                var adc2 = ((Signal<ushort>)this._freshWaterSensor.GetSignals().First(s => s.Name == "Adc_2")).Value;
                var adc3 = ((Signal<ushort>)this._freshWaterSensor.GetSignals().First(s => s.Name == "Adc_3")).Value;
                var adc4 = ((Signal<ushort>)this._freshWaterSensor.GetSignals().First(s => s.Name == "Adc_4")).Value;
                var steps2 = ((Signal<ushort>)this._freshWaterSensor.GetSignals().First(s => s.Name == "Steps_2")).Value;
                var steps4 = ((Signal<ushort>)this._freshWaterSensor.GetSignals().First(s => s.Name == "Steps_4")).Value;
                var temp = ((Signal<short>)this._freshWaterSensor.GetSignals().First(s => s.Name == "T")).Value;

                // The ADC difference is scaled by 220000/4096 and divided by the step count, then
                // smoothed. Example: adc2 = 3000, adc1 = 1000 and steps2 = 100 give 2000 * 220000
                // / 4096 / 100 ≈ 1074.22 before filtering. A reversed difference gives a negative
                // value.
                this._freshDeltaC = this._filters["FreshDeltaC"].Filter((adc2 - adc1) * 220000 / 4096d / steps2);
                this._freshLZV = this._filters["FreshLZV"].Filter((adc4 - adc3) * 220000 / 4096d / steps4);
            }
        }

        /* Create Abtropfschale Sensor */
        private void CreateGrayWaterSensor()
        {
            SerialPort serialPort = null;
            try
            {
                if (!(string.IsNullOrEmpty(this.Config.ComPortGreyWater)))
                {

                    this._filters.Add("DeltaC2", new MovingAverage(8));
                    this._filters.Add("C1", new MovingAverage(8));
                    this._filters.Add("C3", new MovingAverage(8));

                    serialPort = new SerialPort(this.Config.ComPortGreyWater, 115200);
                    serialPort.Open();
                    var protocol = new XcpProtocol(new Rs232XTransport(serialPort));
                    protocol.Start();
                    this._grayWaterSensor = (DuotecSensor)DaltavexSensorFactory.Create(protocol);
                    this._grayWaterSensor.Init();
                    this._grayWaterSensor.ConfigureDaq(1, 1);
                    this._grayWaterSensor.SetupRawDataMeasurement();
                    this._grayWaterSensor.StartDaq();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Fehler beim Initialisieren des Abtropschalensensors:\n " + ex.Message);
                serialPort?.Close();
                this._grayWaterSensor = null;
            }
        }

        /* Update Tresterbehälter-Sensor */
        private void UpdatePomaceSensor()
        {
            if (!(_pomaceSensor is null))
            {
                var daltavex = ((Signal<int>)this._pomaceSensor.GetSignals().First(s => s.Name == "DaltavexShort")).Value;
                var callavik = ((Signal<int>)this._pomaceSensor.GetSignals().First(s => s.Name == "Callavik")).Value;
                this.TresterCallavik = callavik.ToString();
                this.TresterDaltavex = daltavex.ToString();
                // Between Trester_Missing_CallavikLevel and Trester_Present_CallavikLevel neither
                // branch runs, so TresterState keeps its last value and is null until a reading
                // first clears one of the two levels. Example: with levels 500 and 300, a reading
                // of 400 changes nothing.
                if (callavik > this.Config.Trester_Present_CallavikLevel)
                {
                    this.TresterState = "Behälter vorhanden";
                }
                else if (callavik < this.Config.Trester_Missing_CallavikLevel)
                {
                    this.TresterState = "Behälter fehlt";
                }
            }
        }

        /* Update Frischwasser-Sensor: DeltaC und LZV */
        private void UpdateFreshWaterSensor()
        {
            if (!(_freshWaterSensor is null))
            {
                // Names are passed as strings because the values were written to the fields by
                // CalculateFreshWaterSensor. These calls are what make the bindings pick them up.
                this.NotifyOfPropertyChange("FreshDeltaC");
                this.NotifyOfPropertyChange("FreshLZV");

                // Bands are tested from top to bottom and the first match wins. A DeltaC that fits
                // no band leaves FreshWaterState unchanged. Example: with NoTank min 100, Empty
                // [60, 100), AlmostEmpty [30, 60) and Full max 30, a DeltaC of 45 with LZV below
                // FreshWater_Film_LZVThreshold gives "fast leer". The same DeltaC with LZV at or
                // above the threshold gives "leer".
                if (this.FreshDeltaC >= this.Config.FreshWater_NoTank_DeltaCMin)
                {
                    this.FreshWaterState = "kein Tank vorhanden";
                }
                else if (this.FreshDeltaC >= this.Config.FreshWater_TankEmpty_DeltaCMin && this.FreshDeltaC < this.Config.FreshWater_TankEmpty_DeltaCMax)
                {
                    this.FreshWaterState = "Tank vorhanden und leer";
                }
                else if (this.FreshDeltaC >= this.Config.FreshWater_TankAlmostEmpty_DeltaCMin && this.FreshDeltaC < this.Config.FreshWater_TankAlmostEmpty_DeltaCMax)
                {
                    if (this.FreshLZV < this.Config.FreshWater_Film_LZVThreshold)
                    {
                        this.FreshWaterState = "Tank vorhanden und fast leer";
                    }
                    else
                    {
                        this.FreshWaterState = "Tank vorhanden und leer";
                    }
                }
                else if (this.FreshDeltaC < this.Config.FreshWater_TankFull_DeltaCMax)
                {
                    if (this.FreshLZV < this.Config.FreshWater_Film_LZVThreshold)
                    {
                        this.FreshWaterState = "Tank vorhanden und voll";
                    }
                    else
                    {
                        this.FreshWaterState = "Tank vorhanden und leer";
                    }
                }
            }
        }

        /* Update Abtropfschalensensor: DeltaC2, C1, C3 */
        private void UpdateGrayWaterSensor()
        {
            if (!(this._grayWaterSensor is null))
            {
                // Every signal is fetched anew on each tick, so the values come from the sensor's
                // latest DAQ data, not from a cached copy.
                var adc1 = ((Signal<ushort>)this._grayWaterSensor.GetSignals().First(s => s.Name == "Adc_1")).Value;
                var adc2 = ((Signal<ushort>)this._grayWaterSensor.GetSignals().First(s => s.Name == "Adc_2")).Value;
                var adc3 = ((Signal<ushort>)this._grayWaterSensor.GetSignals().First(s => s.Name == "Adc_3")).Value;
                var adc4 = ((Signal<ushort>)this._grayWaterSensor.GetSignals().First(s => s.Name == "Adc_4")).Value;
                var adc5 = ((Signal<ushort>)this._grayWaterSensor.GetSignals().First(s => s.Name == "Adc_5")).Value;
                var steps2 = ((Signal<ushort>)this._grayWaterSensor.GetSignals().First(s => s.Name == "Steps_2")).Value;
                var steps4 = ((Signal<ushort>)this._grayWaterSensor.GetSignals().First(s => s.Name == "Steps_4")).Value;

                // These values go through their setters, so each change is announced at once. The
                // d suffix makes the multiplication run in double. Example: adc2 − adc1 = 1024 and
                // steps2 = 50 give 1024 * 100000 / 4096 / 50 = 500 before filtering.
                this.GrayDeltaC2 = this._filters["DeltaC2"].Filter((adc2 - adc1) * 100000d / 4096 / steps2);
                // C1 and C3 both use adc4 and steps4 and differ only in which channel is
                // subtracted: adc5 for C1, adc3 for C3.
                this.GrayC1 = this._filters["C1"].Filter((adc4 - adc5) * 100000d / 4096 / steps4);
                this.GrayC3 = this._filters["C3"].Filter((adc4 - adc3) * 100000d / 4096 / steps4);

                // DeltaC2 above GreyWater_DeltaC2_A means full only when C3 and C1 also exceed
                // their A thresholds, and no tray otherwise. DeltaC2 below DeltaC2_B means empty
                // without looking at C1 or C3. Every path below sets GrayWaterState.
                if (this.GrayDeltaC2 > this.Config.GreyWater_DeltaC2_A)
                {
                    if (this.GrayC3 > this.Config.GreyWater_C3_A && this.GrayC1 > Config.GreyWater_C1_A)
                    {
                        // This string has a leading and a trailing space, so it differs from the
                        // full string set in the middle band, and switching between the two raises
                        // a notification.
                        this.GrayWaterState = " Schale vorhanden und voll ";
                    }
                    else
                    {
                        this.GrayWaterState = "keine Schale vorhanden";
                    }
                }
                else if (this.GrayDeltaC2 < this.Config.GreyWater_DeltaC2_B)
                {
                    this.GrayWaterState = "Schale vorhanden und leer";
                }
                else
                {
                    // In the middle band the checks run in order. Both values low means empty.
                    // Both inside the NoTank windows, with exclusive bounds, means no tray. Both
                    // above the FullTank minimums means full. Anything else falls back to no tray.
                    if (this.GrayC3 < this.Config.GreyWater_Empty_C3_B && this.GrayC1 < this.Config.GreyWater_Empty_C1_B)
                    {
                        this.GrayWaterState = "Schale vorhanden und leer";
                    }
                    else if (this.GrayC3 > this.Config.GreyWater_NoTank_C3Min_B && this.GrayC3 < this.Config.GreyWater_NoTank_C3Max_B &&
                        this.GrayC1 > this.Config.GreyWater_NoTank_C1Min_B && this.GrayC1 < this.Config.GreyWater_NoTank_C1Max_B)
                    {
                        this.GrayWaterState = "keine Schale vorhanden";
                    }
                    else if (this.GrayC3 > this.Config.GreyWater_FullTank_C3Min_B && this.GrayC1 > this.Config.GreyWater_FullTank_C1Min_B)
                    {
                        this.GrayWaterState = "Schale vorhanden und voll";
                    }
                    else
                    {
                        this.GrayWaterState = "keine Schale vorhanden";
                    }
                }
            }
        }

        /* Update Milchtank-Sensor: Milchbehälter (Delta C1, Delta C2) */
        private void UpdateMilkTankSensor()
        {
            if (!(this._milkTankSensor is null))
            {
                var adc1 = ((Signal<ushort>)this._milkTankSensor.GetSignals().First(s => s.Name == "Adc_1")).Value;
                var adc2 = ((Signal<ushort>)this._milkTankSensor.GetSignals().First(s => s.Name == "Adc_2")).Value;
                var adc4 = ((Signal<ushort>)this._milkTankSensor.GetSignals().First(s => s.Name == "Adc_4")).Value;
                var adc5 = ((Signal<ushort>)this._milkTankSensor.GetSignals().First(s => s.Name == "Adc_5")).Value;
                var steps2 = ((Signal<ushort>)this._milkTankSensor.GetSignals().First(s => s.Name == "Steps_2")).Value;
                // The divisor comes from the Steps_5 signal, although the local is named steps4.
                var steps4 = ((Signal<ushort>)this._milkTankSensor.GetSignals().First(s => s.Name == "Steps_5")).Value;

                // Example: adc2 − adc1 = 512 and steps2 = 40 give 512 * 220000 / 4096 / 40 = 687.5
                // before the 8-sample average.
                this.MilkDeltaC1 = this._filters["MilkTankDeltaC"].Filter((adc2 - adc1) * 220000d / 4096 / steps2);
                this.MilkDeltaC2 = this._filters["MilkTankDeltaC2"].Filter((adc5 - adc4) * 220000d / 4096 / steps4);

                // "Missing" is reported only when both deltas lie strictly inside their windows;
                // touching a bound or leaving either window reports "present". Example: with
                // windows (10, 20) and (5, 15), values 12 and 16 give "present".
                if (this.MilkDeltaC1 > this.Config.MilkTank_DeltaC1Min &&
                    this.MilkDeltaC1 < this.Config.MilkTank_DeltaC1Max &&
                    this.MilkDeltaC2 > this.Config.MilkTank_DeltaC2Min &&
                    this.MilkDeltaC2 < this.Config.MilkTank_DeltaC2Max)
                {
                    this.MilkTankState = "Milchbehälter fehlt";
                }
                else
                {
                    this.MilkTankState = "Milchbehälter vorhanden";
                }

            }



        }

        /* Alle Sensoren updaten und UI aktualisieren */
        private void UpdateVisualization()
        {
            // The order is milk, fresh, gray, pomace, and an exception in one skips the later ones
            // for this tick. A DivideByZeroException is swallowed and the timer keeps running.
            try
            {
                this.UpdateMilkTankSensor();
                this.UpdateFreshWaterSensor();
                this.UpdateGrayWaterSensor();
                this.UpdatePomaceSensor();
            }
            catch (DivideByZeroException) { }
            catch (Exception ex)
            {
                // Any other exception stops the timer, and nothing in this class starts it again,
                // so the displayed values freeze.
                this._refreshTimer.Stop();
                MessageBox.Show("Es ist ist folgender Fehler aufgetreten: " + ex.Message + "\nDie Anwendung muss neu gestartet werden.");
            }
        }
        #endregion properties

        #region public properties
        public string TresterCallavik
        {
            get { return this._tresterCallavik; }
            set
            {
                // Equal text returns early, so an unchanged reading raises no notification.
                if (value == this._tresterCallavik) return;
                this._tresterCallavik = value;
                this.NotifyOfPropertyChange(() => this.TresterCallavik);
            }
        }

        public string TresterDaltavex
        {
            get { return this._tresterDaltavex; }
            set
            {
                if (value == this._tresterDaltavex) return;
                this._tresterDaltavex = value;
                this.NotifyOfPropertyChange(() => this.TresterDaltavex);
            }
        }

        public string TresterState
        {
            get { return this._tresterState; }
            set
            {
                // No equality check here, so every tick that reaches an assignment raises a
                // notification even when the text is unchanged.
                this._tresterState = value;
                this.NotifyOfPropertyChange(() => this.TresterState);
            }
        }

        /// <summary>
        /// Nothing in this class calls this setter; the value reaches the field from
        /// CalculateFreshWaterSensor.
        /// </summary>
        public double FreshDeltaC
        {
            get { return this._freshDeltaC; }
            set
            {
                // double.Equals compares exactly, so any change, however small, is announced, and
                // NaN counts as equal to NaN.
                if (value.Equals(this._freshDeltaC)) return;
                this._freshDeltaC = value;
                this.NotifyOfPropertyChange(() => this.FreshDeltaC);
            }
        }

        public double FreshLZV
        {
            get { return this._freshLZV; }
            set
            {
                if (value.Equals(this._freshLZV)) return;
                this._freshLZV = value;
                this.NotifyOfPropertyChange(() => this.FreshLZV);
            }
        }

        public string FreshWaterState
        {
            get { return this._freshWaterState; }
            set
            {
                this._freshWaterState = value;
                this.NotifyOfPropertyChange(() => this.FreshWaterState);
            }
        }

        public double GrayDeltaC2
        {
            get { return this._grayDeltaC2; }
            set
            {
                if (value.Equals(this._grayDeltaC2)) return;
                this._grayDeltaC2 = value;
                this.NotifyOfPropertyChange(() => this.GrayDeltaC2);
            }
        }

        public double GrayC3
        {
            get { return this._grayC3; }
            set
            {
                if (value.Equals(this._grayC3)) return;
                this._grayC3 = value;
                this.NotifyOfPropertyChange(() => this.GrayC3);
            }
        }

        public double GrayC1
        {
            get { return this._grayC1; }
            set
            {
                if (value.Equals(this._grayC1)) return;
                this._grayC1 = value;
                this.NotifyOfPropertyChange(() => this.GrayC1);
            }
        }
        public string GrayWaterState
        {
            get { return this._grayWaterState; }
            set
            {
                // Unlike TresterState and MilkTankState, an equal string is not re-announced.
                if (value == this._grayWaterState) return;
                this._grayWaterState = value;
                this.NotifyOfPropertyChange(() => this.GrayWaterState);
            }
        }

        public string MilkTankState
        {
            get { return this._milkTankState; }
            set
            {
                this._milkTankState = value;
                this.NotifyOfPropertyChange(() => this.MilkTankState);
            }
        }

        public double MilkDeltaC1
        {
            get { return this._milkDeltaC1; }
            set
            {
                // This setter and the MilkDeltaC2 setter notify on every tick, because
                // UpdateMilkTankSensor assigns both each time and neither setter checks equality.
                this._milkDeltaC1 = value;
                this.NotifyOfPropertyChange(() => this.MilkDeltaC1);
            }
        }

        public double MilkDeltaC2
        {
            get { return this._milkDeltaC2; }
            set
            {
                this._milkDeltaC2 = value;
                this.NotifyOfPropertyChange(() => this.MilkDeltaC2);
            }
        }

        #endregion public properties
    }
}
