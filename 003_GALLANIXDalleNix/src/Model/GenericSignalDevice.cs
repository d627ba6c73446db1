/*
 * Exposes a named set of integer signals fed by messages rather than hardware. The constructor
 * builds one signal per given name, subscribes to the event aggregator and registers with the
 * signal manager. HandleAsync then stores a message value in each signal whose device-qualified
 * name matches.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Caliburn.Micro;
using SignalManagement;

namespace GALLANIX.DalleNix.Model
{
    public class GenericSignalDevice : ISignalSource, Caliburn.Micro.IHandle<SetSignalMessage>
    
    {
        public string Name { get; private set; }
        private readonly List<ISignal> _signals;

        public GenericSignalDevice(string deviceName, List<string> names)
        {
            Name = deviceName;

            _signals = new List<ISignal>();
            Caliburn.Micro.IoC.Get<IEventAggregator>().Subscribe(this);
            foreach (var name in names)
            {
                _signals.Add(new Signal<int>(Name, name));
            }
            Caliburn.Micro.IoC.Get<ISignalManager>().RegisterSignalSource(this);
        }

        public IEnumerable<ISignal> GetSignals()
        {
            return _signals;
        }

        public Task HandleAsync(SetSignalMessage message, CancellationToken cancellationToken)
        {
            foreach (var signal in _signals)
            {
                // Matching needs the full "device:signal" form; for device Pump and a signal named
                // Speed, the message name must be "Pump:Speed". A bare signal name matches
                // nothing, and duplicate names all receive the value.
                if ((Name + ":" + signal.Name) == message.Name)
                {
                    signal.AddValue(message.Value);
                }
            }
            return Task.CompletedTask;
        }
    }
}
