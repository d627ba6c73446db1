using SignalManagement;

namespace GALLANIX.DalleNix.Model
{
    /// <summary>
    /// A capacitive sensor over XCP as the shell and the sensor view models drive it
    /// (DaltavexSensor, DuotecSensor, TrinitySensor, TrinitySensorDebug; DaltavexSensorFactory picks one).
    /// </summary>
    public interface IDaltavexSensor : ISignalSource
    {
        string Connection { get; }
        uint SerialNumber { get; set; }
        uint ProductionDate { get; set; }
        string SoftwareName { get; }
        string SoftwareVersionString { get; }
        bool DaqRunning { get; }
        void Init();
        void Deinit();
        void Activate();
        void Deactivate();
        void SetupRawDataMeasurement();
        void SetupUserMeasurement();
        void StartDaq();
        void StartUserDaq();
        void StopDaq();
        void DownloadGeneralInfo();
    }
}
