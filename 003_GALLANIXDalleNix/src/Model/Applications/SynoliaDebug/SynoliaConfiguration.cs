/*
 * Carries 24 calibration and geometry values of four bytes each and serialises them in one fixed
 * order. GetConfiguration writes them back to back as 96 bytes and then appends a
 * Stm32CrcCalculator checksum. SetConfiguration reads the same offsets back.
 * GetDefaultConfiguration builds the same layout from built-in values and also stores each value
 * in its property. If a field is added, removed or retyped, all three methods and the 96-byte
 * length check must change together, or every later offset drifts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Gallanix.Framework.Xcp.Common;
using GALLANIX.DalleNix.Model.Trinity;

namespace GALLANIX.DalleNix.Model.Applications.SynoliaDebug
{
    public partial class SynoliaConfiguration : ITrinityUserConfiguration
    {
        /// <summary>
        /// SerialNumber is at offset 0 of the serialised block. Each uint, int and float here is
        /// four bytes, so every following property sits four bytes after the previous one, in
        /// declaration order.
        /// </summary>
        public uint SerialNumber { get; set; }
        public uint ProductionDate { get; set; }


        public int offsetNorm { get; set; }
        public int offsetLZVN { get; set; }
        public int offsetLZVF { get; set; }
        public float factorNorm { get; set; }
        public float factorLZVN { get; set; }
        public float factorLZVF { get; set; }
        public float tkNorm { get; set; }
        public float tkLZV { get; set; }
        public float sinPhi { get; set; }
        public float cosPhi { get; set; }
        public int distanceA { get; set; }
        public int distanceB { get; set; }
        public int radiusA { get; set; }
        public int radiusB { get; set; }
        public float outerRadiusSq { get; set; }
        public float innerRadiusSq { get; set; }
        public float outerDropRadiusSq { get; set; }
        public float innerDropRadiusSq { get; set; }

        /// <summary>
        /// These four values fill offsets 80, 84, 88 and 92, the end of the 96-byte payload.
        /// </summary>
        public float mF { get; set; }
        public int cF { get; set; }
        public float mD { get; set; }
        public int kD { get; set; }

        public byte[] GetConfiguration()
        {
            var l = new List<byte>();
            l.AddRange(BitConverter.GetBytes(SerialNumber));
            l.AddRange(BitConverter.GetBytes(ProductionDate));
            l.AddRange(BitConverter.GetBytes(offsetNorm));
            l.AddRange(BitConverter.GetBytes(offsetLZVN));
            l.AddRange(BitConverter.GetBytes(offsetLZVF));
            l.AddRange(BitConverter.GetBytes(factorNorm));
            l.AddRange(BitConverter.GetBytes(factorLZVN));
            l.AddRange(BitConverter.GetBytes(factorLZVF));
            l.AddRange(BitConverter.GetBytes(tkNorm));
            l.AddRange(BitConverter.GetBytes(tkLZV));
            l.AddRange(BitConverter.GetBytes(sinPhi));
            l.AddRange(BitConverter.GetBytes(cosPhi));
            l.AddRange(BitConverter.GetBytes(distanceA));
            l.AddRange(BitConverter.GetBytes(distanceB));
            l.AddRange(BitConverter.GetBytes(radiusA));
            l.AddRange(BitConverter.GetBytes(radiusB));
            l.AddRange(BitConverter.GetBytes(outerRadiusSq));
            l.AddRange(BitConverter.GetBytes(innerRadiusSq));
            l.AddRange(BitConverter.GetBytes(outerDropRadiusSq));
            l.AddRange(BitConverter.GetBytes(innerDropRadiusSq));
            l.AddRange(BitConverter.GetBytes(mF));
            l.AddRange(BitConverter.GetBytes(cF));
            l.AddRange(BitConverter.GetBytes(mD));
            l.AddRange(BitConverter.GetBytes(kD));

            // The checksum covers only the payload bytes gathered so far and is appended after
            // them.
            var crcCalc = new Stm32CrcCalculator();
            var crc = crcCalc.Calculate(l.ToArray());
            l.AddRange(BitConverter.GetBytes(crc));
            return l.ToArray();
        }

        public void SetConfiguration(byte[] data)
        {
            // 96 is 24 fields times four bytes. With shorter input, every property keeps its
            // previous value. The checksum that follows the payload is neither read nor compared.
            if (data.Length >= 96)
            {
                SerialNumber = BitConverter.ToUInt32(data, 0);
                ProductionDate = BitConverter.ToUInt32(data, 4);
                offsetNorm = BitConverter.ToInt32(data, 8);
                offsetLZVN = BitConverter.ToInt32(data, 12);
                offsetLZVF = BitConverter.ToInt32(data, 16);
                factorNorm = BitConverter.ToSingle(data, 20);
                factorLZVN = BitConverter.ToSingle(data, 24);
                factorLZVF = BitConverter.ToSingle(data, 28);
                tkNorm = BitConverter.ToSingle(data, 32);
                tkLZV = BitConverter.ToSingle(data, 36);
                sinPhi = BitConverter.ToSingle(data, 40);
                cosPhi = BitConverter.ToSingle(data, 44);
                distanceA = BitConverter.ToInt32(data, 48);
                distanceB = BitConverter.ToInt32(data, 52);
                radiusA = BitConverter.ToInt32(data, 56);
                radiusB = BitConverter.ToInt32(data, 60);
                outerRadiusSq = BitConverter.ToSingle(data, 64);
                innerRadiusSq = BitConverter.ToSingle(data, 68);
                outerDropRadiusSq = BitConverter.ToSingle(data, 72);
                innerDropRadiusSq = BitConverter.ToSingle(data, 76);
                mF = BitConverter.ToSingle(data, 80);
                cF = BitConverter.ToInt32(data, 84);
                mD = BitConverter.ToSingle(data, 88);
                kD = BitConverter.ToInt32(data, 92);
            }

        }

        public byte[] GetDefaultConfiguration()
        {
            var l = new List<byte>();
            l.AddRange(BitConverter.GetBytes(SerialNumber = 0));
            // Encodes the local date as a decimal YYYYMMDD number: the year times 10000, plus the
            // month times 100, plus the day. So month 3 and day 7 add 300 + 7 = 307 to the year
            // part.
            l.AddRange(BitConverter.GetBytes(ProductionDate = (uint)(DateTime.Now.Year * 10000 + DateTime.Now.Month * 100 + DateTime.Now.Day)));
            l.AddRange(BitConverter.GetBytes(offsetNorm = 0));
            l.AddRange(BitConverter.GetBytes(offsetLZVN = 0));
            l.AddRange(BitConverter.GetBytes(offsetLZVF = 0));
            // An assignment expression has the property's type. So literals such as 1 or 110 are
            // written here as four-byte floats, not ints, which keeps the layout that
            // SetConfiguration reads with ToSingle.
            l.AddRange(BitConverter.GetBytes(factorNorm = 1));
            l.AddRange(BitConverter.GetBytes(factorLZVN = 1));
            l.AddRange(BitConverter.GetBytes(factorLZVF = 1));
            l.AddRange(BitConverter.GetBytes(tkNorm = -0.01557f));
            l.AddRange(BitConverter.GetBytes(tkLZV = 0.00963f));
            l.AddRange(BitConverter.GetBytes(sinPhi = 0.71f));
            l.AddRange(BitConverter.GetBytes(cosPhi = 0.71f));
            l.AddRange(BitConverter.GetBytes(distanceA = -19300));
            l.AddRange(BitConverter.GetBytes(distanceB = -13150));
            l.AddRange(BitConverter.GetBytes(radiusA = 1775));
            l.AddRange(BitConverter.GetBytes(radiusB = 805));
            l.AddRange(BitConverter.GetBytes(outerRadiusSq = 110));
            l.AddRange(BitConverter.GetBytes(innerRadiusSq = 90));
            l.AddRange(BitConverter.GetBytes(outerDropRadiusSq = 3327.5f));
            l.AddRange(BitConverter.GetBytes(innerDropRadiusSq = 2722.5f));
            l.AddRange(BitConverter.GetBytes(mF = 0.5f));
            l.AddRange(BitConverter.GetBytes(cF = 0));
            l.AddRange(BitConverter.GetBytes(mD = 2));
            // Stores -39000 as a signed int. Its position at offset 92 matches the last read in
            // SetConfiguration.
            l.AddRange(BitConverter.GetBytes(kD = (0-39000)));

            var crcCalc = new Stm32CrcCalculator();
            var crc = crcCalc.Calculate(l.ToArray());
            l.AddRange(BitConverter.GetBytes(crc));
            return l.ToArray();
        }
    }
}
