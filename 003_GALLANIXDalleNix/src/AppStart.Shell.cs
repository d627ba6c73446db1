namespace GALLANIX.DalleNix
{
    using GALLANIX.DalleNix.ViewModel;

    public partial class AppStart
    {
        /// <summary>
        /// The one shell; its constructor loads the configurations and the devices they name.
        /// </summary>
        public ShellViewModel CreateShell()
        {
            return new ShellViewModel();
        }
    }
}
