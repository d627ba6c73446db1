/*
 * Holds a device's calibration and configuration parameters and converts them to and from the byte
 * blocks that SynoliaApplication uploads and programs. Each Get method writes its fields as 4-byte
 * values with System.BitConverter in host byte order. It then appends a CRC from
 * Stm32CrcCalculator over those bytes. Each Set method reads the same offsets back. Calibration is
 * 36 data bytes plus CRC and configuration is 76 plus CRC; the Set methods never check that CRC.
 */
using GALLANIX.DalleNix.Model.Trinity;
using Gallanix.Framework.Xcp.Common;
using System;
using System.Collections.Generic;

namespace GALLANIX.DalleNix.Model.Applications.Synolia
{
    public class SynoliaConfiguration : ITrinityUserConfiguration
    {
        /// <summary>
        /// These occupy calibration bytes 0–7 as unsigned ints.
        /// </summary>
        public uint SerialNumber { get; set; }
        public uint ProductionDate { get; set; }

        /// <summary>
        /// Calibration bytes 8–19 as signed ints, followed by the three factors at bytes 20–31 as
        /// floats.
        /// </summary>
        public int offsetNorm { get; set; }
        public int offsetLZVN { get; set; }
        public int offsetLZVF { get; set; }

        public float factorNorm { get; set; }
        public float factorLZVN { get; set; }
        public float factorLZVF { get; set; }

        /// <summary>
        /// These occupy configuration bytes 0–11. Every configuration field is 4 bytes wide, with
        /// floats and ints mixed. Switching a property between float and int keeps all offsets but
        /// changes how its bits are read.
        /// </summary>
        public float tkNorm { get; set; }
        public float tkLZVN { get; set; }
        public float tkLZVF { get; set; }

        public float sinPhi { get; set; }
        public float cosPhi { get; set; }

        /// <summary>
        /// Configuration bytes 20–35 as ints, in the order distanceA, distanceB, radiusA, radiusB.
        /// </summary>
        public int distanceA { get; set; }
        public int distanceB { get; set; }

        public int radiusA { get; set; }
        public int radiusB { get; set; }

        /// <summary>
        /// Configuration bytes 36–51 as floats.
        /// </summary>
        public float outerRadiusSq { get; set; }
        public float innerRadiusSq { get; set; }
        public float outerDropRadiusSq { get; set; }
        public float innerDropRadiusSq { get; set; }

        /// <summary>
        /// Configuration bytes 52–67, alternating float and int in the order mF, cF, mD, kD.
        /// </summary>
        public float mF { get; set; }
        public int cF { get; set; }
        public float mD { get; set; }
        public int kD { get; set; }

        /// <summary>
        /// Configuration bytes 68–75, the last data before the CRC.
        /// </summary>
        public float fullLineSlope { get; set; }
        public int fullLineOffset { get; set; }

        /// <summary>
        /// Written and read at calibration bytes 32–35, after the factors, exactly like the other
        /// calibration fields.
        /// </summary>
        public int Reserved1 { get; set; }

        /// <summary>
        /// Builds the 40-byte calibration block: nine 4-byte fields (36 bytes) in the order
        /// SetCalibration reads them, then the CRC of those 36 bytes. Moving a line here without
        /// the matching change in SetCalibration shifts every later field.
        /// </summary>
        public byte[] GetCalibration()
        {
            var calData = new List<byte>();

            calData.AddRange(BitConverter.GetBytes(SerialNumber));
            calData.AddRange(BitConverter.GetBytes(ProductionDate));
            calData.AddRange(BitConverter.GetBytes(offsetNorm));
            calData.AddRange(BitConverter.GetBytes(offsetLZVN));
            calData.AddRange(BitConverter.GetBytes(offsetLZVF));
            calData.AddRange(BitConverter.GetBytes(factorNorm));
            calData.AddRange(BitConverter.GetBytes(factorLZVN));
            calData.AddRange(BitConverter.GetBytes(factorLZVF));
            calData.AddRange(BitConverter.GetBytes(Reserved1));

            var calculator = new Stm32CrcCalculator();

            uint crc = calculator.Calculate(calData.ToArray());
            calData.AddRange(BitConverter.GetBytes(crc));

            return calData.ToArray();
        }

        /// <summary>
        /// Builds the 80-byte configuration block: nineteen 4-byte fields at the offsets
        /// SetConfiguration uses, then the CRC of those 76 bytes.
        /// </summary>
        public byte[] GetConfiguration()
        {
            var configData = new List<byte>();

            configData.AddRange(BitConverter.GetBytes(tkNorm));
            configData.AddRange(BitConverter.GetBytes(tkLZVN));
            configData.AddRange(BitConverter.GetBytes(tkLZVF));

            configData.AddRange(BitConverter.GetBytes(sinPhi));
            configData.AddRange(BitConverter.GetBytes(cosPhi));

            configData.AddRange(BitConverter.GetBytes(distanceA));
            configData.AddRange(BitConverter.GetBytes(distanceB));
            configData.AddRange(BitConverter.GetBytes(radiusA));
            configData.AddRange(BitConverter.GetBytes(radiusB));

            configData.AddRange(BitConverter.GetBytes(outerRadiusSq));
            configData.AddRange(BitConverter.GetBytes(innerRadiusSq));
            configData.AddRange(BitConverter.GetBytes(outerDropRadiusSq));
            configData.AddRange(BitConverter.GetBytes(innerDropRadiusSq));

            configData.AddRange(BitConverter.GetBytes(mF));
            configData.AddRange(BitConverter.GetBytes(cF));
            configData.AddRange(BitConverter.GetBytes(mD));
            configData.AddRange(BitConverter.GetBytes(kD));

            configData.AddRange(BitConverter.GetBytes(fullLineSlope));
            configData.AddRange(BitConverter.GetBytes(fullLineOffset));

            var calculator = new Stm32CrcCalculator();

            uint crc = calculator.Calculate(configData.ToArray());
            configData.AddRange(BitConverter.GetBytes(crc));

            return configData.ToArray();
        }

        /// <summary>
        /// Fills the calibration fields from a block laid out as GetCalibration writes it. Input
        /// shorter than 36 bytes is ignored and leaves every field unchanged, and a null array
        /// throws at the length check. Bytes past 35, such as the CRC in the 40 bytes Init uploads,
        /// are neither read nor verified.
        /// </summary>
        public void SetCalibration(byte[] data)
        {
            if (data.Length < 36) return;

            SerialNumber = BitConverter.ToUInt32(data, 0);
            ProductionDate = BitConverter.ToUInt32(data, 4);
            offsetNorm = BitConverter.ToInt32(data, 8);
            offsetLZVN = BitConverter.ToInt32(data, 12);
            offsetLZVF = BitConverter.ToInt32(data, 16);
            factorNorm = BitConverter.ToSingle(data, 20);
            factorLZVN = BitConverter.ToSingle(data, 24);
            factorLZVF = BitConverter.ToSingle(data, 28);
            Reserved1 = BitConverter.ToInt32(data, 32);
        }

        /// <summary>
        /// Input shorter than 76 bytes leaves all configuration fields as they were. Only bytes
        /// 0–75 are read, so the trailing CRC is not checked.
        /// </summary>
        public void SetConfiguration(byte[] data)
        {
            if (data.Length < 76) return;

            tkNorm = BitConverter.ToSingle(data, 0);
            tkLZVN = BitConverter.ToSingle(data, 4);
            tkLZVF = BitConverter.ToSingle(data, 8);
            sinPhi = BitConverter.ToSingle(data, 12);
            cosPhi = BitConverter.ToSingle(data, 16);
            distanceA = BitConverter.ToInt32(data, 20);
            distanceB = BitConverter.ToInt32(data, 24);
            radiusA = BitConverter.ToInt32(data, 28);
            radiusB = BitConverter.ToInt32(data, 32);
            outerRadiusSq = BitConverter.ToSingle(data, 36);
            innerRadiusSq = BitConverter.ToSingle(data, 40);
            outerDropRadiusSq = BitConverter.ToSingle(data, 44);
            innerDropRadiusSq = BitConverter.ToSingle(data, 48);
            mF = BitConverter.ToSingle(data, 52);
            cF = BitConverter.ToInt32(data, 56);
            mD = BitConverter.ToSingle(data, 60);
            kD = BitConverter.ToInt32(data, 64);
            fullLineSlope = BitConverter.ToSingle(data, 68);
            fullLineOffset = BitConverter.ToInt32(data, 72);
        }

        /// <summary>
        /// Serializes a fixed default set in the GetConfiguration layout and assigns each default
        /// to its property along the way. After this call GetConfiguration returns the same 80
        /// bytes. The calibration fields are not changed.
        /// </summary>
        public byte[] GetDefaultConfiguration()
        {
            var configData = new List<byte>();

            configData.AddRange(BitConverter.GetBytes(tkNorm = 0.000f));
            configData.AddRange(BitConverter.GetBytes(tkLZVN = 0.000f));
            configData.AddRange(BitConverter.GetBytes(tkLZVF = -0.45f));

            configData.AddRange(BitConverter.GetBytes(sinPhi = 0.71f));
            configData.AddRange(BitConverter.GetBytes(cosPhi = 0.71f));

            // The int defaults, including negative ones such as -19300, are written as signed
            // 32-bit values. SetConfiguration reads them back with ToInt32, keeping their sign.
            configData.AddRange(BitConverter.GetBytes(distanceA = -19300));
            configData.AddRange(BitConverter.GetBytes(distanceB = -13150));
            configData.AddRange(BitConverter.GetBytes(radiusA = 1775));
            configData.AddRange(BitConverter.GetBytes(radiusB = 805));

            configData.AddRange(BitConverter.GetBytes(outerRadiusSq = 240.0f));
            configData.AddRange(BitConverter.GetBytes(innerRadiusSq = 220.0f));
            configData.AddRange(BitConverter.GetBytes(outerDropRadiusSq = 3327.5f));
            configData.AddRange(BitConverter.GetBytes(innerDropRadiusSq = 2722.5f));

            configData.AddRange(BitConverter.GetBytes(mF = 0.5f));
            configData.AddRange(BitConverter.GetBytes(cF = 0));
            configData.AddRange(BitConverter.GetBytes(mD = 2.0f));
            configData.AddRange(BitConverter.GetBytes(kD = -39000));

            configData.AddRange(BitConverter.GetBytes(fullLineSlope = -2.0f));
            configData.AddRange(BitConverter.GetBytes(fullLineOffset = 3500));

            var calculator = new Stm32CrcCalculator();

            // The CRC is computed over the 76 default bytes only, before it is appended, exactly
            // as in GetConfiguration.
            uint crc = calculator.Calculate(configData.ToArray());
            configData.AddRange(BitConverter.GetBytes(crc));

            return configData.ToArray();
        }
    }
}
