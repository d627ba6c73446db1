/*
 * Lets a WPF view pick LCR meter settings, start and stop a measurement on the wrapped instrument
 * object, and watch its readings as formatted text and as two rolling line plots. Each setting is
 * a display string stepped through a fixed list by a spinner handler. StartMeasurement parses
 * those strings into numbers, builds fresh plot models, starts a 10 ms DispatcherTimer and queues
 * the hand-over of the values to the instrument before calling the instrument's StartMeasurement.
 * Every timer tick re-raises change notifications for the readout properties, whose getters pull
 * the instrument's current values through ToEngineeringNotation, and appends one point to each
 * plot. The function pair comes from a fixed table filtered by two cascading selections, and
 * StopMeasurement cancels the instrument's token source and stops the timer.
 */
using Caliburn.Micro;
using Gallanix.Components.Keysight;
using OxyPlot;
using OxyPlot.Series;
using System;
using System.Linq;
using System.Timers;
using Xceed.Wpf.Toolkit;

namespace GALLANIX.DalleNix.ViewModel
{
    public class LCRMeterViewModel : Screen
    {
        /// <summary>
        /// Created anew by each StartMeasurement; null until the first start.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _dispatcherTimer;
        private bool isMeasurementActive;
        /// <summary>
        /// Replaced, not cleared, on each start, so a view bound to PlotModel_Real gets a change
        /// notification and switches to the new model.
        /// </summary>
        private PlotModel _plotModel_Real;
        private PlotModel _plotModel_Imaginary;

        /// <summary>
        /// The setter alone changes only this view model; the value is copied to the instrument
        /// just in StartMeasurement and StopMeasurement.
        /// </summary>
        public bool IsMeasurementActive
        {
            get { return isMeasurementActive; }
            set
            {
                isMeasurementActive = value;
                NotifyOfPropertyChange(() => IsMeasurementActive);
            }
        }
        public PlotModel PlotModel_Real
        {
            get { return _plotModel_Real; }
            set
            {
                _plotModel_Real = value;
                NotifyOfPropertyChange(() => PlotModel_Real);
            }
        }
        public PlotModel PlotModel_Imaginary
        {
            get { return _plotModel_Imaginary; }
            set
            {
                _plotModel_Imaginary = value;
                NotifyOfPropertyChange(() => PlotModel_Imaginary);
            }
        }

        /// <summary>
        /// Builds a new collection on every read; with the table as filled in the constructor it
        /// holds nine names, one per distinct first function, such as Cp, Cs and Ls.
        /// </summary>
        public BindableCollection<string> FUNC1
        {
            get
            {
                return new BindableCollection<string>(FuncList.Select(p => p.FUNC1).Distinct());
            }
        }

        /// <summary>
        /// Second-function choices for the current SelectedFunc1, read afresh each time; for "Cs"
        /// it yields D, Q and Rs, and for a null or unknown first selection it is empty.
        /// </summary>
        public BindableCollection<string> FUNC2
        {
            get
            {
                return new BindableCollection<string>(FuncList.Where(p => p.FUNC1 == SelectedFunc1).Select(p => p.FUNC2));
            }
        }

        private string _selectedFunc1;
        public string SelectedFunc1
        {
            get { return _selectedFunc1; }
            set
            {
                // Setting it also announces FUNC2 so the second list refreshes; SelectedFunc2
                // keeps its old value and SelectedFunc is not re-announced here.
                _selectedFunc1 = value;
                NotifyOfPropertyChange(() => SelectedFunc1);
                NotifyOfPropertyChange(() => FUNC2);
            }
        }

        private string _selectedFunc2;
        public string SelectedFunc2
        {
            get { return _selectedFunc2; }
            set
            {
                // SelectedFunc is announced as well because it is computed from both selections.
                _selectedFunc2 = value;
                NotifyOfPropertyChange(() => SelectedFunc2);
                NotifyOfPropertyChange(() => SelectedFunc);
            }
        }

        private FUNCObject _selectedFunc = new FUNCObject();
        public FUNCObject SelectedFunc
        {
            get
            {
                // Computed on every read: null until both selections are set, otherwise the first
                // table entry whose pair matches; First throws InvalidOperationException when no
                // entry matches the pair.
                if (SelectedFunc1 != null && SelectedFunc2 != null)
                    return FuncList.Where(p => p.FUNC1 == SelectedFunc1 && p.FUNC2 == SelectedFunc2).First();
                else
                    return null;
            }
        }

        /// <summary>
        /// Instrument object supplied to the constructor; every readout getter, the plot and both
        /// start and stop read or write it.
        /// </summary>
        private readonly Gallanix.Components.Keysight.KeySightE4980AL _lcrmeter;
        /// <summary>
        /// Filled once by CreateFuncObjectList in the constructor; no other member of this class
        /// adds to or removes from it.
        /// </summary>
        private BindableCollection<FUNCObject> FuncList = new BindableCollection<FUNCObject>();

        /// <summary>
        /// Must stay in "number unit" form, with an optional "m" prefix, because StartMeasurement
        /// splits it on the space and parses the first part; the default equals
        /// VoltageLevelList[28].
        /// </summary>
        private string voltageLevel = "1 V";
        public string VoltageLevel
        {
            get { return voltageLevel; }
            set { voltageLevel = value;
                NotifyOfPropertyChange(() => VoltageLevel);
            }
        }

        public string Name
        {
            get { return _lcrmeter.Name; }
        }

        /// <summary>
        /// Empty until a function pair is selected; otherwise the instrument's real part formatted
        /// with the first function's unit, e.g. 2200 under R-X gives "2.2 kΩ".
        /// </summary>
        public string ImpReal
        {
            get {
                if(SelectedFunc == null)
                    return "";
                else
                    return ToEngineeringNotation(_lcrmeter.ImpReal, SelectedFunc.UnitFUNC1) ?? "";
            }
        }

        /// <summary>
        /// Same as ImpReal for the imaginary part with the second function's unit; for a unitless
        /// second function such as D the prefix stands alone, e.g. 0.5 gives "500 m".
        /// </summary>
        public string ImpImag
        {
            get {
                if (SelectedFunc == null)
                    return "";
                else
                    return ToEngineeringNotation(_lcrmeter.ImpImag, SelectedFunc.UnitFUNC2) ?? "";
            }
        }

        /// <summary>
        /// The four AC/DC readouts use fixed units and don't depend on the selected function; a
        /// reading of exactly 0 shows "OFF".
        /// </summary>
        public string IAC_A
        {
            get { return ToEngineeringNotation(_lcrmeter.IAC_A, "A")?? ""; }
        }

        public string IDC_A
        {
            get { return ToEngineeringNotation(_lcrmeter.IDC_A, "A") ?? ""; }
        }

        public string VAC_V
        {
            get { return ToEngineeringNotation(_lcrmeter.VAC_V, "V") ?? ""; }
        }

        public string VDC_V
        {
            get { return ToEngineeringNotation(_lcrmeter.VDC_V, "V") ?? ""; }
        }

        /// <summary>
        /// Passed through unformatted; the timer tick re-announces it along with the numeric
        /// readouts.
        /// </summary>
        public string CORR_Query
        {
            get { return _lcrmeter.CorrQuery; }
        }

        public string CORR_Method
        {
            get { return _lcrmeter.CorrMethod; }
        }


        /// <summary>
        /// Index 28 is "1 V", the default VoltageLevel, which is why LevelIndex starts at 28.
        /// </summary>
        private BindableCollection<string> voltageLevelList = new BindableCollection<string>
        {
            "0 V",
            "1 mV",
            "2 mV",
            "3 mV",
            "4 mV",
            "5 mV",
            "6 mV",
            "7 mV",
            "8 mV",
            "9 mV",
            "10 mV",
            "20 mV",
            "30 mV",
            "40 mV",
            "50 mV",
            "60 mV",
            "70 mV",
            "80 mV",
            "90 mV",
            "100 mV",
            "200 mV",
            "300 mV",
            "400 mV",
            "500 mV",
            "600 mV",
            "700 mV",
            "800 mV",
            "900 mV",
            "1 V",
            "2 V"
        };

        public BindableCollection<string> VoltageLevelList
        {
            get { return voltageLevelList; }
            set { voltageLevelList = value;
                NotifyOfPropertyChange(() => VoltageLevelList);
            }
        }

        /// <summary>
        /// Position that ChangeLevel steps; it is kept apart from VoltageLevel, so assigning
        /// VoltageLevel directly doesn't move it and the next spin steps from this index.
        /// </summary>
        private int LevelIndex = 28;

        /// <summary>
        /// Steps one place up or down, clamps at both ends, then always reassigns VoltageLevel;
        /// e.g. at index 29 ("2 V") an Increase leaves the index at 29 and sets "2 V" again.
        /// </summary>
        public void ChangeLevel(SpinEventArgs e)
        {
            if (e.Direction == SpinDirection.Increase)
            {
                if (LevelIndex < VoltageLevelList.Count - 1)
                {
                    LevelIndex++;
                }
            }
            else
            {
                if (LevelIndex > 0)
                {
                    LevelIndex -= 1;
                }
            }
            VoltageLevel = VoltageLevelList[LevelIndex];
        }


        //========================
        private int FrequencyIndex = 37;

        /// <summary>
        /// Parsed by StartMeasurement: a "k" in the unit multiplies by 1E+3 and an "M" by 1E+6, so
        /// "1.2 kHz" becomes 1200 and "1 MHz" becomes 1000000; index 37 of FrequencyList is this
        /// default, matching FrequencyIndex.
        /// </summary>
        private string frequency = "100 kHz";
        public string Frequency
        {
            get { return frequency; }
            set { frequency = value;
                NotifyOfPropertyChange(() => Frequency);
            }
        }

        private BindableCollection<string> frequencyList = new BindableCollection<string>
        {
            "20 Hz",
            "25 Hz",
            "30 Hz",
            "40 Hz",
            "50 Hz",
            "60 Hz",
            "80 Hz",
            "100 Hz",
            "120 Hz",
            "150 Hz",
            "200 Hz",
            "250 Hz",
            "300 Hz",
            "400 Hz",
            "500 Hz",
            "600 Hz",
            "800 Hz",
            "1 kHz",
            "1.2 kHz",
            "1.5 kHz",
            "2 kHz",
            "2.5 kHz",
            "3 kHz",
            "4 kHz",
            "5 kHz",
            "6 kHz",
            "8 kHz",
            "10 kHz",
            "12 kHz",
            "15 kHz",
            "20 kHz",
            "25 kHz",
            "30 kHz",
            "40 kHz",
            "50 kHz",
            "60 kHz",
            "80 kHz",
            "100 kHz",
            "120 kHz",
            "150 kHz",
            "200 kHz",
            "250 kHz",
            "300 kHz",
            "400 kHz",
            "500 kHz",
            "600 kHz",
            "800 kHz",
            "1 MHz"
        };

        public BindableCollection<string> FrequencyList
        {
            get { return frequencyList; }
            set
            {
                frequencyList = value;
                NotifyOfPropertyChange(() => FrequencyList);
            }
        }

        /// <summary>
        /// Same clamped stepping as ChangeLevel over FrequencyList; e.g. from index 0 a Decrease
        /// stays at "20 Hz".
        /// </summary>
        public void ChangeFrequency(SpinEventArgs e)
        {
            if (e.Direction == SpinDirection.Increase)
            {
                if (FrequencyIndex < FrequencyList.Count - 1)
                {
                    FrequencyIndex++;
                }
            }
            else
            {
                if (FrequencyIndex > 0)
                {
                    FrequencyIndex -= 1;
                }
            }
            Frequency = FrequencyList[FrequencyIndex];
        }

        //========================
        private int RangeIndex = 0;

        /// <summary>
        /// "Auto" is not parsed and is sent as -1; other entries become ohms, e.g. "30 kΩ" gives
        /// 30000. Index 0 of RangeList is "Auto", matching RangeIndex.
        /// </summary>
        private string range = "Auto";
        public string Range
        {
            get { return range; }
            set
            {
                range = value;
                NotifyOfPropertyChange(() => Range);
            }
        }

        private BindableCollection<string> rangeList = new BindableCollection<string>
        {
            "Auto",
            "1 Ω",
            "10 Ω",
            "100 Ω",
            "300 Ω",
            "1 kΩ",
            "3 kΩ",
            "10 kΩ",
            "30 kΩ",
            "100 kΩ"
        };

        public BindableCollection<string> RangeList
        {
            get { return rangeList; }
            set
            {
                rangeList = value;
                NotifyOfPropertyChange(() => RangeList);
            }
        }


        /// <summary>
        /// Clamped stepping over RangeList, same pattern as ChangeLevel.
        /// </summary>
        public void ChangeRange(SpinEventArgs e)
        {
            if (e.Direction == SpinDirection.Increase)
            {
                if (RangeIndex < RangeList.Count - 1)
                {
                    RangeIndex++;
                }
            }
            else
            {
                if (RangeIndex > 0)
                {
                    RangeIndex -= 1;
                }
            }
            Range = RangeList[RangeIndex];
        }


        //========================
        private int BIASIndex = 0;
        /// <summary>
        /// Parsed with no prefix handling, so only the leading number counts: "1.5 V" becomes 1.5.
        /// </summary>
        private string bias = "0 V";
        public string BIAS
        {
            get { return bias; }
            set
            {
                bias = value;
                NotifyOfPropertyChange(() => BIAS);
            }
        }

        private BindableCollection<string> biasList = new BindableCollection<string>
        {
            "0 V",
            "1.5 V",
            "2 V"
        };

        public BindableCollection<string> BIASList
        {
            get { return biasList; }
            set
            {
                biasList = value;
                NotifyOfPropertyChange(() => BIASList);
            }
        }


        /// <summary>
        /// Clamped stepping over the three bias entries.
        /// </summary>
        public void ChangeBIAS(SpinEventArgs e)
        {
            if (e.Direction == SpinDirection.Increase)
            {
                if (BIASIndex < BIASList.Count - 1)
                {
                    BIASIndex++;
                }
            }
            else
            {
                if (BIASIndex > 0)
                {
                    BIASIndex -= 1;
                }
            }
            BIAS = BIASList[BIASIndex];
        }

        //========================
        private int MeasTimeIndex = 1;

        /// <summary>
        /// Sent to the instrument as the string itself, not parsed; index 1 of MeasTimeList is
        /// "MED", matching MeasTimeIndex's start.
        /// </summary>
        private string measTime = "MED";
        public string MeasTime
        {
            get { return measTime; }
            set
            {
                measTime = value;
                NotifyOfPropertyChange(() => MeasTime);
            }
        }

        private BindableCollection<string> measTimeList = new BindableCollection<string>
        {
            "SHORT",
            "MED",
            "LONG"
        };

        public BindableCollection<string> MeasTimeList
        {
            get { return measTimeList; }
            set
            {
                measTimeList = value;
                NotifyOfPropertyChange(() => MeasTimeList);
            }
        }

        /// <summary>
        /// Clamped stepping over SHORT, MED and LONG.
        /// </summary>
        public void ChangeMeasTime(SpinEventArgs e)
        {
            if (e.Direction == SpinDirection.Increase)
            {
                if (MeasTimeIndex < MeasTimeList.Count - 1)
                {
                    MeasTimeIndex++;
                }
            }
            else
            {
                if (MeasTimeIndex > 0)
                {
                    MeasTimeIndex -= 1;
                }
            }
            MeasTime = MeasTimeList[MeasTimeIndex];
        }

        /// <summary>
        /// Fills the 23-entry table that FUNC1, FUNC2 and SelectedFunc query; each entry pairs two
        /// function names with display units and two factors, and the whole selected entry is
        /// handed to the instrument as FUNC. An empty unit string makes the formatted readout end
        /// with the prefix alone.
        /// </summary>
        private void CreateFuncObjectList()
        {
            FuncList.Add(new FUNCObject() { FUNC1 = "Cp", FUNC2 = "D", UnitFUNC1 = "F", UnitFUNC2 = "", FactorFUNC1 = 1000000000.0, FactorFUNC2 = 1.0 });
            FuncList.Add(new FUNCObject() { FUNC1 = "Cp", FUNC2 = "Q", UnitFUNC1 = "F", UnitFUNC2 = "", FactorFUNC1 = 1000000000.0, FactorFUNC2 = 1.0 });
            FuncList.Add(new FUNCObject() { FUNC1 = "Cp", FUNC2 = "G", UnitFUNC1 = "F", UnitFUNC2 = "S", FactorFUNC1 = 1000000000.0, FactorFUNC2 = 1.0 });
            FuncList.Add(new FUNCObject() { FUNC1 = "Cp", FUNC2 = "Rp", UnitFUNC1 = "F", UnitFUNC2 = "Ω", FactorFUNC1 = 1000000000.0, FactorFUNC2 = 1000.0 });
            FuncList.Add(new FUNCObject() { FUNC1 = "Cs", FUNC2 = "D", UnitFUNC1 = "F", UnitFUNC2 = "", FactorFUNC1 = 1000000.0, FactorFUNC2 = 1.0 });
            FuncList.Add(new FUNCObject() { FUNC1 = "Cs", FUNC2 = "Q", UnitFUNC1 = "F", UnitFUNC2 = "", FactorFUNC1 = 1000000.0, FactorFUNC2 = 1.0 });
            FuncList.Add(new FUNCObject() { FUNC1 = "Cs", FUNC2 = "Rs", UnitFUNC1 = "F", UnitFUNC2 = "Ω", FactorFUNC1 = 1000000.0, FactorFUNC2 = 1000.0 });
            FuncList.Add(new FUNCObject() { FUNC1 = "Ls", FUNC2 = "D", UnitFUNC1 = "H", UnitFUNC2 = "", FactorFUNC1 = 1000000000.0, FactorFUNC2 = 1.0 });
            FuncList.Add(new FUNCObject() { FUNC1 = "Ls", FUNC2 = "Q", UnitFUNC1 = "H", UnitFUNC2 = "", FactorFUNC1 = 1000000000.0, FactorFUNC2 = 1.0 });
            FuncList.Add(new FUNCObject() { FUNC1 = "Ls", FUNC2 = "Rs", UnitFUNC1 = "H", UnitFUNC2 = "Ω", FactorFUNC1 = 1000000000.0, FactorFUNC2 = 1000.0 });
            FuncList.Add(new FUNCObject() { FUNC1 = "Ls", FUNC2 = "Rdc", UnitFUNC1 = "H", UnitFUNC2 = "Ω", FactorFUNC1 = 1000000000.0, FactorFUNC2 = 1000.0 });
            FuncList.Add(new FUNCObject() { FUNC1 = "Lp", FUNC2 = "D", UnitFUNC1 = "H", UnitFUNC2 = "", FactorFUNC1 = 1000000.0, FactorFUNC2 = 1.0 });
            FuncList.Add(new FUNCObject() { FUNC1 = "Lp", FUNC2 = "Q", UnitFUNC1 = "H", UnitFUNC2 = "", FactorFUNC1 = 1000000.0, FactorFUNC2 = 1.0 });
            FuncList.Add(new FUNCObject() { FUNC1 = "Lp", FUNC2 = "G", UnitFUNC1 = "H", UnitFUNC2 = "S", FactorFUNC1 = 1000000.0, FactorFUNC2 = 1.0 });
            FuncList.Add(new FUNCObject() { FUNC1 = "Lp", FUNC2 = "Rp", UnitFUNC1 = "H", UnitFUNC2 = "Ω", FactorFUNC1 = 1000000.0, FactorFUNC2 = 1000.0 });
            FuncList.Add(new FUNCObject() { FUNC1 = "Lp", FUNC2 = "Rdc", UnitFUNC1 = "H", UnitFUNC2 = "Ω", FactorFUNC1 = 1000000.0, FactorFUNC2 = 1000.0 });
            FuncList.Add(new FUNCObject() { FUNC1 = "R", FUNC2 = "X", UnitFUNC1 = "Ω", UnitFUNC2 = "Ω", FactorFUNC1 = 1000.0, FactorFUNC2 = 1000.0 });
            FuncList.Add(new FUNCObject() { FUNC1 = "Z", FUNC2 = "TD", UnitFUNC1 = "Ω", UnitFUNC2 = "°", FactorFUNC1 = 1000.0, FactorFUNC2 = 1.0 });
            FuncList.Add(new FUNCObject() { FUNC1 = "Z", FUNC2 = "TR", UnitFUNC1 = "Ω", UnitFUNC2 = "rad", FactorFUNC1 = 1000000000.0, FactorFUNC2 = 1000.0 });
            FuncList.Add(new FUNCObject() { FUNC1 = "G", FUNC2 = "B", UnitFUNC1 = "S", UnitFUNC2 = "S", FactorFUNC1 = 1000000000.0, FactorFUNC2 = 1000.0 });
            FuncList.Add(new FUNCObject() { FUNC1 = "Y", FUNC2 = "TD", UnitFUNC1 = "S", UnitFUNC2 = "°", FactorFUNC1 = 1000000000.0, FactorFUNC2 = 1.0 });
            FuncList.Add(new FUNCObject() { FUNC1 = "Y", FUNC2 = "TR", UnitFUNC1 = "S", UnitFUNC2 = "rad", FactorFUNC1 = 1000000000.0, FactorFUNC2 = 1000.0 });
            FuncList.Add(new FUNCObject() { FUNC1 = "Vdc", FUNC2 = "Idc", UnitFUNC1 = "V", UnitFUNC2 = "A", FactorFUNC1 = 1000000000.0, FactorFUNC2 = 1.0 });
        }

        /// <summary>
        /// The table must be built here because every selection property reads it; DisplayName is
        /// the Caliburn.Micro screen title.
        /// </summary>
        public LCRMeterViewModel(KeySightE4980AL multimeter)
        {
            DisplayName = "Device";
            _lcrmeter = multimeter;
            CreateFuncObjectList();

        }

        /// <summary>
        /// Nothing is pushed to the view: re-raising notifications for the eight readouts makes
        /// bound controls call the getters again, which read the instrument's current values, and
        /// then each plot gets one new point.
        /// </summary>
        private void _dispatcherTimer_Tick(object sender, EventArgs e)
        {

            NotifyOfPropertyChange("ImpImag");
            NotifyOfPropertyChange("ImpReal");
            NotifyOfPropertyChange("VAC_V");
            NotifyOfPropertyChange("VDC_V");
            NotifyOfPropertyChange("IAC_A");
            NotifyOfPropertyChange("IDC_A");
            NotifyOfPropertyChange("CORR_Query");
            NotifyOfPropertyChange("CORR_Method");
            Plot();
        }

        /// <summary>
        /// Does nothing when no function pair is selected. Strings are parsed with the invariant
        /// culture, so "1.2" reads as 1.2 under any machine locale; a string not in "number unit"
        /// form makes Double.Parse throw before the flag, timer or plots change.
        /// </summary>
        public void StartMeasurement()
        {
            double dFrequency;
            double dVoltageLevel;
            double dRange;
            double dBIAS;
            if(SelectedFunc != null && SelectedFunc.FUNC1 != null && SelectedFunc.FUNC2 != null)
            {
            double c = 1;
            string[] split = null;
                        
            // e.g. "500 mV" splits into "500" and "mV"; the "m" sets c to 1E-3, giving 0.5.
            split = VoltageLevel.Split(' ');
            if (split.Last().Contains("m"))
            {
                c = 1E-3;
            }
            dVoltageLevel = Double.Parse(split.First(), System.Globalization.CultureInfo.InvariantCulture) * c;

            c = 1;
            split = Frequency.Split(' ');
            // The "k" test comes first; "Hz" contains neither letter, so plain hertz keep c at 1.
            if (split.Last().Contains("k"))
            {
                c = 1E+3;
            }
            else if (split.Last().Contains("M"))
            {
                c = 1E+6;
            }
            dFrequency = Double.Parse(split.First(), System.Globalization.CultureInfo.InvariantCulture) * c;

            c = 1;
            // -1 is the value sent for "Auto".
            dRange = -1;
            if (Range != "Auto")
            {
                split = Range.Split(' ');
                if (split.Last().Contains("k"))
                {
                    c = 1E+3;
                }
                dRange = Double.Parse(split.First(), System.Globalization.CultureInfo.InvariantCulture) * c;
            }

            // c is reset but no prefix is checked, so bias values are taken as written.
            c = 1;
            split = BIAS.Split(' ');
            dBIAS = Double.Parse(split.First(), System.Globalization.CultureInfo.InvariantCulture) * c;
            // Set before the timer starts and copied to the instrument inside the queued action
            // below.
            IsMeasurementActive = true;


            // When this runs on the UI thread, the timer ticks on that same dispatcher. No Tick
            // can run before this method returns, and by then PreparePlotModel has built the
            // models that Plot writes into. A timer left by an earlier start is stopped first.
            _dispatcherTimer?.Stop();
            _dispatcherTimer = new System.Windows.Threading.DispatcherTimer();
            _dispatcherTimer.Interval = TimeSpan.FromMilliseconds(10);
            _dispatcherTimer.Tick += new EventHandler(_dispatcherTimer_Tick);
            _dispatcherTimer.Start();

            //for Plotting diagram
            PreparePlotModel();

            // Queued rather than run at once: the parsed numbers are captured now, but
            // SelectedFunc and MeasTime are read when the action runs, so a change made before
            // then is what the instrument gets.
            Caliburn.Micro.Execute.BeginOnUIThread(() =>
                {
                    _lcrmeter.IsMeasurementActive = IsMeasurementActive;
                    _lcrmeter.FUNC = SelectedFunc;
                    _lcrmeter.Frequency = dFrequency;
                    _lcrmeter.VoltageLevel = dVoltageLevel;
                    _lcrmeter.Range = dRange;
                    _lcrmeter.BIAS = dBIAS;
                    _lcrmeter.MeasTime = MeasTime;
                    _lcrmeter.StartMeasurement();
                }
            );
            
            }

        }
        /// <summary>
        /// Any exception from cancelling the instrument's token source or stopping the timer is
        /// swallowed, so the active flag is still cleared on both the view model and the
        /// instrument; the plots keep their points.
        /// </summary>
        public void StopMeasurement()
        {
            try
            {
                _lcrmeter.TokenSource.Cancel();
                _dispatcherTimer.Stop();
            }
            catch (Exception e)
            {
            }
            IsMeasurementActive = false;
            _lcrmeter.IsMeasurementActive = IsMeasurementActive;
        }
        /// <summary>
        /// Picks an SI prefix from the floor of log10|d| in groups of three: 2200 has floor 3 and
        /// gives "2.2 k" plus the unit; 0.5 has floor -1 and gives "500 m". Floors of 24 and up use
        /// Y, and -22 and below use y. Numbers are formatted with the current culture, unlike the
        /// invariant parsing in StartMeasurement.
        /// </summary>
        private string ToEngineeringNotation(double d, string unit)
        {
            double exp = Math.Log10(Math.Abs(d));

            if (Math.Abs(d) >= 1)
            {
                switch ((Int32)Math.Floor(exp))
                {
                    case 0:
                    case 1:
                    case 2:
                        return $"{d} {unit}";

                    case 3:
                    case 4:
                    case 5:
                        return (d / 1E+3).ToString() + " k" + unit;

                    case 6:
                    case 7:
                    case 8:
                        return (d / 1E+6).ToString() + " M" + unit;

                    case 9:
                    case 10:
                    case 11:
                        return (d / 1E+9).ToString() + " G" + unit;

                    case 12:
                    case 13:
                    case 14:
                        return (d / 1E+12).ToString() + " T" + unit;

                    case 15:
                    case 16:
                    case 17:
                        return (d / 1E+15).ToString() + " P" + unit;

                    case 18:
                    case 19:
                    case 20:
                        return (d / 1E+18).ToString() + " E" + unit;

                    case 21:
                    case 22:
                    case 23:
                        return (d / 1E+21).ToString() + " Z" + unit;

                    default:
                        return (d / 1E+24).ToString() + " Y" + unit;
                }
            }
            else
            {
                // Exactly zero gives "OFF", and so does NaN, since both comparisons are false for
                // it.
                if (Math.Abs(d) > 0)
                {
                    switch ((Int32)Math.Floor(exp))
                    {
                        case -1:
                        case -2:
                        case -3:
                            return (d * 1E+3).ToString() + " m" + unit;

                        case -4:
                        case -5:
                        case -6:
                            return (d * 1E+6).ToString() + " μ" + unit;

                        case -7:
                        case -8:
                        case -9:
                            return (d * 1E+9).ToString() + " n" + unit;

                        case -10:
                        case -11:
                        case -12:
                            return (d * 1E+12).ToString() + " p" + unit;

                        case -13:
                        case -14:
                        case -15:
                            return (d * 1E+15).ToString() + " f" + unit;

                        case -16:
                        case -17:
                        case -18:
                            return (d * 1E+18).ToString() + " a" + unit;

                        case -19:
                        case -20:
                        case -21:
                            return (d * 1E+21).ToString() + " z" + unit;

                        default:
                            return (d * 1E+24).ToString() + " y" + unit;
                    }
                }
                else
                    return "OFF";
            }
        }
        /// <summary>
        /// Needs SelectedFunc to be non-null, which StartMeasurement checks before calling it.
        /// Assigning new models through the properties raises notifications so the view swaps to
        /// them, and resetting TimeStart restarts the x axis at 0.
        /// </summary>
        public void PreparePlotModel()
        {
            PlotModel_Real = new PlotModel();
            PlotModel_Real.Series.Add(new LineSeries
            {
                Title = SelectedFunc.FUNC1,
                Color = OxyColor.FromRgb(0x04, 0x74, 0xC8)
            });

            PlotModel_Imaginary = new PlotModel();
            PlotModel_Imaginary.Series.Add(new LineSeries
            {
                Title = SelectedFunc.FUNC2,
                Color = OxyColor.FromRgb(0x04, 0x74, 0xC8)
            });

            TimeStart = DateTime.Now;
        }

        DateTime TimeStart;

        /// <summary>
        /// Milliseconds since TimeStart for the latest point; overwritten on every Plot.
        /// </summary>
        public long tick;
        /// <summary>
        /// Each series gets the instrument's raw value, not the formatted string, at x = elapsed
        /// milliseconds; once a series passes 250 points the oldest is dropped, so each keeps the
        /// latest 250. InvalidatePlot(true) makes OxyPlot re-read the point lists.
        /// </summary>
        public void Plot()
        {
            tick = (Int64)DateTime.Now.Subtract(TimeStart).TotalMilliseconds;
            int n = 0;
            ((LineSeries)PlotModel_Real.Series[n]).Points.Add(new DataPoint(tick, _lcrmeter.ImpReal));
            if (((LineSeries)PlotModel_Real.Series[n]).Points.Count > 250)
            {
                ((LineSeries)PlotModel_Real.Series[n]).Points.RemoveAt(0);
            }

            n = 0;
            ((LineSeries)PlotModel_Imaginary.Series[n]).Points.Add(new DataPoint(tick, _lcrmeter.ImpImag));
            if (((LineSeries)PlotModel_Imaginary.Series[n]).Points.Count > 250)
            {
                ((LineSeries)PlotModel_Imaginary.Series[n]).Points.RemoveAt(0);
            }

            PlotModel_Real.InvalidatePlot(true);
            PlotModel_Imaginary.InvalidatePlot(true);
        }

        /// <summary>
        /// Empties only the first series of each model and skips models not yet built, i.e. before
        /// the first start; TimeStart is left as it is, so new points continue on the same time
        /// axis.
        /// </summary>
        public void ClearPlot()
        {
            int n = 0;
            if (PlotModel_Real != null)
                ((LineSeries)PlotModel_Real.Series[n]).Points.Clear();

            if (PlotModel_Imaginary != null)
                ((LineSeries)PlotModel_Imaginary.Series[n]).Points.Clear();
            }
        }
}
