/*
 * A named provider of signals; SignalManager.Signals flattens every registered source's signals.
 */
using System.Collections.Generic;

namespace SignalManagement
{
    public interface ISignalSource
    {
        IEnumerable<ISignal> GetSignals();

        string Name { get; }
    }
}
