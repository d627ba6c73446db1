namespace Gallanix.Measurement.Model
{
    /// <summary>
    /// Low nibble of a scan list entry's first byte (ScanListParser, ScanListEntryBuilder), numbered
    /// as the type byte of the scan DAQ packets (TrinitySensor: 0 capacitive, 1 Callavik, 2 Cortec).
    /// Daltavex is the capacitive measurement; Capacitive and Duotec are the names other callers use for it.
    /// </summary>
    public enum MeasurementType : byte
    {
        Daltavex = 0,
        Capacitive = Daltavex,
        Duotec = Daltavex,
        Callavik = 1,
        Cortec = 2
    }

    /// <summary>High nibble of a scan list entry's first byte.</summary>
    public enum FilterLength : byte
    {
        Off = 0,
        Length2 = 1,
        Length4 = 2,
        Length8 = 3,
        Length16 = 4,
        Length32 = 5,
        Length64 = 6,
        Length128 = 7
    }

    /// <summary>Function of one dynamic channel: four bits per channel.</summary>
    public enum DynamicFunction : byte
    {
        Off = 0,
        Sense = 1,
        Shield = 2,
        Ground = 3,
        Transmit = 4,
        Receive = 5
    }

    /// <summary>Function of one static channel: two bits per channel.</summary>
    public enum StaticFunction : byte
    {
        Off = 0,
        Low = 1,
        High = 2,
        Shield = 3
    }

    /// <summary>
    /// Step mode of a Daltavex entry, in the order of DaltavexOptionsViewModel.StepModes
    /// ("Fixed", "Dynamic", "SoftLink", "HardLink"); Fix and Disabled are the names other callers use for Fixed.
    /// </summary>
    public enum StepMode : byte
    {
        Fixed = 0,
        Fix = Fixed,
        Disabled = Fixed,
        Dynamic = 1,
        LinkSoft = 2,
        LinkHard = 3
    }

    public enum DacMode : byte
    {
        Off = 0,
        On = 1,
        Step = 2,
        Calibrated = 3
    }

    public enum TimingMode : byte
    {
        Normal = 0,
        Short = 1,
        Long = 2,
        Extended = 3
    }

    /// <summary>Measurement of one entry of the Daltavex scan list.</summary>
    public enum DaltavexType : byte
    {
        Off = 0,
        Daltavex1 = 1,
        Daltavex2Diff = 2,
        TransferTimeShort = 3,
        TransferTimeLong = 4
    }
}
