namespace GALLANIX.DalleNix.ViewModel.Testbenches
{
    /// <summary>
    /// What a pipetting test step does with its Parameter.
    /// </summary>
    public enum CommandType
    {
        Move,
        Dose,
        Wait
    }
}
