/*
 * Holds a parameter block as 46 four-byte properties and converts between them and a byte array.
 * GetConfiguration writes the properties in declaration order, 184 bytes in all, and appends a CRC
 * calculated over those bytes. SetConfiguration reads the same offsets back.
 * GetDefaultConfiguration builds the same layout from fixed defaults and also assigns those
 * defaults to the properties. Every conversion uses System.BitConverter, so each value is stored
 * in the host's byte order.
 */
using Gallanix.Framework.Xcp.Common;
using GALLANIX.DalleNix.Model.Trinity;
using System;
using System.Collections.Generic;

namespace GALLANIX.DalleNix.Model.Applications.Melnolor
{
    /// <summary>
    /// Declaration order is the byte layout. Moving or retyping a property shifts every later
    /// offset, and GetConfiguration, SetConfiguration and GetDefaultConfiguration then have to be
    /// changed together.
    /// </summary>
    public class MelnolorConfiguration : ITrinityUserConfiguration
    {
        #region AllDefParam
        /// <summary>
        /// The first three groups each hold a float, a float and an int. These nine fields fill
        /// offsets 0 to 35.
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

        //WT1100
        public uint ITThreshWT1100 { get; set; }
        /// <summary>
        /// The WT1100 group, together with the threshold above it, is nine fields at offsets 36 to
        /// 71. The DT1100, WT1300 and DT1300 groups repeat the same type pattern at 72, 108 and
        /// 144.
        /// </summary>
        public uint ITHystWT1100 { get; set; }
        public float distFactorWT1100 { get; set; }
        public int distOffsetWT1100 { get; set; }
        public uint ITRefWT1100 { get; set; }
        public uint ITMaxWT1100 { get; set; }
        public uint ITMinWT1100 { get; set; }
        public float hystFactorWT1100 { get; set; }
        public int hystOffsetWT1100 { get; set; }

        //DT1100
        public uint ITThreshDT1100 { get; set; }
        public uint ITHystDT1100 { get; set; }
        public float distFactorDT1100 { get; set; }
        public int distOffsetDT1100 { get; set; }
        public uint ITRefDT1100 { get; set; }
        public uint ITMaxDT1100 { get; set; }
        public uint ITMinDT1100 { get; set; }
        public float hystFactorDT1100 { get; set; }
        public int hystOffsetDT1100 { get; set; }

        //WT1300
        public uint ITThreshWT1300 { get; set; }
        public uint ITHystWT1300 { get; set; }
        public float distFactorWT1300 { get; set; }
        public int distOffsetWT1300 { get; set; }
        public uint ITRefWT1300 { get; set; }
        public uint ITMaxWT1300 { get; set; }
        public uint ITMinWT1300 { get; set; }
        public float hystFactorWT1300 { get; set; }
        public int hystOffsetWT1300 { get; set; }

        //DT1300
        public uint ITThreshDT1300 { get; set; }
        public uint ITHystDT1300 { get; set; }
        public float distFactorDT1300 { get; set; }
        public int distOffsetDT1300 { get; set; }
        public uint ITRefDT1300 { get; set; }
        public uint ITMaxDT1300 { get; set; }
        public uint ITMinDT1300 { get; set; }
        public float hystFactorDT1300 { get; set; }
        public int hystOffsetDT1300 { get; set; }

        //service
        public uint ServiceMode { get; set; }
        #endregion

        /// <summary>
        /// Calibration data is not handled by this type, and both calibration accessors throw
        /// NotSupportedException.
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
        /// Each BitConverter.GetBytes overload used here produces 4 bytes for a float, int or uint,
        /// so the payload is 46 × 4 = 184 bytes before the CRC is appended.
        /// </summary>
        public byte[] GetConfiguration()
        {
            List<byte> data = new List<byte>();
            data.AddRange(BitConverter.GetBytes(tkCT1006));
            data.AddRange(BitConverter.GetBytes(slopeCT1006));
            data.AddRange(BitConverter.GetBytes(offsetCT1006));

            data.AddRange(BitConverter.GetBytes(tkCT2218));
            data.AddRange(BitConverter.GetBytes(slopeCT2218));
            data.AddRange(BitConverter.GetBytes(offsetCT2218));

            data.AddRange(BitConverter.GetBytes(tkIT));
            data.AddRange(BitConverter.GetBytes(slopeIT));
            data.AddRange(BitConverter.GetBytes(offsetIT));

            // The WT1100 group starts at offset 36, which is where SetConfiguration reads
            // ITThreshWT1100.
            data.AddRange(BitConverter.GetBytes(ITThreshWT1100));
            data.AddRange(BitConverter.GetBytes(ITHystWT1100));
            data.AddRange(BitConverter.GetBytes(distFactorWT1100));
            data.AddRange(BitConverter.GetBytes(distOffsetWT1100));
            data.AddRange(BitConverter.GetBytes(ITRefWT1100));
            data.AddRange(BitConverter.GetBytes(ITMaxWT1100));
            data.AddRange(BitConverter.GetBytes(ITMinWT1100));
            data.AddRange(BitConverter.GetBytes(hystFactorWT1100));
            data.AddRange(BitConverter.GetBytes(hystOffsetWT1100));

            // The DT1100 group starts at offset 72.
            data.AddRange(BitConverter.GetBytes(ITThreshDT1100));
            data.AddRange(BitConverter.GetBytes(ITHystDT1100));
            data.AddRange(BitConverter.GetBytes(distFactorDT1100));
            data.AddRange(BitConverter.GetBytes(distOffsetDT1100));
            data.AddRange(BitConverter.GetBytes(ITRefDT1100));
            data.AddRange(BitConverter.GetBytes(ITMaxDT1100));
            data.AddRange(BitConverter.GetBytes(ITMinDT1100));
            data.AddRange(BitConverter.GetBytes(hystFactorDT1100));
            data.AddRange(BitConverter.GetBytes(hystOffsetDT1100));

            // The WT1300 group starts at offset 108.
            data.AddRange(BitConverter.GetBytes(ITThreshWT1300));
            data.AddRange(BitConverter.GetBytes(ITHystWT1300));
            data.AddRange(BitConverter.GetBytes(distFactorWT1300));
            data.AddRange(BitConverter.GetBytes(distOffsetWT1300));
            data.AddRange(BitConverter.GetBytes(ITRefWT1300));
            data.AddRange(BitConverter.GetBytes(ITMaxWT1300));
            data.AddRange(BitConverter.GetBytes(ITMinWT1300));
            data.AddRange(BitConverter.GetBytes(hystFactorWT1300));
            data.AddRange(BitConverter.GetBytes(hystOffsetWT1300));

            // The DT1300 group starts at offset 144.
            data.AddRange(BitConverter.GetBytes(ITThreshDT1300));
            data.AddRange(BitConverter.GetBytes(ITHystDT1300));
            data.AddRange(BitConverter.GetBytes(distFactorDT1300));
            data.AddRange(BitConverter.GetBytes(distOffsetDT1300));
            data.AddRange(BitConverter.GetBytes(ITRefDT1300));
            data.AddRange(BitConverter.GetBytes(ITMaxDT1300));
            data.AddRange(BitConverter.GetBytes(ITMinDT1300));
            data.AddRange(BitConverter.GetBytes(hystFactorDT1300));
            data.AddRange(BitConverter.GetBytes(hystOffsetDT1300));

            // ServiceMode occupies offsets 180 to 183 and ends the 184-byte payload.
            data.AddRange(BitConverter.GetBytes(ServiceMode));

            // The CRC covers only the bytes added so far. It has to be calculated after the last
            // field and appended at the end.
            var crcCalculator = new Stm32CrcCalculator();
            var crc = crcCalculator.Calculate(data.ToArray());
            data.AddRange(BitConverter.GetBytes(crc));

            return data.ToArray();
        }

        /// <summary>
        /// Input shorter than 184 bytes leaves every property unchanged without any error. Init
        /// passes 192 bytes, and anything from offset 184 on, including a trailing CRC, is not
        /// read. A null array throws NullReferenceException when Length is read.
        /// </summary>
        public void SetConfiguration(byte[] data)
        {
            if (data.Length >= 184)
            {
                // These offsets mirror the order of GetConfiguration. Each value starts 4 bytes
                // after the one before it.
                tkCT1006 = BitConverter.ToSingle(data, 0);
                slopeCT1006 = BitConverter.ToSingle(data, 4);
                offsetCT1006 = BitConverter.ToInt32(data, 8);

                tkCT2218 = BitConverter.ToSingle(data, 12);
                slopeCT2218 = BitConverter.ToSingle(data, 16);
                offsetCT2218 = BitConverter.ToInt32(data, 20);

                tkIT = BitConverter.ToSingle(data, 24);
                slopeIT = BitConverter.ToSingle(data, 28);
                offsetIT = BitConverter.ToInt32(data, 32);

                // The WT1100 group is read from offsets 36 to 71.
                ITThreshWT1100 = BitConverter.ToUInt32(data, 36);
                ITHystWT1100 = BitConverter.ToUInt32(data, 40);
                distFactorWT1100 = BitConverter.ToSingle(data, 44);
                distOffsetWT1100 = BitConverter.ToInt32(data, 48);
                ITRefWT1100 = BitConverter.ToUInt32(data, 52);
                ITMaxWT1100 = BitConverter.ToUInt32(data, 56);
                ITMinWT1100 = BitConverter.ToUInt32(data, 60);
                hystFactorWT1100 = BitConverter.ToSingle(data, 64);
                hystOffsetWT1100 = BitConverter.ToInt32(data, 68);

                // The DT1100 group is read from offsets 72 to 107.
                ITThreshDT1100 = BitConverter.ToUInt32(data, 72);
                ITHystDT1100 = BitConverter.ToUInt32(data, 76);
                distFactorDT1100 = BitConverter.ToSingle(data, 80);
                distOffsetDT1100 = BitConverter.ToInt32(data, 84);
                ITRefDT1100 = BitConverter.ToUInt32(data, 88);
                ITMaxDT1100 = BitConverter.ToUInt32(data, 92);
                ITMinDT1100 = BitConverter.ToUInt32(data, 96);
                hystFactorDT1100 = BitConverter.ToSingle(data, 100);
                hystOffsetDT1100 = BitConverter.ToInt32(data, 104);

                // The WT1300 group is read from offsets 108 to 143.
                ITThreshWT1300 = BitConverter.ToUInt32(data, 108);
                ITHystWT1300 = BitConverter.ToUInt32(data, 112);
                distFactorWT1300 = BitConverter.ToSingle(data, 116);
                distOffsetWT1300 = BitConverter.ToInt32(data, 120);
                ITRefWT1300 = BitConverter.ToUInt32(data, 124);
                ITMaxWT1300 = BitConverter.ToUInt32(data, 128);
                ITMinWT1300 = BitConverter.ToUInt32(data, 132);
                hystFactorWT1300 = BitConverter.ToSingle(data, 136);
                hystOffsetWT1300 = BitConverter.ToInt32(data, 140);

                // The DT1300 group is read from offsets 144 to 179.
                ITThreshDT1300 = BitConverter.ToUInt32(data, 144);
                ITHystDT1300 = BitConverter.ToUInt32(data, 148);
                distFactorDT1300 = BitConverter.ToSingle(data, 152);
                distOffsetDT1300 = BitConverter.ToInt32(data, 156);
                ITRefDT1300 = BitConverter.ToUInt32(data, 160);
                ITMaxDT1300 = BitConverter.ToUInt32(data, 164);
                ITMinDT1300 = BitConverter.ToUInt32(data, 168);
                hystFactorDT1300 = BitConverter.ToSingle(data, 172);
                hystOffsetDT1300 = BitConverter.ToInt32(data, 176);
                // This is the last value read. It takes bytes 180 to 183, which is why the length
                // check is 184.
                ServiceMode = BitConverter.ToUInt32(data, 180);
            }


        }

        /// <summary>
        /// Each `property = value` expression stores the default and also passes it to GetBytes.
        /// Calling this method therefore replaces those properties on the object, not just in the
        /// returned bytes. The layout and the appended CRC are the same as in GetConfiguration.
        /// </summary>
        public byte[] GetDefaultConfiguration()
        {
            List<byte> data = new List<byte>();

            ///####################################################################
            /// <remarks> Daltavex Default Parameter</remarks>
            data.AddRange(BitConverter.GetBytes(tkCT1006 = 0));
            // slopeCT1006 and offsetCT1006 are not assigned here, so their current values are
            // written. The same applies to the slope and offset of the CT2218 and IT groups.
            data.AddRange(BitConverter.GetBytes(slopeCT1006));
            data.AddRange(BitConverter.GetBytes(offsetCT1006));

            // An assignment expression has the type of the property. GetBytes therefore receives
            // the float -0.563f, and the property keeps that value after the call returns.
            data.AddRange(BitConverter.GetBytes(tkCT2218 = -0.563f));
            data.AddRange(BitConverter.GetBytes(slopeCT2218));
            data.AddRange(BitConverter.GetBytes(offsetCT2218));
            ///####################################################################

            ///####################################################################
            /// <remarks> Callavik Default Parameter</remarks>
            data.AddRange(BitConverter.GetBytes(tkIT = 2.365f));
            // As in the first two groups, only the tk value gets a default. slopeIT and offsetIT
            // are serialized as they currently stand.
            data.AddRange(BitConverter.GetBytes(slopeIT));
            data.AddRange(BitConverter.GetBytes(offsetIT));
            ///####################################################################

            ///####################################################################
            /// <remarks> Default Parameter </remarks>

            data.AddRange(BitConverter.GetBytes(ITThreshWT1100 = 19600));
            // In each default group the threshold, reference and minimum share one value, and the
            // hysteresis is 20. For WT1100 that value is 19600 with a maximum of 20200. The other
            // groups use 19800 and 20200, 19650 and 19950, and 19450 and 19600.
            data.AddRange(BitConverter.GetBytes(ITHystWT1100 = 20));
            data.AddRange(BitConverter.GetBytes(distFactorWT1100 = 0.067f));
            data.AddRange(BitConverter.GetBytes(distOffsetWT1100 = 1520));
            data.AddRange(BitConverter.GetBytes(ITRefWT1100 = 19600));
            data.AddRange(BitConverter.GetBytes(ITMaxWT1100 = 20200));
            data.AddRange(BitConverter.GetBytes(ITMinWT1100 = 19600));
            // The literal 0 is converted to the float property, so the float overload of GetBytes
            // is chosen and 4 bytes are still written. The overload follows the property type, not
            // the literal.
            data.AddRange(BitConverter.GetBytes(hystFactorWT1100 = 0));
            data.AddRange(BitConverter.GetBytes(hystOffsetWT1100 = 5));

            data.AddRange(BitConverter.GetBytes(ITThreshDT1100 = 19800));
            data.AddRange(BitConverter.GetBytes(ITHystDT1100 = 20));
            // distFactorDT1100 is set to 0, unlike WT1100 (0.067f) and DT1300 (0.03f). The
            // distance offsets in the four groups are 1520, 1200, 1500 and 1600.
            data.AddRange(BitConverter.GetBytes(distFactorDT1100 = 0));
            data.AddRange(BitConverter.GetBytes(distOffsetDT1100 = 1200));
            data.AddRange(BitConverter.GetBytes(ITRefDT1100 = 19800));
            data.AddRange(BitConverter.GetBytes(ITMaxDT1100 = 20200));
            data.AddRange(BitConverter.GetBytes(ITMinDT1100 = 19800));
            data.AddRange(BitConverter.GetBytes(hystFactorDT1100 = 0));
            data.AddRange(BitConverter.GetBytes(hystOffsetDT1100 = 5));

            data.AddRange(BitConverter.GetBytes(ITThreshWT1300 = 19650));
            data.AddRange(BitConverter.GetBytes(ITHystWT1300 = 20));
            data.AddRange(BitConverter.GetBytes(distFactorWT1300 = 0));
            data.AddRange(BitConverter.GetBytes(distOffsetWT1300 = 1500));
            data.AddRange(BitConverter.GetBytes(ITRefWT1300 = 19650));
            data.AddRange(BitConverter.GetBytes(ITMaxWT1300 = 19950));
            data.AddRange(BitConverter.GetBytes(ITMinWT1300 = 19650));
            data.AddRange(BitConverter.GetBytes(hystFactorWT1300 = 0));
            // WT1300 uses a hysteresis offset of 3, and the other three groups use 5.
            data.AddRange(BitConverter.GetBytes(hystOffsetWT1300 = 3));

            data.AddRange(BitConverter.GetBytes(ITThreshDT1300 = 19450));
            data.AddRange(BitConverter.GetBytes(ITHystDT1300 = 20));
            data.AddRange(BitConverter.GetBytes(distFactorDT1300 = 0.03f));
            data.AddRange(BitConverter.GetBytes(distOffsetDT1300 = 1600));
            data.AddRange(BitConverter.GetBytes(ITRefDT1300 = 19450));
            data.AddRange(BitConverter.GetBytes(ITMaxDT1300 = 19600));
            data.AddRange(BitConverter.GetBytes(ITMinDT1300 = 19450));
            data.AddRange(BitConverter.GetBytes(hystFactorDT1300 = 0));
            data.AddRange(BitConverter.GetBytes(hystOffsetDT1300 = 5));

            data.AddRange(BitConverter.GetBytes(ServiceMode = 0));
            ///####################################################################

            var crcCalculator = new Stm32CrcCalculator();
            // As in GetConfiguration, the CRC is calculated over the 184 payload bytes and
            // appended after ServiceMode.
            var crc = crcCalculator.Calculate(data.ToArray());
            data.AddRange(BitConverter.GetBytes(crc));

            return data.ToArray();
        }
    }
}
