/*
 * Builds one CalculatedSignal per definition under the device name "Calculated", passing the
 * definition's source, expression and update rate. The constructor registers the device with the
 * signal manager, so constructing it is enough to expose the signals.
 */
using System.Collections.Generic;
using System.Linq;
using Caliburn.Micro;
using SignalManagement;

namespace GALLANIX.DalleNix.Model
{
    public class CalculatedSignalDevice : ISignalSource
    {
        public string Name { get { return "Calculated"; } }

        private readonly List<CalculatedSignal> _signals = new List<CalculatedSignal>();
        public CalculatedSignalDevice(CalculatedSignalDefinitions definitions)
        {
            //setup signals from configuration
            foreach (var d in definitions)
            {
                var signal = new CalculatedSignal(Name, d.Name, d.SignalSource, d.Expression) { UpdateRate = d.UpdateRate };
                _signals.Add(signal);
            }
            IoC.Get<ISignalManager>().RegisterSignalSource(this);
        }

        #region ISignalSource implementation
        public IEnumerable<ISignal> GetSignals()
        {
            // Returns the internal list itself, not a copy.
            return _signals;
        }
        #endregion

    }
}
