using System.Collections.Generic;

namespace GALLANIX.DalleNix.ViewModel.Devices
{
    /// <summary>
    /// A sensor tile that the TCP command server (RegisteredFunctions) drives by its display name.
    /// </summary>
    public interface IServerViewModel
    {
        string Name { get; }
        void StartMeasurement();
        void StopMeasurement();
        Dictionary<string, string> ReadConfiguration();
    }
}
