using System;

namespace SignalManagement
{
    /// <summary>
    /// Signals of this type are block signals that are exported to disk in a seperate file (one per sample) instead of making a large logfile.
    /// </summary>
    public interface IBlockSignal : ISignal
    {
        /// <summary>
        /// The index of the block should be increased for every block that is being made available
        /// </summary>
        int Index { get; set; }
    }
}
