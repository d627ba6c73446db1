/*
 * Publishes one tank's state as an integer signal, updated both by the State setter and by
 * SetSignalMessage events whose name matches. Each instance takes the next value of a static
 * counter, so devices are named Tank1, Tank2 and so on in order of creation.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Caliburn.Micro;
using SignalManagement;

namespace GALLANIX.DalleNix.Model
{
    public class TankStateDevice : ISignalSource,IHandle<SetSignalMessage>
    {
        private static int DeviceIndex;


        private readonly int _deviceIndex;
        private readonly ISignal _tankStateSignal;
        private TankState _state;

        public TankStateDevice(string stateSignalName)
        {
            IoC.Get<IEventAggregator>().Subscribe(this);
            DeviceIndex++;
            // The index must be set before the signal is created, because the signal's device name
            // comes from Name.
            _deviceIndex = DeviceIndex;

            _tankStateSignal = new Signal<int>(Name, stateSignalName);

            IoC.Get<ISignalManager>().RegisterSignalSource(this);
        }

        public IEnumerable<ISignal> GetSignals()
        {
            return new List<ISignal> {_tankStateSignal};
        }

        public TankState State
        {
            get { return _state; }
            set
            {
                _state = value;
                _tankStateSignal.AddValue(_state);
            }
        }


        public string Name { get { return string.Format("Tank{0}", _deviceIndex); } }
     public Task HandleAsync(SetSignalMessage message, CancellationToken cancellationToken)
        {
            // Matches names such as "Tank1:Level". It writes _state directly, so the setter does
            // not add the value a second time.
            if (Name + ":" + _tankStateSignal.Name == message.Name)
            {
                _tankStateSignal.AddValue(message.Value);
                _state = (TankState) message.Value;
            }
            return Task.CompletedTask;
        }
    }
}
