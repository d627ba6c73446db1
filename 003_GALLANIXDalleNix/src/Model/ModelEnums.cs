namespace GALLANIX.DalleNix.Model
{
    /// <summary>State of the tank reported by a TankStateDevice (its signal carries the number).</summary>
    public enum TankState
    {
        Undefined,
        NoTank,
        EmptyTank,
        FullTank,
        Biofilm
    }

    /// <summary>State byte of a sensor's user application (DaltavexSensor.LoadUserApplication reads it).</summary>
    public enum UserApplicationState : byte
    {
        Inactive,
        Init,
        WaitForTrigger,
        Running,
        Finished
    }

    /// <summary>Callavik measurement mode byte (CallavikRawDataLogger downloads it).</summary>
    public enum CallavikMeasurementMode : byte
    {
        Sequential,
        Parallel
    }

    /// <summary>
    /// Byte 0 of a scan-list DAQ packet (DuotecSensor): the entry's measurement type, numbered as
    /// TrinitySensor reads the same byte (0 capacitive, 1 Callavik, 2 Cortec).
    /// </summary>
    public enum ListType : byte
    {
        Duotec = 0,
        Callavik = 1,
        Cortec = 2
    }

    public enum BradavelReceiveState
    {
        WaitForHeader1,
        WaitForHeader2,
        WaitForLength,
        WaitForData,
        Reset
    }

    public enum DorravelZaldedexCommunicationState
    {
        Init,
        Polling,
        Timeout
    }
}
