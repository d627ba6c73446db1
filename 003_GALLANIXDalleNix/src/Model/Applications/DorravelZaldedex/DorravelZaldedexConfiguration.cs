/*
 * Holds the device's user configuration and converts it to and from the 64-byte image that the
 * application uploads and programs. The image is fifteen 4-byte fields at offsets 0 to 56,
 * followed by a 4-byte CRC from Stm32CrcCalculator over the first 60 bytes. GetConfiguration
 * serializes the current properties. GetDefaultConfiguration first assigns fixed defaults and then
 * serializes them. SetConfiguration parses the fields back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Text;
using Gallanix.Framework.Xcp.Common;
using System.Runtime.CompilerServices;
using System.Windows;
using GALLANIX.DalleNix.Model.Trinity;

namespace GALLANIX.DalleNix.Model.Applications.DorravelZaldedex
{
    public class DorravelZaldedexConfiguration : ITrinityUserConfiguration
    {
        public uint SerialNumber { get; set; }
        public uint ProductionDate { get; set; }
        public int calOffsetNorm { get; set; }
        public int calOffsetLZV { get; set; }
        public float factorNorm { get; set; }
        public float factorLZV { get; set; }
        public float tkNorm { get; set; }
        public float tkLZV { get; set; }
        public float sLZV { get; set; }
        public uint lLZV { get; set; }
        public float sNorm { get; set; }
        public uint lNorm { get; set; }
        public float factorFern { get; set; }
        public int offsetFern { get; set; }
        public float tkFern { get; set; }

        public byte[] GetCalibration()
        {
            throw new NotImplementedException();
        }

        public void SetCalibration(byte[] data)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Fields are written in the same order and widths that SetConfiguration reads.
        /// System.BitConverter is used, so byte order is that of the host machine; 15 fields × 4
        /// bytes give 60 bytes before the CRC.
        /// </summary>
        public byte[] GetConfiguration()
        {
            List<Byte> data = new List<Byte>();
            Stm32CrcCalculator crcCalculator = new Stm32CrcCalculator();

            data.AddRange(BitConverter.GetBytes(SerialNumber));
            data.AddRange(BitConverter.GetBytes(ProductionDate));
            data.AddRange(BitConverter.GetBytes(calOffsetNorm));
            data.AddRange(BitConverter.GetBytes(calOffsetLZV));
            data.AddRange(BitConverter.GetBytes(factorNorm));
            data.AddRange(BitConverter.GetBytes(factorLZV));
            data.AddRange(BitConverter.GetBytes(tkNorm));
            data.AddRange(BitConverter.GetBytes(tkLZV));
            data.AddRange(BitConverter.GetBytes(sLZV));
            data.AddRange(BitConverter.GetBytes(lLZV));
            data.AddRange(BitConverter.GetBytes(sNorm));
            data.AddRange(BitConverter.GetBytes(lNorm));
            data.AddRange(BitConverter.GetBytes(factorFern));
            data.AddRange(BitConverter.GetBytes(offsetFern));
            data.AddRange(BitConverter.GetBytes(tkFern));

            // The CRC covers bytes 0–59 and is appended last, giving the 64 bytes the download
            // methods program.
            uint crc = crcCalculator.Calculate(data.ToArray());
            data.AddRange(BitConverter.GetBytes(crc));

            return data.ToArray();
        }

        public void SetConfiguration(byte[] data)
        {
            // Input shorter than 64 bytes is ignored, and every property keeps its previous value.
            // Bytes 60–63, where the CRC sits, are not read.
            if (data.Length >= 64)
            {
                SerialNumber = BitConverter.ToUInt32(data, 0);
                ProductionDate = BitConverter.ToUInt32(data, 4);
                
                calOffsetNorm = BitConverter.ToInt32(data, 8);
                calOffsetLZV = BitConverter.ToInt32(data, 12);
                
                factorNorm = BitConverter.ToSingle(data, 16);
                factorLZV = BitConverter.ToSingle(data, 20);

                tkNorm = BitConverter.ToSingle(data, 24);
                tkLZV = BitConverter.ToSingle(data, 28);
               
                sLZV = BitConverter.ToSingle(data, 32);
                // lLZV and lNorm are read as unsigned and the offset fields as signed, matching
                // the property types GetConfiguration writes.
                lLZV = BitConverter.ToUInt32(data, 36);

                sNorm = BitConverter.ToSingle(data, 40);
                lNorm = BitConverter.ToUInt32(data, 44);

                factorFern = BitConverter.ToSingle(data, 48);
                offsetFern = BitConverter.ToInt32(data, 52);

                tkFern = BitConverter.ToSingle(data, 56);
            }
        }

        public byte[] GetDefaultConfiguration()
        {
            List<Byte> data = new List<Byte>();
            Stm32CrcCalculator crcCalculator = new Stm32CrcCalculator();

            // Each assignment inside GetBytes stores the default in the property and passes the
            // same value on. After this call the object holds exactly the defaults it returned.
            data.AddRange(BitConverter.GetBytes(SerialNumber = 0));
            // Encodes the local date as year × 10000 + month × 100 + day, an eight-digit YYYYMMDD
            // number stored as uint.
            data.AddRange(BitConverter.GetBytes(ProductionDate = (uint)(DateTime.Now.Year * 10000 + DateTime.Now.Month * 100 + DateTime.Now.Day)));
            data.AddRange(BitConverter.GetBytes(calOffsetNorm = 0));
            data.AddRange(BitConverter.GetBytes(calOffsetLZV = 4));
            data.AddRange(BitConverter.GetBytes(factorNorm = 1.0f));
            data.AddRange(BitConverter.GetBytes(factorLZV = 1.0f));
            data.AddRange(BitConverter.GetBytes(tkNorm = -0.01557f));
            data.AddRange(BitConverter.GetBytes(tkLZV = 0.00963f));
            data.AddRange(BitConverter.GetBytes(sLZV = -6.859f));
            // The assignment expression has the property's type, uint, so GetBytes writes 4 bytes
            // here even though the literal is an int.
            data.AddRange(BitConverter.GetBytes(lLZV = 1992));
            data.AddRange(BitConverter.GetBytes(sNorm = -7.707f));
            data.AddRange(BitConverter.GetBytes(lNorm = 2023));
            data.AddRange(BitConverter.GetBytes(factorFern = 1.0f));
            data.AddRange(BitConverter.GetBytes(offsetFern = 0));
            data.AddRange(BitConverter.GetBytes(tkFern = 0.0f));

            // Same CRC step as GetConfiguration, so the default image has the same layout and
            // 64-byte length as a normal one.
            uint crc = crcCalculator.Calculate(data.ToArray());
            data.AddRange(BitConverter.GetBytes(crc));

            return data.ToArray();
        }
    }
}
