namespace Gallanix.Framework.Xcp.Protocol
{
    /// <summary>
    /// The mode byte of START_STOP_SYNCH (and START_STOP_DAQ_LIST).
    /// </summary>
    public enum DaqStartStopMode : byte
    {
        StopAll = 0x00,
        Stop = StopAll,
        StartSelected = 0x01,
        Start = StartSelected,
        StopSelected = 0x02
    }
}
