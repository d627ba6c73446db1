using Gallanix.Framework.Xcp.Common;
using GALLANIX.DalleNix.Model.Trinity;
using System.Collections.Generic;
using System;

namespace GALLANIX.DalleNix.Model.Applications.Selnobex
{
    /// <summary>
    /// User configuration for the selnobex sensor.
    /// </summary>
    public class SelnobexConfiguration : ITrinityUserConfiguration
    {
        /// <summary>
        /// Serial number.
        /// </summary>
        public uint SerialNumber { get; set; }
        /// <summary>
        /// Production date.
        /// </summary>
        public uint ProductionDate { get; set; }
        /// <summary>
        /// No load voltage offset.
        /// </summary>
        public int offsetNorm { get; set; }
        /// <summary>
        /// No load voltage offset.
        /// </summary>
        public int offsetLZV { get; set; }
        /// <summary>
        /// No load voltage factor
        /// </summary>
        public float factorNorm { get; set; }
        /// <summary>
        /// No load voltage factor
        /// </summary>
        public float factorLZV { get; set; }
        /// <summary>
        /// Temperature compensation
        /// </summary>
        public float tkNorm { get; set; }
        /// <summary>
        /// Temperature compensation
        /// </summary>
        public float tkLZV { get; set; }
        /// <summary>
        /// Velrora angle quadrant.
        /// </summary>
        public float sinPhi { get; set; }
        /// <summary>
        /// Velrora angle quadrant.
        /// </summary>
        public float cosPhi { get; set; }
        /// <summary>
        /// Velrora distance.
        /// </summary>
        public int distanceA { get; set; }
        /// <summary>
        /// Velrora distance.
        /// </summary>
        public int distanceB { get; set; }
        /// <summary>
        /// Velrora radius.
        /// </summary>
        public int radiusA { get; set; }
        /// <summary>
        /// Velrora radius.
        /// </summary>
        public int radiusB { get; set; }
        /// <summary>
        /// Velrora outer radius squared.
        /// </summary>
        public float outerRadiusSq { get; set; }
        /// <summary>
        /// Velrora inner radius squared.
        /// </summary>
        public float innerRadiusSq { get; set; }
        /// <summary>
        /// Humidity factor.
        /// </summary>
        public float mF { get; set; }
        /// <summary>
        /// Humidity offset.
        /// </summary>
        public int cF { get; set; }

        /// <summary>
        /// Get user calibration.
        /// </summary>
        /// <returns>Calibration in bytes.</returns>
        public byte[] GetCalibration()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Set user calibration.
        /// </summary>
        /// <param name="data">Calibration in bytes.</param>
        public void SetCalibration(byte[] data)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Get user configuration.
        /// </summary>
        /// <returns>Configuration in bytes.</returns>
        public byte[] GetConfiguration()
        {
            // Byte layout: 18 fields of 4 bytes each, at offset index times 4, in the order
            // SetConfiguration reads them. Changing the order or a property's type breaks the
            // round trip.
            List<byte> config = new List<byte>();
            // BitConverter writes in host byte order, which is little-endian on the machines .NET
            // Framework runs on.
            config.AddRange(BitConverter.GetBytes(SerialNumber));
            config.AddRange(BitConverter.GetBytes(ProductionDate));
            config.AddRange(BitConverter.GetBytes(offsetNorm));    // Configuration 2
            config.AddRange(BitConverter.GetBytes(offsetLZV));     // Configuration 3
            config.AddRange(BitConverter.GetBytes(factorNorm));    // Configuration 4
            config.AddRange(BitConverter.GetBytes(factorLZV));     // Configuration 5
            config.AddRange(BitConverter.GetBytes(tkNorm));        // Configuration 6
            config.AddRange(BitConverter.GetBytes(tkLZV));         // Configuration 7
            config.AddRange(BitConverter.GetBytes(sinPhi));        // Configuration 8
            config.AddRange(BitConverter.GetBytes(cosPhi));        // Configuration 9
            config.AddRange(BitConverter.GetBytes(distanceA));     // Configuration 10
            config.AddRange(BitConverter.GetBytes(distanceB));     // Configuration 11
            config.AddRange(BitConverter.GetBytes(radiusA));       // Configuration 12
            config.AddRange(BitConverter.GetBytes(radiusB));       // Configuration 13
            config.AddRange(BitConverter.GetBytes(outerRadiusSq)); // Configuration 14
            config.AddRange(BitConverter.GetBytes(innerRadiusSq)); // Configuration 15
            config.AddRange(BitConverter.GetBytes(mF));            // Configuration 16
            config.AddRange(BitConverter.GetBytes(cF));            // Configuration 17

            // The CRC covers the 72 payload bytes and is appended last, giving 76 bytes in total.
            Stm32CrcCalculator stm32crc = new Stm32CrcCalculator();
            uint myCRC = stm32crc.Calculate(config.ToArray());
            config.AddRange(BitConverter.GetBytes(myCRC));
            return config.ToArray();
        }

        /// <summary>
        /// Set user configuration.
        /// </summary>
        /// <param name="data">Configuration in bytes.</param>
        public void SetConfiguration(byte[] data)
        {
            // 72 is 18 fields times 4 bytes. Input with or without the trailing CRC is accepted,
            // and the CRC is not read. Shorter input leaves every property unchanged and raises no
            // error.
            if (data.Length >= 72)
            {
                // Offsets follow GetConfiguration's write order, so any field moved there must
                // move here too.
                SerialNumber  = BitConverter.ToUInt32(data, 0);
                ProductionDate = BitConverter.ToUInt32(data, 4);
                offsetNorm = BitConverter.ToInt32(data, 8);
                offsetLZV = BitConverter.ToInt32(data, 12);
                factorNorm = BitConverter.ToSingle(data, 16);
                factorLZV = BitConverter.ToSingle(data, 20);
                tkNorm = BitConverter.ToSingle(data, 24);
                tkLZV = BitConverter.ToSingle(data, 28);
                sinPhi = BitConverter.ToSingle(data, 32);
                cosPhi = BitConverter.ToSingle(data, 36);
                distanceA = BitConverter.ToInt32(data, 40);
                distanceB = BitConverter.ToInt32(data, 44);
                radiusA = BitConverter.ToInt32(data, 48);
                radiusB = BitConverter.ToInt32(data, 52);
                outerRadiusSq = BitConverter.ToSingle(data, 56);
                innerRadiusSq = BitConverter.ToSingle(data, 60);
                mF = BitConverter.ToSingle(data, 64);
                cF = BitConverter.ToInt32(data, 68);
            }
        }

        /// <summary>
        /// Get default user configuration.
        /// </summary>
        /// <returns></returns>
        public byte[] GetDefaultConfiguration()
        {
            List<byte> config = new List<byte>();
            // Each assignment inside GetBytes also sets the property. After this call the object
            // holds the defaults, not what was last read from the device.
            config.AddRange(BitConverter.GetBytes(SerialNumber = 0));
            uint prodDate;
            // Production date comes from the local clock as year*10000 + month*100 + day, an
            // eight-digit decimal in YYYYMMDD form.
            config.AddRange(BitConverter.GetBytes(prodDate = ProductionDate = (uint)(DateTime.Now.Year * 10000 + DateTime.Now.Month * 100 + DateTime.Now.Day)));  // Configuration 1, Production Date
            // The assignment expression has the property's type, so each field still takes exactly
            // 4 bytes and the layout matches GetConfiguration.
            config.AddRange(BitConverter.GetBytes(offsetNorm = 0));    // Configuration 2
            config.AddRange(BitConverter.GetBytes(offsetLZV = 0));     // Configuration 3
            config.AddRange(BitConverter.GetBytes(factorNorm = 1.0f));    // Configuration 4
            config.AddRange(BitConverter.GetBytes(factorLZV = 1.0f));     // Configuration 5
            config.AddRange(BitConverter.GetBytes(tkNorm = -0.01557f));        // Configuration 6
            config.AddRange(BitConverter.GetBytes(tkLZV = 0.00963f));         // Configuration 7
            config.AddRange(BitConverter.GetBytes(sinPhi = 0.71f));        // Configuration 8
            config.AddRange(BitConverter.GetBytes(cosPhi = 0.71f));        // Configuration 9
            config.AddRange(BitConverter.GetBytes(distanceA = -19300));     // Configuration 10
            config.AddRange(BitConverter.GetBytes(distanceB = -13150));     // Configuration 11
            config.AddRange(BitConverter.GetBytes(radiusA = 1775));       // Configuration 12
            config.AddRange(BitConverter.GetBytes(radiusB = 805));       // Configuration 13
            config.AddRange(BitConverter.GetBytes(outerRadiusSq = 110.0f)); // Configuration 14
            config.AddRange(BitConverter.GetBytes(innerRadiusSq = 90.0f)); // Configuration 15
            config.AddRange(BitConverter.GetBytes(mF = 0.5f));            // Configuration 16
            config.AddRange(BitConverter.GetBytes(cF = 0));            // Configuration 17

            // The CRC is computed only after all defaults are appended, so it covers the same 72
            // bytes as in GetConfiguration.
            Stm32CrcCalculator stm32crc = new Stm32CrcCalculator();
            uint myCRC = stm32crc.Calculate(config.ToArray());
            config.AddRange(BitConverter.GetBytes(myCRC));
            return config.ToArray();
        }
    }
}
