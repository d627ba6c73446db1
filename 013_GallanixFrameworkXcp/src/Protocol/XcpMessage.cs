/*
 * Carries a text message with current and full progress counts.
 */
using System;

namespace Gallanix.Framework.Xcp.Protocol
{
    public class XCPMessage
    {
        public string Message { get; set; }

        public int Progress { get; set; }

        public int FullProgress { get; set; }
    }
}
