/*
 * Carries a software name, version and build time as plain settable strings.
 */
using Gallanix.Framework.Xcp.Common;
using Gallanix.Framework.Xcp.Protocol;

namespace Gallanix.Framework.Xcp.Devices
{
    public class DeviceInfo
    {
        public string SoftwareName { get; set; }
        public string Version { get; set; }
        public string BuildTime { get; set; }
    }
}
