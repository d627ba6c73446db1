namespace GALLANIX.DalleNix.ViewModel
{
    /// <summary>
    /// A device view that the shell's refresh timer updates while it is the selected device.
    /// </summary>
    public interface ILiveUpdateable
    {
        void Update();
    }
}
