/*
 * Models a proportional pressure valve that runs one control step each time Trigger is called.
 * Each step samples the analog input, converts it to ActualPressure, converts DesiredPressure to a
 * voltage and writes it out. It then appends the four values to its signals. The constructor gets
 * ISignalManager from the Caliburn.Micro IoC container, so the container must be set up before a
 * valve is built.
 */
using Caliburn.Micro;
using NationalDaq;
using SignalManagement;
using System.Collections.Generic;

namespace Gallanix.Equipment.Festo
{
    /// <summary>
    /// Represents the VPPE557773 pressure control valve
    /// </summary>
    public class VPPE557773 : IProportionalValve, ITriggerSink, ISignalSource
    {
        public string Name => "VPPE557773";
        /// <summary>
        /// With a factor of 1, volts and pressure are the same number; a DesiredPressure of 2.5
        /// gives an output of 2.5 V.
        /// </summary>
        public double VoltageToPressureFactor => 1;
        public double ActualPressure { get; private set; }

        private double _inputVoltage;
        private double _outputVoltage;
        private double _desiredPressure;

        public double DesiredPressure
        {
            get => _desiredPressure;
            set
            {
                _desiredPressure = value;
            }
        }

        private readonly ISignal _desiredPressureSignal;
        private readonly ISignal _actualPressureSignal;
        private readonly ISignal _outputVoltageSignal;
        private readonly ISignal _inputVoltageSignal;

        private readonly IAnalogMeasurement _analogMeasurement;
        private readonly IVoltageOutput _voltageOutput;

        public VPPE557773(IAnalogMeasurement analogMeasurement, IVoltageOutput voltageOutput)
        {
            _voltageOutput = voltageOutput;
            _analogMeasurement = analogMeasurement;

            _desiredPressureSignal = new Signal<double>(Name, "DesiredPressure");
            _actualPressureSignal = new Signal<double>(Name, "ActualPressure");
            _outputVoltageSignal  = new Signal<double>(Name, "OutputVoltage");
            _inputVoltageSignal   = new Signal<double>(Name, "InputVoltage");

            var signalManager = IoC.Get<ISignalManager>();

            // Registering the valve hands it to the manager as a signal source, which can then
            // read its signals through GetSignals.
            signalManager.RegisterSignalSource(this);
        }

        public void Trigger()
        {
            _inputVoltage = _analogMeasurement.Sample();
            ActualPressure = _inputVoltage * VoltageToPressureFactor;
            // The voltage is worked out from the desired pressure on each Trigger, so a new
            // DesiredPressure only reaches the valve at the next Trigger.
            _outputVoltage = DesiredPressure / VoltageToPressureFactor;

            _voltageOutput.SetVoltage(_outputVoltage);

            // The values are recorded only after the voltage is written, so each entry matches
            // what was sent in that step.
            _desiredPressureSignal.AddValue(_desiredPressure);
            _actualPressureSignal.AddValue(ActualPressure);
            _inputVoltageSignal.AddValue(_inputVoltage);
            _outputVoltageSignal.AddValue(_outputVoltage);
        }

        public IEnumerable<ISignal> GetSignals()
        {
            yield return _desiredPressureSignal;
            yield return _actualPressureSignal;
            yield return _outputVoltageSignal;
            yield return _inputVoltageSignal;
        }
    }
}
