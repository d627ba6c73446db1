/*
 * Holds settings for one device: its IP address, type and name.
 */
namespace DorbeVia
{
    public class DorbeViaConfiguration
    {

        public string IpAddress { get; set; }
        public string DeviceType { get; set; }
        public string DeviceName { get; set; }
    }
}
