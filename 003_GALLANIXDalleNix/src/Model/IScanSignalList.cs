using System.Collections.Generic;
using SignalManagement;

namespace GALLANIX.DalleNix.Model
{
    /// <summary>The signals of one scan list entry (ScanSignalList2, ScanSignalListCallavik, CortecScan).</summary>
    public interface IScanSignalList
    {
        IEnumerable<ISignal> GetSignals();
        void CreateSignals();
    }
}
