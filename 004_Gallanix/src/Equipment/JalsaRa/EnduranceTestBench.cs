/*
 * Drives a pneumatic force bench: configured pneumatic channels form a group in which one channel,
 * the Direction, is selected, and a _vppe557773 object takes a pressure setpoint through an analog
 * voltage output and reports pressure through an analog input. Force and pressure are linked by
 * the selected channel's PressureToForceFactor. A desired force is divided by it to get the
 * pressure setpoint, and the measured pressure is multiplied by it to get the actual force. Each
 * Trigger call refreshes the regulator, records the actual force and, if configured, the door
 * state. The constructor must build the hardware objects in Setup before DesiredForce and
 * Direction are assigned, because both setters use _channelGroup.
 */
using Caliburn.Micro;
using Gallanix.Equipment.Festo;
using NationalDaq;
using SignalManagement;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Gallanix.Equipment.JalsaRa
{
    public class EnduranceTestBench : ISignalSource, ITriggerSink
    {
        private readonly ISignal _desiredForceSignal;

        private readonly ISignal _actualForceSignal;

        private readonly ISignal _directionSignal;

        private readonly ISignal _doorStateSignal;

        private readonly EnduranceTestBenchConfiguration _configuration;

        private VPPE557773 _vppe557773;

        private PneumaticChannelGroup _channelGroup;

        private IVoltageOutput _voltageOutput;

        private IAnalogMeasurement _analogMeasurement;

        private IDigitalChannels _digitalChannels;

        private double _force;

        private string _direction;

        public EnduranceTestBench(EnduranceTestBenchConfiguration configuration)
        {
            _configuration = configuration;
            // The signals take Name, which reads _configuration, so the configuration must be
            // stored first.
            _desiredForceSignal = new Signal<double>(Name, "DesiredForce");
            _actualForceSignal = new Signal<double>(Name, "ActualForce");
            _directionSignal = new Signal<int>(Name, "Direction");
            _doorStateSignal = new Signal<int>(Name, "DoorState");
            Setup();
            // No channel is selected yet at this point, so the setter records 0 and sends a
            // pressure setpoint of 0.
            DesiredForce = 0;
            // The first configured channel becomes the default direction, so the configuration
            // needs at least one channel; First throws on an empty sequence.
            Direction = _channelGroup.ChannelNames.First();
            IoC.Get<IEventAggregator>().Subscribe(this);
            IoC.Get<ISignalManager>().RegisterSignalSource(this);
        }

        private void Setup()
        {
            // The configuration entries are copied into PneumaticChannel objects, and ToList
            // builds the list once before the channel group takes it.
            var channels = _configuration.Channels.Select(channel => new PneumaticChannel
            {
                Name = channel.Name,
                DigitalChannel = channel.DigitalChannel,
                PressureToForceFactor = channel.PressureToForceFactor
            }).ToList();
            _analogMeasurement = new NiAnalogMeasurement(_configuration.AnalogChannelVoltageMeasurement, AnalogTerminalConfiguration.Differential);
            _voltageOutput = new DaqVoltageOutput(_configuration.AnalogChannelVoltageSetpoint);
            _digitalChannels = new NiDigitalChannels();
            // The same measurement and output objects are shared with _vppe557773, which reads and
            // sets pressure through them.
            _vppe557773 = new VPPE557773(_analogMeasurement, _voltageOutput);
            _channelGroup = new PneumaticChannelGroup(_digitalChannels, channels);
        }

        public IEnumerable<ISignal> GetSignals()
        {
            yield return _desiredForceSignal;
            yield return _actualForceSignal;
            yield return _directionSignal;
            yield return _doorStateSignal;
        }

        public IEnumerable<PneumaticChannel> Channels => _channelGroup.Channels;

        /// <summary>
        /// Setting a direction selects that channel and then re-applies the stored force so the
        /// pressure setpoint is recomputed with the new factor. For example, a force of 100 gives
        /// pressure 50 with factor 2 and pressure 25 after switching to factor 4. The recorded
        /// signal value is the name's position in ChannelNames, or -1 for a name not in the list.
        /// </summary>
        public string Direction
        {
            get => _direction;
            set
            {
                _direction = value;
                _channelGroup.SelectChannel(_direction);
                DesiredForce = _force;
                _directionSignal.AddValue(_channelGroup.ChannelNames.ToList().IndexOf(_direction));
            }
        }

        /// <summary>
        /// The force is stored and recorded even without a selected channel, but the pressure
        /// setpoint is then 0. For example, force 200 with factor 4 sends pressure 50.
        /// </summary>
        public double DesiredForce
        {
            get => _force;
            set
            {
                _force = value;
                _desiredForceSignal.AddValue(_force);
                if (_channelGroup.SelectedChannel != null)
                    _vppe557773.DesiredPressure = _force / _channelGroup.SelectedChannel.PressureToForceFactor;
                else
                    _vppe557773.DesiredPressure = 0;
            }
        }

        /// <summary>
        /// The reading is converted back with the same factor used for the setpoint, so pressure 50
        /// with factor 4 reads as force 200. It reads 0 when no channel is selected.
        /// </summary>
        public double ActualForce
        {
            get
            {
                if (_channelGroup.SelectedChannel != null)
                    return _vppe557773.ActualPressure * _channelGroup.SelectedChannel.PressureToForceFactor;
                else
                    return 0;
            }
        }

        public string Name
        {
            get
            {
                if (string.IsNullOrEmpty(_configuration.Name))
                    return nameof(EnduranceTestBench);
                return _configuration.Name;
            }
        }

        /// <summary>
        /// The regulator is triggered before ActualForce is read, so the recorded force follows
        /// that call. Door state is recorded as 1 or 0 only when a door-state channel name is
        /// configured.
        /// </summary>
        public void Trigger()
        {
            _vppe557773.Trigger();
            _actualForceSignal.AddValue(ActualForce);
            if (!string.IsNullOrEmpty(_configuration.DigitalChannelDoorState))
                _doorStateSignal.AddValue(_digitalChannels.GetChannel(_configuration.DigitalChannelDoorState) ? 1 : 0);
        }

        /// <summary>
        /// Lets callers check a name before assigning it to Direction.
        /// </summary>
        public bool ContainsDirection(string direction)
        {
            return _channelGroup.ChannelNames.Contains(direction);
        }

        /// <summary>
        /// Sends a 10 ms high pulse on the solenoid output and blocks the caller for that time.
        /// Nothing happens when no solenoid channel is configured.
        /// </summary>
        public void TriggerSolenoid()
        {
            if (!string.IsNullOrEmpty(_configuration.DigitalChannelSolenoid))
            {
                _digitalChannels.SetChannel(_configuration.DigitalChannelSolenoid, true);
                Thread.Sleep(10);
                _digitalChannels.SetChannel(_configuration.DigitalChannelSolenoid, false);
            }
        }
    }
}
