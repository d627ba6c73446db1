/*
 * Caliburn.Micro screen that shows a DorravelZaldedex sensor's identity, calibration and live
 * values as display strings. The constructor points the model's Initialized and DataReceived
 * callbacks at Refresh. Refresh raises change notification for every property, so each callback
 * makes all bindings re-read the model. DeInit passes straight through to the model.
 */
namespace GALLANIX.DalleNix.ViewModel
{
    using Caliburn.Micro;

    public class DorravelZaldedexSensorViewModel : Screen
    {
        private readonly Model.DorravelZaldedexSensor _sensor;

        public DorravelZaldedexSensorViewModel(Model.DorravelZaldedexSensor sensor)
        {
            DisplayName = "Sensor";
            _sensor = sensor;
            _sensor.Initialized = () => Refresh();
            _sensor.DataReceived = () => Refresh();
        }

        public void DeInit()
        {
            _sensor.DeInit();
        }

        public string Name => _sensor.Name;
        public string Connection => _sensor.Connection;
        /// <summary>
        /// Software turns a null Version into an empty string, while the Version property passes
        /// null through unchanged.
        /// </summary>
        public string Software => _sensor.Version ?? "";
        public string SoftwareIdentification => _sensor.SoftwareIdentification;
        public string BuildInfo => _sensor.BuildInfo;
        public string Version => _sensor.Version;
        public string SensorId => _sensor.SensorId.ToString();
        public string PulseCount => _sensor.PulseCount.ToString();
        public string DacStep => _sensor.DacStep.ToString();
        /// <summary>
        /// Slope is formatted with five fixed decimals in the current culture, so 0.0123456 becomes
        /// "0.01235", possibly with a comma as the separator.
        /// </summary>
        public string Slope => _sensor.Slope.ToString("F5");
        public string Offset => _sensor.Offset.ToString();
        public string CorrectionLevel => _sensor.CorrectionLevel.ToString();
        public string CorrectionBox => _sensor.CorrectionBox.ToString();
        public string DaltaVexRawValueFiltered => _sensor.DaltaVexRawValueFiltered.ToString();
        public string TemperatureDegree => _sensor.TemperatureFiltered.ToString();
        public string DaltaVexCalibrated => _sensor.CalibratedValue.ToString();
        public string PwmDutyCycle => _sensor.DutyCycle.ToString();
        /// <summary>
        /// The duty cycle is also exposed as a raw uint for bindings that need a number rather than
        /// text.
        /// </summary>
        public uint DutyCycle => _sensor.DutyCycle;
        public string FillLevelInMl => _sensor.FillLevel.ToString();
        /// <summary>
        /// Any value above zero shows as "true", and every other value shows as "false".
        /// </summary>
        public string BoxAvailable => _sensor.BoxAvailable > 0 ? "true" : "false";
    }
}
