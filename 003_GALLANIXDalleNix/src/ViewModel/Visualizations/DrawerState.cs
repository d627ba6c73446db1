namespace GALLANIX.DalleNix.ViewModel.Visualizations
{
    /// <summary>
    /// Fill state of a TwinDos drawer.
    /// </summary>
    public enum DrawerState
    {
        NA,
        Empty,
        HalfFull,
        Full
    }
}
