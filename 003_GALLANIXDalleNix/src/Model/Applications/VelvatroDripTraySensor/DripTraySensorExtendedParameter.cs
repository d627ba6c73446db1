/*
 * Packs serial number, production date, material number and supplier identifier into a 24-byte
 * image and reads them back from one. Bytes 0–3 hold the serial number, 4–7 the production date,
 * 8–15 the material number and 16–23 the supplier identifier, all in the machine's byte order via
 * System.BitConverter.
 */
namespace GALLANIX.DalleNix.Model.Applications.VelvatroDripTraySensor
{
    using GALLANIX.DalleNix.Model.Trinity;
    using System;
    using System.Collections.Generic;

    public class DripTraySensorExtendedParameter : ITrinityUserConfiguration
    {
        public uint SerialNumber { get; set; }

        public uint ProductionDate { get; set; }

        public ulong MaterialNumber { get; set; }

        public ulong SupplierIdentifier { get; set; }

        public byte[] GetCalibration()
        {
            throw new NotImplementedException();
        }

        public void SetCalibration(byte[] data)
        {
            throw new NotImplementedException();
        }

        public byte[] GetConfiguration()
        {
            List<byte> bytes = new List<byte>();
            bytes.AddRange(BitConverter.GetBytes(this.SerialNumber));
            bytes.AddRange(BitConverter.GetBytes(this.ProductionDate));
            bytes.AddRange(BitConverter.GetBytes(this.MaterialNumber));
            bytes.AddRange(BitConverter.GetBytes(this.SupplierIdentifier));
            return bytes.ToArray();
        }

        public void SetConfiguration(byte[] data)
        {
            // Arrays shorter than 24 bytes are ignored without error, and all four properties keep
            // their previous values. Bytes beyond 24 are ignored.
            if (data.Length >= 24)
            {
                this.SerialNumber = BitConverter.ToUInt32(data, 0);
                this.ProductionDate = BitConverter.ToUInt32(data, 4);
                this.MaterialNumber = BitConverter.ToUInt64(data, 8);
                this.SupplierIdentifier = BitConverter.ToUInt64(data, 16);
            }
        }

        /// <summary>
        /// Each assignment inside GetBytes also sets the property, so calling this method
        /// overwrites the current values as a side effect.
        /// </summary>
        public byte[] GetDefaultConfiguration()
        {
            List<byte> bytes = new List<byte>();
            bytes.AddRange(BitConverter.GetBytes(this.SerialNumber = 10000));
            // Encodes today's local date as YYYYMMDD digits: year×10000 + month×100 + day.
            // DateTime.Now is read three times, so a call exactly at midnight could mix two days.
            bytes.AddRange(BitConverter.GetBytes(this.ProductionDate = (uint)(DateTime.Now.Year * 10000 + DateTime.Now.Month * 100 + DateTime.Now.Day)));
            bytes.AddRange(BitConverter.GetBytes(this.MaterialNumber = 8001172535));
            bytes.AddRange(BitConverter.GetBytes(this.SupplierIdentifier = 381404));
            return bytes.ToArray();
        }
    }
}
