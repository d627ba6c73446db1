/*
 * Turns raw readings from a DaltavexSensor into four display values and a tank state text. Start
 * configures and starts data acquisition and subscribes this instance to the sensor. Trigger then
 * reads named ushort signals, computes the values, stores them as text and feeds them to
 * GenericEvaluation, which returns the new EvaluationState. Trigger raises no change notifications
 * itself. Update maps the stored state to a text from VisualizationParameters and notifies Value1
 * to Value4, so the view changes only when Update is called.
 */
using System;
using System.IO;
using System.Text;
using GALLANIX.DalleNix.Model;
using Gallanix.Equipment.LevelController;
using SignalManagement;
using System.Linq;

namespace GALLANIX.DalleNix.ViewModel
{
    public class GenericSensorVisualizationViewModel : Caliburn.Micro.PropertyChangedBase, ITriggerSink
    {
        private readonly EvaluationParameters _evaluation;
        private readonly VisualizationParameters _visualization;
        private readonly DaltavexSensor _sensor;
        private GenericEvaluation _genericEvaluation;
        /// <summary>
        /// Stays NoTank until the first Trigger stores an evaluation result.
        /// </summary>
        private EvaluationState _evaluationState = EvaluationState.NoTank;
        public string Title { get; set; }
        public string Parameters { get; set; }
        public string Value1Text => _visualization.Value1Text;
        public string Value2Text => _visualization.Value2Text;
        public string Value3Text => _visualization.Value3Text;
        public string Value4Text => _visualization.Value4Text;
        private string _value1;
        private string _value2;
        private string _value3;
        private string _state;
        private string _value4;
        private string _value5;
        /// <summary>
        /// Scale factor applied to both ADC readings in Trigger before each is divided by its step
        /// count.
        /// </summary>
        private int _csum = 2200;
        private MovingAverage _lzvFilter;

        public GenericSensorVisualizationViewModel(DaltavexSensor sensor, EvaluationParameters evaluation, VisualizationParameters visualization)
        {
            _sensor = sensor;
            State = "Kein Tank";
            _evaluation = evaluation;
            _visualization = visualization;
            _genericEvaluation = new GenericEvaluation(_evaluation);
            _lzvFilter = new MovingAverage(4);

            // The parameter summary is built only when a file named CT.dll exists in the current
            // working directory; otherwise Parameters stays null.
            if (File.Exists("CT.dll"))
            {
                var sb = new StringBuilder();
                sb.AppendFormat("EmptyTankMaximum:\t{0}\n", _evaluation.EmptyTankMaximum);
                sb.AppendFormat("EmptyTankMinimum:\t{0}\n", _evaluation.EmptyTankMinimum);
                sb.AppendFormat("NoTankMaximum:\t{0}\n", _evaluation.NoTankMaximum);
                sb.AppendFormat("NoTankMinimum:\t\t{0}\n", _evaluation.NoTankMinimum);
                sb.AppendFormat("FullTankMaximum:\t{0}\n", _evaluation.FullTankMaximum);
                sb.AppendFormat("FullTankMinimum:\t{0}\n", _evaluation.FullTankMinimum);
                sb.AppendFormat($"---------------------------------------------\n");
                sb.AppendFormat("BioFilmThreshold:\t\t{0}\n", _evaluation.BioFilmThreshold);
                sb.AppendFormat("TopBottomThreshold:\t{0}\n", _evaluation.TopBottomThreshold);
                sb.AppendFormat("TopBottomRadius:\t{0}\n", _evaluation.TopBottomRadius);
                sb.AppendFormat("C56Threshold:\t\t{0}\n", _evaluation.C56Threshold);
                Parameters = sb.ToString();
            }
        }

        public void Start()
        {
            // The sensor is configured and started before this instance is passed to Subscribe as
            // its ITriggerSink.
            _sensor.ConfigureDaq(1, 1);
            _sensor.SetupRawDataMeasurement();
            _sensor.StartDaq();
            _sensor.Subscribe(this);
        }

        public void Update()
        {
            // Init and NoTank share the no-tank text; a state outside the handled ones throws
            // ArgumentOutOfRangeException.
            switch (_evaluationState)
            {
                case EvaluationState.Init:
                    State = _visualization.NoTankText;
                    break;
                case EvaluationState.NoTank:
                    State = _visualization.NoTankText;
                    break;
                case EvaluationState.EmptyTank:
                    State = _visualization.EmptyTankText;
                    break;
                case EvaluationState.FullTank:
                    State = _visualization.FullTankText;
                    break;
                case EvaluationState.DirtyTank:
                    State = _visualization.BiofilmText;
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            // A value whose label text is null or empty is cleared, so unlabeled values show as
            // empty text even though Trigger keeps writing them.
            if (string.IsNullOrEmpty(_visualization.Value1Text))
            {
                _value1 = "";
            }
            if (string.IsNullOrEmpty(_visualization.Value2Text))
            {
                _value2 = "";
            }
            if (string.IsNullOrEmpty(_visualization.Value3Text))
            {
                _value3 = "";
            }
            if (string.IsNullOrEmpty(_visualization.Value4Text))
            {
                _value4 = "";
            }

            // Only these notifications make the values written by Trigger visible; State already
            // notifies through its own setter.
            NotifyOfPropertyChange(() => Value1);
            NotifyOfPropertyChange(() => Value2);
            NotifyOfPropertyChange(() => Value3);
            NotifyOfPropertyChange(() => Value4);
        }

        /// <summary>
        /// Like Value2 to Value5, the setter stores a new value without raising PropertyChanged, so
        /// a change shows only after the next Update.
        /// </summary>
        public string Value1
        {
            get { return _value1; }
            set
            {
                if (value == _value1) return;
                _value1 = value;
            }
        }

        public string Value2
        {
            get { return _value2; }
            set
            {
                if (value == _value2) return;
                _value2 = value;
            }
        }

        public string Value3
        {
            get { return _value3; }
            set
            {
                if (value == _value3) return;
                _value3 = value;
            }
        }

        public string Value4
        {
            get { return _value4; }
            set
            {
                if (value == _value4) return;
                _value4 = value;
            }
        }

        public string Value5
        {
            get
            {
                return _value5;
            }
            set
            {
                if (value == _value5) return;
                _value5 = value;
            }
        }

        public string State
        {
            get { return _state; }
            set
            {
                if (value == _state) return;
                _state = value;
                NotifyOfPropertyChange(() => State);
            }
        }

        /// <summary>
        /// Each signal name must exist among the sensor's signals and be a Signal&lt;ushort&gt;.
        /// First throws InvalidOperationException when no name matches, and a different signal type
        /// makes the cast null, so the Value access throws NullReferenceException.
        /// </summary>
        public void Trigger()
        {
            var adcZul = (_sensor.GetSignals().First(s => s.Name == "Adc_1") as Signal<ushort>).Value;
            var adcPurge = (_sensor.GetSignals().First(s => s.Name == "Adc_3") as Signal<ushort>).Value;
            var stepZul = (_sensor.GetSignals().First(s => s.Name == "Steps_1") as Signal<ushort>).Value;
            var stepPurge = (_sensor.GetSignals().First(s => s.Name == "Steps_3") as Signal<ushort>).Value;
            var c1Zul = (_sensor.GetSignals().First(s => s.Name == "C_1") as Signal<ushort>).Value;
            var c2Zul = (_sensor.GetSignals().First(s => s.Name == "C_2") as Signal<ushort>).Value;
            var c3Zul = (_sensor.GetSignals().First(s => s.Name == "C_3") as Signal<ushort>).Value;
            var c4Puge = (_sensor.GetSignals().First(s => s.Name == "C_4") as Signal<ushort>).Value;
            var c5Puge = (_sensor.GetSignals().First(s => s.Name == "C_5") as Signal<ushort>).Value;
            var c6Puge = (_sensor.GetSignals().First(s => s.Name == "C_6") as Signal<ushort>).Value;
            var c7Puge = (_sensor.GetSignals().First(s => s.Name == "C_7") as Signal<ushort>).Value;
            var c8Puge = (_sensor.GetSignals().First(s => s.Name == "C_8") as Signal<ushort>).Value;
            // Subtracting ushort values yields int, so c2 can be negative; for example, c2Zul 100
            // and c4Puge 300 give -200.
            var c2 = c2Zul - c4Puge;
            // Each ADC reading is scaled by _csum and divided by its step count with integer
            // division. For example, adcPurge 1000 over 4 steps gives 550000 and adcZul 500 over 5
            // steps gives 220000, so adc is 330000. The largest product, 65535 times 2200, still
            // fits in int. A step count of zero throws DivideByZeroException.
            var adc = (adcPurge * _csum) / stepPurge - (adcZul * _csum) / stepZul;
            // The difference of the C_5/C_6 and C_7/C_8 pairs goes through the filter created with
            // 4 and is truncated to int; for example, 500-200-(400-300) gives 200 before
            // filtering.
            var lzv = (int)_lzvFilter.Filter(c5Puge - c6Puge - (c7Puge - c8Puge));
            var fs = c5Puge - c6Puge;
            _value1 = $"{adc}";
            _value2 = $"{c2}";
            _value3 = $"{lzv}";
            _value4 = $"{fs}";

            // The evaluation gets the same numbers that were just stored as display text, and its
            // result is what Update later turns into State.
            _evaluationState = _genericEvaluation.Update(adc, c2, lzv, fs);
        }
    }
}
