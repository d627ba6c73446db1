namespace GALLANIX.DalleNix.ViewModel
{
    /// <summary>
    /// Tank state of the Dalrivik visualization; published on its STATE signal as the integer.
    /// </summary>
    public enum DalrivikState
    {
        Undefined,
        NoTank,
        EmptyTank,
        FullTank
    }

    /// <summary>
    /// Tank state of the Torrito visualization.
    /// </summary>
    public enum TorritoState
    {
        NoTank,
        EmptyTank,
        LevelOverLowerThreshold,
        LevelOverUpperThreshold,
        FullTank
    }
}
