/*
 * Holds 46 numeric settings and converts them to and from a fixed binary block for the
 * ITrinityUserConfiguration contract. GetConfiguration and GetDefaultConfiguration write each
 * value as 4 bytes in one fixed order and append a checksum from Stm32CrcCalculator.
 * SetConfiguration reads the same order back from fixed offsets 0 through 180. The write order and
 * the read offsets form one shared layout, so adding, removing or reordering a property means
 * changing all three methods together. GetDefaultConfiguration also overwrites most properties on
 * the instance as it serializes them, and calibration data is not handled at all.
 */
using Gallanix.Framework.Xcp.Common;
using GALLANIX.DalleNix.Model.Trinity;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace GALLANIX.DalleNix.Model.Applications.GARVEDEXLevelSwitchRedesign
{
    /// <summary>
    /// Every property is a 4-byte float, int or uint, so the payload before the checksum is 46 × 4
    /// = 184 bytes, the minimum length SetConfiguration requires.
    /// </summary>
    public class GARVEDEXLevelSwitchRedesignConfiguration: ITrinityUserConfiguration
    {
        /// <summary>
        /// The first nine values are three triples of float, float and int, starting at offsets 0,
        /// 12 and 24; each triple fills 12 bytes.
        /// </summary>
        public float tkCT1006 { get; set; }
        public float slopeCT1006 { get; set; }
        public int offsetCT1006 { get; set; }
        public float tkCT2218 { get; set; }
        public float slopeCT2218 { get; set; }
        public int offsetCT2218 { get; set; }
        public float tkIT { get; set; }
        public float slopeIT { get; set; }
        public int offsetIT { get; set; }
        /// <summary>
        /// From here one block of nine values (uint, uint, float, int, uint, uint, uint, float,
        /// int) repeats for each of four suffixes. Each block is 36 bytes, so the WT1100 block
        /// starts at offset 36, DT1100 at 72, WT1300 at 108 and DT1300 at 144.
        /// </summary>
        public uint ITThreshWT1100 { get; set; }
        public uint ITHystWT1100 { get; set; }
        public float distFactorWT1100 { get; set; }
        public int distOffsetWT1100 { get; set; }
        public uint ITRefWT1100 { get; set; }
        public uint ITMaxWT1100 { get; set; }
        public uint ITMinWT1100 { get; set; }
        public float hystFactorWT1100 { get; set; }
        public int hystOffsetWT1100 { get; set; }
        public uint ITThreshDT1100 { get; set; }
        public uint ITHystDT1100 { get; set; }
        public float distFactorDT1100 { get; set; }
        public int distOffsetDT1100 { get; set; }
        public uint ITRefDT1100 { get; set; }
        public uint ITMaxDT1100 { get; set; }
        public uint ITMinDT1100 { get; set; }
        public float hystFactorDT1100 { get; set; }
        public int hystOffsetDT1100 { get; set; }
        public uint ITThreshWT1300 { get; set; }
        public uint ITHystWT1300 { get; set; }
        public float distFactorWT1300 { get; set; }
        public int distOffsetWT1300 { get; set; }
        public uint ITRefWT1300 { get; set; }
        public uint ITMaxWT1300 { get; set; }
        public uint ITMinWT1300 { get; set; }
        public float hystFactorWT1300 { get; set; }
        public int hystOffsetWT1300 { get; set; }
        public uint ITThreshDT1300 { get; set; }
        public uint ITHystDT1300 { get; set; }
        public float distFactorDT1300 { get; set; }
        public int distOffsetDT1300 { get; set; }
        public uint ITRefDT1300 { get; set; }
        public uint ITMaxDT1300 { get; set; }
        public uint ITMinDT1300 { get; set; }
        public float hystFactorDT1300 { get; set; }
        public int hystOffsetDT1300 { get; set; }
        /// <summary>
        /// Last value before the checksum, at offset 180 (index 45 × 4 bytes).
        /// </summary>
        public uint ServiceMode { get; set; }

        /// <summary>
        /// Both calibration methods throw NotSupportedException, so callers must use only the
        /// configuration methods with this type.
        /// </summary>
        public byte[] GetCalibration()
        {
            throw new NotSupportedException();
        }

        public void SetCalibration(byte[] data)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Builds the 184-byte payload from the current property values, then appends a checksum
        /// computed over exactly those bytes. BitConverter writes in the platform's byte order,
        /// which is the same order SetConfiguration reads with.
        /// </summary>
        public byte[] GetConfiguration()
        {
            List<byte> current = new List<byte>();

            current.AddRange(BitConverter.GetBytes(tkCT1006));
            current.AddRange(BitConverter.GetBytes(slopeCT1006));
            current.AddRange(BitConverter.GetBytes(offsetCT1006));
            current.AddRange(BitConverter.GetBytes(tkCT2218));
            current.AddRange(BitConverter.GetBytes(slopeCT2218));
            current.AddRange(BitConverter.GetBytes(offsetCT2218));
            current.AddRange(BitConverter.GetBytes(tkIT));
            current.AddRange(BitConverter.GetBytes(slopeIT));
            current.AddRange(BitConverter.GetBytes(offsetIT));
            current.AddRange(BitConverter.GetBytes(ITThreshWT1100));
            current.AddRange(BitConverter.GetBytes(ITHystWT1100));
            current.AddRange(BitConverter.GetBytes(distFactorWT1100));
            current.AddRange(BitConverter.GetBytes(distOffsetWT1100));
            current.AddRange(BitConverter.GetBytes(ITRefWT1100));
            current.AddRange(BitConverter.GetBytes(ITMaxWT1100));
            current.AddRange(BitConverter.GetBytes(ITMinWT1100));
            current.AddRange(BitConverter.GetBytes(hystFactorWT1100));
            current.AddRange(BitConverter.GetBytes(hystOffsetWT1100));
            current.AddRange(BitConverter.GetBytes(ITThreshDT1100));
            current.AddRange(BitConverter.GetBytes(ITHystDT1100));
            current.AddRange(BitConverter.GetBytes(distFactorDT1100));
            current.AddRange(BitConverter.GetBytes(distOffsetDT1100));
            current.AddRange(BitConverter.GetBytes(ITRefDT1100));
            current.AddRange(BitConverter.GetBytes(ITMaxDT1100));
            current.AddRange(BitConverter.GetBytes(ITMinDT1100));
            current.AddRange(BitConverter.GetBytes(hystFactorDT1100));
            current.AddRange(BitConverter.GetBytes(hystOffsetDT1100));
            current.AddRange(BitConverter.GetBytes(ITThreshWT1300));
            current.AddRange(BitConverter.GetBytes(ITHystWT1300));
            current.AddRange(BitConverter.GetBytes(distFactorWT1300));
            current.AddRange(BitConverter.GetBytes(distOffsetWT1300));
            current.AddRange(BitConverter.GetBytes(ITRefWT1300));
            current.AddRange(BitConverter.GetBytes(ITMaxWT1300));
            current.AddRange(BitConverter.GetBytes(ITMinWT1300));
            current.AddRange(BitConverter.GetBytes(hystFactorWT1300));
            current.AddRange(BitConverter.GetBytes(hystOffsetWT1300));
            current.AddRange(BitConverter.GetBytes(ITThreshDT1300));
            current.AddRange(BitConverter.GetBytes(ITHystDT1300));
            current.AddRange(BitConverter.GetBytes(distFactorDT1300));
            current.AddRange(BitConverter.GetBytes(distOffsetDT1300));
            current.AddRange(BitConverter.GetBytes(ITRefDT1300));
            current.AddRange(BitConverter.GetBytes(ITMaxDT1300));
            current.AddRange(BitConverter.GetBytes(ITMinDT1300));
            current.AddRange(BitConverter.GetBytes(hystFactorDT1300));
            current.AddRange(BitConverter.GetBytes(hystOffsetDT1300));
            current.AddRange(BitConverter.GetBytes(ServiceMode));

            // The checksum is computed before it is appended, so it covers only the payload and
            // not itself; a reader that checks it must take the first 184 bytes.
            Stm32CrcCalculator crcAppCalc = new Stm32CrcCalculator();
            var appCrcCurr = crcAppCalc.Calculate(current.ToArray());
            current.AddRange(BitConverter.GetBytes(appCrcCurr));

            return current.ToArray();
        }

        /// <summary>
        /// Restores all 46 properties from a buffer laid out as GetConfiguration writes it. A
        /// buffer shorter than 184 bytes leaves every property unchanged and raises no error, and
        /// bytes after offset 183, such as the appended checksum, are ignored.
        /// </summary>
        public void SetConfiguration(byte[] data)
        {
            if (data.Length >= 184)
            {
                // Each offset is the previous one plus 4; for example, ServiceMode is the 46th
                // value, so it sits at 45 × 4 = 180.
                tkCT1006 = BitConverter.ToSingle(data, 0);
                slopeCT1006 = BitConverter.ToSingle(data, 4);
                offsetCT1006 = BitConverter.ToInt32(data, 8);
                tkCT2218 = BitConverter.ToSingle(data, 12);
                slopeCT2218 = BitConverter.ToSingle(data, 16);
                offsetCT2218 = BitConverter.ToInt32(data, 20);
                tkIT = BitConverter.ToSingle(data, 24);
                slopeIT = BitConverter.ToSingle(data, 28);
                offsetIT = BitConverter.ToInt32(data, 32);
                // WT1100 block: offsets 36 to 71, matching the write order in GetConfiguration.
                ITThreshWT1100 = BitConverter.ToUInt32(data, 36);
                ITHystWT1100 = BitConverter.ToUInt32(data, 40);
                distFactorWT1100 = BitConverter.ToSingle(data, 44);
                distOffsetWT1100 = BitConverter.ToInt32(data, 48);
                ITRefWT1100 = BitConverter.ToUInt32(data, 52);
                ITMaxWT1100 = BitConverter.ToUInt32(data, 56);
                ITMinWT1100 = BitConverter.ToUInt32(data, 60);
                hystFactorWT1100 = BitConverter.ToSingle(data, 64);
                hystOffsetWT1100 = BitConverter.ToInt32(data, 68);
                // DT1100 block: offsets 72 to 107.
                ITThreshDT1100 = BitConverter.ToUInt32(data, 72);
                ITHystDT1100 = BitConverter.ToUInt32(data, 76);
                distFactorDT1100 = BitConverter.ToSingle(data, 80);
                distOffsetDT1100 = BitConverter.ToInt32(data, 84);
                ITRefDT1100 = BitConverter.ToUInt32(data, 88);
                ITMaxDT1100 = BitConverter.ToUInt32(data, 92);
                ITMinDT1100 = BitConverter.ToUInt32(data, 96);
                hystFactorDT1100 = BitConverter.ToSingle(data, 100);
                hystOffsetDT1100 = BitConverter.ToInt32(data, 104);
                // WT1300 block: offsets 108 to 143.
                ITThreshWT1300 = BitConverter.ToUInt32(data, 108);
                ITHystWT1300 = BitConverter.ToUInt32(data, 112);
                distFactorWT1300 = BitConverter.ToSingle(data, 116);
                distOffsetWT1300 = BitConverter.ToInt32(data, 120);
                ITRefWT1300 = BitConverter.ToUInt32(data, 124);
                ITMaxWT1300 = BitConverter.ToUInt32(data, 128);
                ITMinWT1300 = BitConverter.ToUInt32(data, 132);
                hystFactorWT1300 = BitConverter.ToSingle(data, 136);
                hystOffsetWT1300 = BitConverter.ToInt32(data, 140);
                // DT1300 block: offsets 144 to 179.
                ITThreshDT1300 = BitConverter.ToUInt32(data, 144);
                ITHystDT1300 = BitConverter.ToUInt32(data, 148);
                distFactorDT1300 = BitConverter.ToSingle(data, 152);
                distOffsetDT1300 = BitConverter.ToInt32(data, 156);
                ITRefDT1300 = BitConverter.ToUInt32(data, 160);
                ITMaxDT1300 = BitConverter.ToUInt32(data, 164);
                ITMinDT1300 = BitConverter.ToUInt32(data, 168);
                hystFactorDT1300 = BitConverter.ToSingle(data, 172);
                hystOffsetDT1300 = BitConverter.ToInt32(data, 176);
                ServiceMode = BitConverter.ToUInt32(data, 180);
            }
        }

        /// <summary>
        /// Produces the same layout as GetConfiguration but assigns the defaults inside each
        /// GetBytes call, so calling it also changes the instance, and a later GetConfiguration
        /// returns the same bytes. Only values written with an assignment are reset. The three
        /// slope properties and the three CT/IT offset properties keep whatever they held and are
        /// serialized as they are.
        /// </summary>
        public byte[] GetDefaultConfiguration()
        {
            List<byte> current = new List<byte>();

            // The assignment expression yields the assigned value, so 0.0f is both stored in
            // tkCT1006 and serialized.
            current.AddRange(BitConverter.GetBytes(tkCT1006  = 0.0f));
            // No assignment here: the current slopeCT1006 value, which is zero on a fresh
            // instance, goes into the default block.
            current.AddRange(BitConverter.GetBytes(slopeCT1006));
            current.AddRange(BitConverter.GetBytes(offsetCT1006));
            current.AddRange(BitConverter.GetBytes(tkCT2218 = -0.563f));
            current.AddRange(BitConverter.GetBytes(slopeCT2218));
            current.AddRange(BitConverter.GetBytes(offsetCT2218));
            current.AddRange(BitConverter.GetBytes(tkIT = 2.365f));
            current.AddRange(BitConverter.GetBytes(slopeIT));
            current.AddRange(BitConverter.GetBytes(offsetIT));
            // Example of one block's defaults: threshold 19600 with hysteresis 20, reference and
            // minimum both 19600, and maximum 20200.
            current.AddRange(BitConverter.GetBytes(ITThreshWT1100 = 19600));
            current.AddRange(BitConverter.GetBytes(ITHystWT1100 = 20));
            current.AddRange(BitConverter.GetBytes(distFactorWT1100 = 0.067f));
            current.AddRange(BitConverter.GetBytes(distOffsetWT1100 = 1520));
            current.AddRange(BitConverter.GetBytes(ITRefWT1100 = 19600));
            current.AddRange(BitConverter.GetBytes(ITMaxWT1100 = 20200));
            current.AddRange(BitConverter.GetBytes(ITMinWT1100 = 19600));
            current.AddRange(BitConverter.GetBytes(hystFactorWT1100 = 0.000f));
            current.AddRange(BitConverter.GetBytes(hystOffsetWT1100 = 5));
            current.AddRange(BitConverter.GetBytes(ITThreshDT1100 = 19800));
            current.AddRange(BitConverter.GetBytes(ITHystDT1100 = 20));
            current.AddRange(BitConverter.GetBytes(distFactorDT1100 = 0.000f));
            current.AddRange(BitConverter.GetBytes(distOffsetDT1100 = 1200));
            current.AddRange(BitConverter.GetBytes(ITRefDT1100 = 19800));
            current.AddRange(BitConverter.GetBytes(ITMaxDT1100 = 20200));
            current.AddRange(BitConverter.GetBytes(ITMinDT1100 = 19800));
            current.AddRange(BitConverter.GetBytes(hystFactorDT1100 = 0.000f));
            current.AddRange(BitConverter.GetBytes(hystOffsetDT1100 = 5));
            current.AddRange(BitConverter.GetBytes(ITThreshWT1300 = 19900));
            current.AddRange(BitConverter.GetBytes(ITHystWT1300 = 20));
            current.AddRange(BitConverter.GetBytes(distFactorWT1300 = 0f));
            current.AddRange(BitConverter.GetBytes(distOffsetWT1300 = 1150));
            current.AddRange(BitConverter.GetBytes(ITRefWT1300 = 19900));
            current.AddRange(BitConverter.GetBytes(ITMaxWT1300 = 20200));
            current.AddRange(BitConverter.GetBytes(ITMinWT1300 = 19900));
            current.AddRange(BitConverter.GetBytes(hystFactorWT1300 = 0.000f));
            current.AddRange(BitConverter.GetBytes(hystOffsetWT1300 = 3));
            current.AddRange(BitConverter.GetBytes(ITThreshDT1300 = 20000));
            current.AddRange(BitConverter.GetBytes(ITHystDT1300 = 20));
            current.AddRange(BitConverter.GetBytes(distFactorDT1300 = 0.030f));
            current.AddRange(BitConverter.GetBytes(distOffsetDT1300 = 1650));
            current.AddRange(BitConverter.GetBytes(ITRefDT1300 = 20000));
            current.AddRange(BitConverter.GetBytes(ITMaxDT1300 = 22000));
            current.AddRange(BitConverter.GetBytes(ITMinDT1300 = 20000));
            current.AddRange(BitConverter.GetBytes(hystFactorDT1300 = 0.000f));
            current.AddRange(BitConverter.GetBytes(hystOffsetDT1300 = 5));
            // The literal 0 is assigned to a uint property, so the expression is a uint and still
            // serializes to 4 bytes.
            current.AddRange(BitConverter.GetBytes(ServiceMode = 0));

            // Same checksum step as in GetConfiguration, computed over the 184 default bytes.
            Stm32CrcCalculator crcAppCalc = new Stm32CrcCalculator();
            var appCrcCurr = crcAppCalc.Calculate(current.ToArray());
            current.AddRange(BitConverter.GetBytes(appCrcCurr));


            return current.ToArray();
        }
    }
}
