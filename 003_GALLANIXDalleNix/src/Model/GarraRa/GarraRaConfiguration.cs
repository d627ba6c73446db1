using Gallanix.Framework.Xcp.Common;

namespace GALLANIX.DalleNix.Model.GarraRa
{
    /// <summary>
    /// Identity block of a GarraRa sensor at address 0x10, laid out as JalsaRa's: serial number
    /// (UInt32), then the production date as the decimal digits YYYYMMDD (UInt32).
    /// </summary>
    public class GarraRaConfiguration
    {
        public uint SerialNumber { get; set; }
        public string ProductionDate { get; set; }

        public static GarraRaConfiguration FromByteArray(byte[] data, IBitConverter bitConverter)
        {
            return new GarraRaConfiguration
            {
                SerialNumber = bitConverter.ToUInt32(data, 0),
                ProductionDate = bitConverter.ToUInt32(data, 4).ToString()
            };
        }
    }
}
