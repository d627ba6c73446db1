namespace GALLANIX.DalleNix.ViewModel
{
    /// <summary>
    /// The program's main window.
    /// </summary>
    public interface IShellViewModel
    {
    }
}
