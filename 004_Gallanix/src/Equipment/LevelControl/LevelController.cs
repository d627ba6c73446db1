/*
 * Holds a fill level near a setpoint by switching fill and empty digital outputs, reading the
 * level from a DistanceSensor on an analog input. Start runs LevelControllerTask in the
 * background. Each pass reads the level and uses the coarse band Hysteresis to choose fill, empty
 * or stop. Inside that band it may take settling readings, then apply short timed micro-steps
 * while the level is still outside the finer band HysteresisFine. The hardware actions are
 * delegates assigned in Setup, and the manual and loop methods go through them. The setpoint and
 * the controller state are published as signals.
 */
using NationalDaq;
using SignalManagement;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;
using Caliburn.Micro;
using Gallanix.Logging;

namespace Gallanix.Equipment.LevelControl
{
    public class LevelController : ISignalSource
    {
        /// <summary>
        /// Shared by all instances and incremented before each is named, so the first controller
        /// becomes LevelController1, the second LevelController2.
        /// </summary>
        private static int DeviceIndex = 0;
        private readonly int _deviceIndex;
        private readonly LevelControllerConfiguration _configuration;
        private DistanceSensor _distanceSensor;
        private NiDigitalChannels _digitalChannels;
        private IAnalogMeasurement _analogMeasurement;
        private bool _run;
        private double _actualFillLevel;
        private double _desiredFillLevel;
        private readonly ISignal _desiredFillLevelSignal;
        private readonly ISignal _controllerStateSignal;
        /// <summary>
        /// Starts as Stop so the first pass that lands inside the coarse band skips the settling
        /// readings.
        /// </summary>
        private LevelControllerAction _lastAction = LevelControllerAction.Stop;
        
        public LevelController(LevelControllerConfiguration configuration)
        {
            _configuration = configuration;
            DeviceIndex++;
            _deviceIndex = DeviceIndex;
            // Name uses _deviceIndex, so the index must be assigned before the signals are
            // created.
            _desiredFillLevelSignal = new Signal<double>(Name, "Preset");            
            _controllerStateSignal = new Signal<int>(Name, "State");
            // PumpingThreshold sets the coarse band and Tolerance the fine band used by Regulate
            // and RegulateFine.
            Hysteresis = _configuration.PumpingThreshold;
            HysteresisFine = _configuration.Tolerance;
            Backlash = 0;
            // Setup assigns DesiredFillLevel, which writes to _desiredFillLevelSignal, so the
            // signals must exist before this call.
            this.Setup();
            IoC.Get<ISignalManager>().RegisterSignalSource(this);
        }

        private void Setup()
        {
            _digitalChannels = new NiDigitalChannels();
            _analogMeasurement = new NiAnalogMeasurement(_configuration.AnalogChannelLevelMeasurement, AnalogTerminalConfiguration.Differential);
            _distanceSensor = new DistanceSensor(_analogMeasurement, _configuration.LevelAt0V, _configuration.LevelAt10V);
            // The break-out board and the sensor supply are switched on before any level is read.
            _digitalChannels.SetChannel(_configuration.DigitalChannelBreakOutBoardEnable, true);
            _digitalChannels.SetChannel(_configuration.DigitalChannelSensorSupply, true);

            StartFillAction = () =>
            {
                _digitalChannels.SetChannel(_configuration.DigitalChannelFill, true);
            };
            StartEmptyAction = () =>
            {
                _digitalChannels.SetChannel(_configuration.DigitalChannelEmpty, true);
            };
            // Stopping clears both outputs, so it is also the step used between reversing fill and
            // empty.
            StopAction = () =>
            {
                _digitalChannels.SetChannel(_configuration.DigitalChannelFill, false);
                _digitalChannels.SetChannel(_configuration.DigitalChannelEmpty, false);
            };
            ReadActualLevelFunc = () =>
            {
                return _distanceSensor.Distance;
            };
            // The initial setpoint is the current reading, so an activated controller holds the
            // present level instead of moving it.
            DesiredFillLevel = ReadActualLevelFunc();
        }

        /// <summary>
        /// While false, Regulate and RegulateFine return Inactive and the loop keeps all outputs
        /// off.
        /// </summary>
        public bool Active { get; set; }

        public Action StartFillAction { get; set; }

        public Action StartEmptyAction { get; set; }

        public Action StopAction { get; set; }


        public Func<double> ReadActualLevelFunc { get; set; }

        public double Hysteresis { get; set; }
        public double HysteresisFine { get; set; }
        public double Backlash { get; set; }

        /// <summary>
        /// The delta is actual minus desired. With Hysteresis 5 and desired 50, actual 52 gives
        /// Stop, 60 gives Empty and 40 gives Fill. The comparison is strict, so a delta of exactly
        /// 5 already empties.
        /// </summary>
        public LevelControllerAction Regulate(double actual, double desired)
        {
            if (!Active)
                return LevelControllerAction.Inactive;
            var delta = actual - desired;
            if (Math.Abs(delta) < Hysteresis) return LevelControllerAction.Stop;
            if (delta > 0) return LevelControllerAction.Empty;
            return LevelControllerAction.Fill;
        }

        /// <summary>
        /// Works like Regulate with the band HysteresisFine and returns micro-step actions. With
        /// tolerance 1 and desired 50, actual 50.5 gives Stop and 51.5 gives EmptyMicroStep.
        /// </summary>
        public LevelControllerAction RegulateFine(double actual, double desired)
        {
            if (!Active)
                return LevelControllerAction.Inactive;
            var delta = actual - desired;
            if (Math.Abs(delta) < HysteresisFine) return LevelControllerAction.Stop;
            if (delta > 0) return LevelControllerAction.EmptyMicroStep;
            return LevelControllerAction.FillMicroStep;
        }

        public double ActualFillLevel
        {
            get
            {
                return _actualFillLevel;
            }
            set
            {
                _actualFillLevel = value;
            }
        }

        public double DesiredFillLevel
        {
            get
            {
                return _desiredFillLevel;
            }
            set
            {
                _desiredFillLevel = value;
                _desiredFillLevelSignal.AddValue(value);
            }
        }

        public void Start()
        {
            Task.Factory.StartNew(LevelControllerTask);
        }

        /// <summary>
        /// Each pass waits 200 ms at the end, plus any settling or micro-step delays. The finally
        /// block switches all outputs off if the loop ends or throws.
        /// </summary>
        public void LevelControllerTask()
        {
            _run = true;
            try
            {
            while (_run)
            {
                ActualFillLevel = ReadActualLevelFunc();
                var result = Regulate(ActualFillLevel, DesiredFillLevel);
                if (result == LevelControllerAction.Inactive)
                {
                    AllOff();
                    _controllerStateSignal.AddValue((int)result);
                }
                else if (result == LevelControllerAction.Stop)
                {
                    AllOff();

                    // Settling readings are taken only on the first pass after a fill or empty:
                    // ten readings 200 ms apart, about 2 seconds, and only the last one is kept.
                    if (_lastAction != LevelControllerAction.Stop)
                    {
                        //Read data over 2 seconds
                        for (int i = 0; i < 10; i++)
                        {
                            ActualFillLevel = ReadActualLevelFunc();
                            Thread.Sleep(200);
                        }
                    }

                    //check again
                    var fineResult = RegulateFine(ActualFillLevel, DesiredFillLevel);
                    // A micro-step opens the output for MicroStepMilliseconds, closes it, then
                    // waits 500 ms so the level can settle before the next check.
                    if (fineResult == LevelControllerAction.EmptyMicroStep)
                    {
                        StartEmpty();
                        Thread.Sleep(_configuration.MicroStepMilliseconds);
                        AllOff();
                        Thread.Sleep(500);
                    }

                    if (fineResult == LevelControllerAction.FillMicroStep)
                    {
                        StartFill();
                        Thread.Sleep(_configuration.MicroStepMilliseconds);
                        AllOff();
                        Thread.Sleep(500);
                    }
                    // In this branch the published state is the fine result, so it shows Stop,
                    // EmptyMicroStep or FillMicroStep.
                    _controllerStateSignal.AddValue((int)fineResult);
                }
                else if (result == LevelControllerAction.Fill)
                {
                    // When the direction reverses from empty to fill, both outputs are switched
                    // off for 100 ms first so they are never on together.
                    if (_lastAction == LevelControllerAction.Empty)
                    {
                        AllOff();
                        Thread.Sleep(100);
                    }
                    _controllerStateSignal.AddValue((int)result);
                    StartFill();
                }
                else if (result == LevelControllerAction.Empty)
                {
                    // Same 100 ms off-time when reversing from fill to empty.
                    if (_lastAction == LevelControllerAction.Fill)
                    {
                        AllOff();
                        Thread.Sleep(100);
                    }
                    _controllerStateSignal.AddValue((int)result);
                    StartEmpty();
                }
                // Only the coarse result is stored, so after a Stop pass the next Stop pass skips
                // the settling readings.
                _lastAction = result;
                Thread.Sleep(200);
            }
            }
            finally
            {
                AllOff();
            }
        }

        public void StartEmpty()
        {
            StartEmptyAction();
        }

        public void StartFill()
        {
            StartFillAction();
        }

        public void AllOff()
        {
            StopAction();
        }
        /// <summary>
        /// The manual methods do not check Active, and while the loop task runs, its next pass
        /// switches the outputs by its own result.
        /// </summary>
        public void FillManualStart()
        {
            StartFill();
        }

        public void FillManualEnd()
        {
            AllOff();
        }

        public void EmptyManualStart()
        {
            StartEmpty();
        }

        public void EmptyManualEnd()
        {
            AllOff();
        }

        public IEnumerable<ISignal> GetSignals()
        {
            return new List<ISignal>
            {
                _desiredFillLevelSignal,
                _controllerStateSignal
            };
        }

        public string Name => $"LevelController{_deviceIndex}";

        /// <summary>
        /// Refreshes the sensor and stores the level in _actualFillLevel without publishing a
        /// signal. The loop overwrites that field on each of its own passes.
        /// </summary>
        public void Trigger()
        {
            _distanceSensor.Update();
            _actualFillLevel = _distanceSensor.Distance;
        }
    }
}
