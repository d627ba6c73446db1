using System;

namespace UniversalRobots
{
    /// <summary>
    /// Configuration settings for the Universal Robot
    /// </summary>
    public class RobotConfiguration
    {
        /// <summary>
        /// Parsed with IPAddress.Parse, so this must be a literal address; RobotIpAddress may be a
        /// host name.
        /// </summary>
        public String HostIpAddress { get; set; }
        public String RobotIpAddress { get; set; }
        /// <summary>
        /// Actuation range for minimum position.
        /// </summary>
        public Int32 MinimumPosition { get; set; }
        /// <summary>
        /// Actuation range for maximum position
        /// </summary>
        public Int32 MaximumPosition { get; set; }
        /// <summary>
        /// Sampling interval in milliseconds
        /// </summary>
        public Int32 SamplingInterval { get; set; }
    }
}
