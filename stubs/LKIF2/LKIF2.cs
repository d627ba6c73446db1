// Stand-in for Keyence's LKIF2 class (LK-G5000 controller over USB): a simulated controller whose
// calculated output is the distance its head sees (SimulatedDistance, put by a test); before the USB
// connection is opened calls answer RC.ERR_NOT_OPEN and leave the output untouched.
public static class LKIF2
{
    public enum RC
    {
        OK,
        ERR_NOT_OPEN,
    }

    public enum LKIF_REFLECTIONMODE
    {
        LKIF_REFLECTIONMODE_DIFFUSION,
    }

    public struct LKIF_FLOATVALUE_OUT
    {
        public double Value;
    }

    private static bool _open;

    /// <summary>The distance the simulated head measures.</summary>
    public static double SimulatedDistance { get; set; }

    public static RC LKIF2_OpenDeviceUsb()
    {
        _open = true;
        return RC.OK;
    }

    public static RC LKIF2_GetCalcDataSingle(int outNo, ref LKIF_FLOATVALUE_OUT value)
    {
        if (!_open)
            return RC.ERR_NOT_OPEN;
        value.Value = SimulatedDistance;
        return RC.OK;
    }
}
