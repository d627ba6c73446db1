/*
 * Error codes with explicit, non-contiguous numeric values, so each code keeps its number even if
 * members are reordered. NoError is zero, which is the default for an unset field of this type.
 */
namespace LevelSwitch
{
    public enum CalibrationError
    {
        NoError = 0,
        SoftwareVersion = 1,
        NoConnection = 2,
        NoSampledMeasured = 7,
        Current = 8,
        Voltage = 9,
        K1Distance = 10,
        K2Distance = 11,
        L1Distance = 14,
        L2Distance = 15,
        M1Distance = 18,
        M2Distance = 19,

        DaltavexSlopeMinimum = 30,
        DaltavexSlopeMaximum = 31,
        DaltavexOffsetMinimum = 32,
        DaltavexOffsetMaximum = 33,

        CallavikSlopeMinimum = 40,
        CallavikSlopeMaximum = 41,
        CallavikOffsetMinimum = 42,
        CallavikOffsetMaximum = 43
    }
}
