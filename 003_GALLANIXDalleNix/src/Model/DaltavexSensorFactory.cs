/*
 * Identifies the sensor behind an XCP connection by reading its 16-byte, NUL-trimmed name at
 * address 0. It returns the sensor class whose name prefix matches, or null when none matches, so
 * callers must check for null. The checks run in order, and the first matching prefix wins.
 */
using Gallanix.Framework.Xcp.Protocol;
using Caliburn.Micro;
using GALLANIX.DalleNix.Model;
using Gallanix.Equipment;
using Gallanix.Logging;
using System;
using System.Linq;
using System.Text;




namespace GALLANIX.DalleNix.Model
{
    public static class DaltavexSensorFactory
    {

        public static IDaltavexSensor Create(XcpProtocol xcp)
        {
            //get sensor name
            xcp.SetMta(0, 0xFF);
            var data = xcp.Upload(16);
            var name = Encoding.ASCII.GetString(data.Take(16).ToArray()).TrimEnd('\0');
            //get software version
            data = xcp.Upload(4);
            var swVersion = new SoftwareVersion();
            swVersion.Major = data[0];
            swVersion.Minor = data[1];
            swVersion.Revision = xcp.BitConverter.ToUInt16(data.Skip(2).Take(2).ToArray(), 0);
            // The match is by prefix, so any name that begins with these characters, followed by
            // more text, still selects this class.
            if (name.StartsWith("STM8S-CBASE"))
            {
                return new DaltavexSensor(xcp);
            }
            if (name.StartsWith("DUOTEC"))
            {
                return new DuotecSensor(xcp);
            }
            if (name.StartsWith("TRINITY"))
            {
                return new TrinitySensor(xcp);
            }
            return null;
        }
    }
}
