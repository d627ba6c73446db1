using SignalManagement;

namespace GALLANIX.DalleNix.Model.Trinity
{
    /// <summary>
    /// A user application running on a Trinity sensor (Trinity.ApplicationFactory creates it by name;
    /// TrinitySensor and TrinitySensorDebug drive it).
    /// </summary>
    public interface ITrinityApplication : ISignalSource
    {
        ITrinityUserConfiguration UserConfiguration { get; }
        ITrinityUserConfiguration ExtendedParameter { get; }
        void Init();
        void SetupDaqMeasurement();
        void ProcessDAQData(byte sys, byte scan, byte[] data);
        void ProcessMeasurementData(byte[] data);
        void Poll();
        void DownloadUserConfiguration();
        void DownloadCalibration();
        void DownloadDefaultConfiguration();
        void DownloadExtendedParameter();
    }

    /// <summary>The configuration block of a Trinity application as bytes, read from and written to the sensor.</summary>
    public interface ITrinityUserConfiguration
    {
        byte[] GetConfiguration();
        void SetConfiguration(byte[] data);
        byte[] GetDefaultConfiguration();
        byte[] GetCalibration();
        void SetCalibration(byte[] data);
    }

    /// <summary>Computes the key for the XCP seed (unlock before the application's Init).</summary>
    public interface ISeedAndKeyCalculator
    {
        uint Calculate(uint seed);
    }
}
