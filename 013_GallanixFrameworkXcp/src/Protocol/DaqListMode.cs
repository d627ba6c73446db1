namespace Gallanix.Framework.Xcp.Protocol
{
    /// <summary>
    /// The mode byte of SET_DAQ_LIST_MODE: bit 0 alternating, bit 1 direction (set: stimulation),
    /// bit 4 timestamp, bit 5 PID off. The callers name the same bits several ways; each name has
    /// the bit its words say, names of plain DAQ have none.
    /// </summary>
    public enum DaqListMode : byte
    {
        DAQ = 0x00,
        Recv = DAQ,
        Cyclic = DAQ,
        Start = DAQ,
        StartStopSynchronousDataTransfer = DAQ,
        Alternating = 0x01,
        Direction = 0x02,
        Stimulation = Direction,
        RunningIndicatorStimulation = Direction,
        DaqP = Direction,
        Timestamp = 0x10,
        TIMESTAMP = Timestamp,
        DaqListModeTimestamp = Timestamp,
        Pid = 0x20,
        SbroadcastAllowDTOsWithoutIdentificationField = Pid
    }
}
