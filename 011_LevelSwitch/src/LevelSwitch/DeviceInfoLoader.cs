/*
 * Reads a device's version, build time and software name over XCP. Each identification request
 * returns a length, and the uploads that follow fetch that many bytes, so the uploads must
 * directly follow their request. The raw bytes are then formatted into a DeviceInfo.
 */
using System.Collections.Generic;
using Gallanix.Framework.Xcp.Protocol;
using Gallanix.Framework.Xcp.Devices;
using System;
using System.Text;

namespace LevelSwitch
{
    public class DeviceInfoLoader
    {
        private readonly XcpProtocol _protocol;

        public DeviceInfoLoader(XcpProtocol protocol)
        {
            _protocol = protocol;
        }

        public DeviceInfo Load()
        {
            var info = new DeviceInfo();

            // get version
            var len = _protocol.GetIdentification(128);
            // The version is read in one upload, and the formatting below needs at least 4 bytes.
            var versionData = _protocol.Upload((byte)len);

            // get build time
            len = _protocol.GetIdentification(129);
            var buildTimeData = new List<byte>();
            var curLen = 0;
            while (curLen < len)
            {
                // Reads in chunks of at most 4 bytes per upload; for example, a length of 10 is
                // read as 4, 4 and 2.
                int nextLen = len - curLen;
                if (nextLen > 4)
                {
                    nextLen = 4;
                }
                buildTimeData.AddRange(_protocol.Upload((byte)nextLen));
                curLen += nextLen;
            }

            // get software name
            len = _protocol.GetIdentification(0);
            var softwareNameData = new List<byte>();
            curLen = 0;
            while (curLen < len)
            {
                int nextLen = len - curLen;
                if (nextLen > 4)
                {
                    nextLen = 4;
                }
                softwareNameData.AddRange(_protocol.Upload((byte)nextLen));
                curLen += nextLen;
            }

            info.SoftwareName = Encoding.ASCII.GetString(softwareNameData.ToArray()).Trim('\0');
            // Byte 3 and byte 2 give the first two parts, and bytes 0-1 form a UInt16 for the
            // third. On a little-endian machine, 05 00 02 01 gives "1.2.5".
            info.Version = String.Format("{0}.{1}.{2}", versionData[3], versionData[2], BitConverter.ToUInt16(versionData, 0));
            info.BuildTime = Encoding.ASCII.GetString(buildTimeData.ToArray()).Trim('\0');

            return info;
        }
    }
}
