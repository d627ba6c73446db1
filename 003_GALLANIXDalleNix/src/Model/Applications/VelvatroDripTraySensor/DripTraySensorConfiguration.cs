/*
 * Holds the sensor's user configuration as editable properties and converts it to and from the
 * device's flat byte image. ProductSerie selects one of two layouts. F0 is 84 bytes of fields plus
 * a 4-byte CRC. G0 adds two 16-bit fields, then a CRC and four 0xFF bytes, 96 bytes in all.
 * SetConfiguration parses an uploaded image into the properties, and GetConfiguration serializes
 * the current values. GetDefaultConfiguration assigns the defaults to the properties and
 * serializes them in the same pass.
 */
using System;
using System.Collections.Generic;
using Caliburn.Micro;
using Gallanix.Framework.Xcp.Common;
using GALLANIX.DalleNix.Model.Trinity;

namespace GALLANIX.DalleNix.Model.Applications.VelvatroDripTraySensor
{
    /// <summary>
    /// Only calOffsetNorm and factorNorm raise property-change notifications through the Screen
    /// base. Setting any other property, including during SetConfiguration, raises none.
    /// </summary>
    public class DripTraySensorConfiguration : Screen, ITrinityUserConfiguration
    {
        /// <summary>
        /// Must be set before any conversion. Any value other than F0 or G0 makes GetConfiguration
        /// return an empty array and SetConfiguration change nothing. It leaves
        /// GetDefaultConfiguration with only a CRC computed over no bytes.
        /// </summary>
        public ProductSerie ProductSerie { get; set; }

        private int _calOffsetNorm;

        /// <summary>
        /// Raises a notification on every set, even when the value is unchanged.
        /// </summary>
        public int calOffsetNorm
        {
            get => _calOffsetNorm;
            set
            {
                _calOffsetNorm = value;
                NotifyOfPropertyChange(() => calOffsetNorm);
            }
        }

        public int calOffsetLZV { get; set; }

        private float _factorNorm;

        public float factorNorm
        {
            get => _factorNorm;
            set
            {
                _factorNorm = value;
                NotifyOfPropertyChange(() => factorNorm);
            }
        }

        public float factorLZV { get; set; }
        public float tkNorm { get; set; }
        public float tkLZV { get; set; }

        public float slopeLZV { get; set; }

        public int offsetLZV { get; set; }
        public float slopeNorm { get; set; }

        public int offsetNorm { get; set; }

        public float factorFern { get; set; }

        public int offsetFern { get; set; }
        public float tkFern { get; set; }

        /// <summary>
        /// HeightOfFull through DebounceThresholdStatus occupy offsets 52–79 as 4-byte ints in both
        /// layouts.
        /// </summary>
        public int HeightOfFull { get; set; }

        public int HeightOfOverFull { get; set; }

        public int OffsetCorrection { get; set; }

        public int LinearisationFactor { get; set; }

        public int DataRefreshRate { get; set; }

        public int DebounceDripTrayState { get; set; }

        public int DebounceThresholdStatus { get; set; }

        /// <summary>
        /// The four flags take one byte each, at offsets 80–83.
        /// </summary>
        public bool NotifyOnChangeOperationMode { get; set; }
        public bool NotifyOnChangeDripTrayState { get; set; }
        public bool NotifyOnChangeThresholdState { get; set; }
        public bool NotifyOnChangeErrorState { get; set; }
        /// <summary>
        /// These two exist only in the G0 layout, 2 bytes each at offsets 84 and 86; F0 neither
        /// reads nor writes them.
        /// </summary>
        public ushort NotificationTargetAddress { get; set; }
        public ushort ResponseMode { get; set; }

        public byte[] GetCalibration()
        {
            throw new NotImplementedException();
        }

        public void SetCalibration(byte[] data)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Writes the properties in a fixed order with the platform BitConverter, so int and float
        /// take 4 bytes, bool 1 byte and ushort 2 bytes. The order must stay in step with the
        /// offsets SetConfiguration reads.
        /// </summary>
        public byte[] GetConfiguration()
        {
            var m = new List<byte>();
            var calculator = new Stm32CrcCalculator();

            if (ProductSerie == ProductSerie.F0)
            {
                // The F0 image holds twenty 4-byte values at offsets 0–79 and four flag bytes at
                // 80–83. The CRC over those 84 bytes follows at 84–87, for 88 bytes in total.
                m.AddRange(BitConverter.GetBytes(calOffsetNorm));
                m.AddRange(BitConverter.GetBytes(calOffsetLZV));
                m.AddRange(BitConverter.GetBytes(factorNorm));
                m.AddRange(BitConverter.GetBytes(factorLZV));
                m.AddRange(BitConverter.GetBytes(tkNorm));
                m.AddRange(BitConverter.GetBytes(tkLZV));
                m.AddRange(BitConverter.GetBytes(slopeLZV));
                m.AddRange(BitConverter.GetBytes(offsetLZV));
                m.AddRange(BitConverter.GetBytes(slopeNorm));
                m.AddRange(BitConverter.GetBytes(offsetNorm));
                m.AddRange(BitConverter.GetBytes(factorFern));
                m.AddRange(BitConverter.GetBytes(offsetFern));
                m.AddRange(BitConverter.GetBytes(tkFern));
                m.AddRange(BitConverter.GetBytes(HeightOfFull));
                m.AddRange(BitConverter.GetBytes(HeightOfOverFull));
                m.AddRange(BitConverter.GetBytes(OffsetCorrection));
                m.AddRange(BitConverter.GetBytes(LinearisationFactor));
                m.AddRange(BitConverter.GetBytes(DataRefreshRate));
                m.AddRange(BitConverter.GetBytes(DebounceDripTrayState));
                m.AddRange(BitConverter.GetBytes(DebounceThresholdStatus));
                m.AddRange(BitConverter.GetBytes(NotifyOnChangeOperationMode));
                m.AddRange(BitConverter.GetBytes(NotifyOnChangeDripTrayState));
                m.AddRange(BitConverter.GetBytes(NotifyOnChangeThresholdState));
                m.AddRange(BitConverter.GetBytes(NotifyOnChangeErrorState));

                // The CRC covers every byte added so far and is appended as a 4-byte uint.
                // Reordering or resizing any field changes its input.
                var crc = calculator.Calculate(m.ToArray());
                m.AddRange(BitConverter.GetBytes(crc));
            }
            else if (ProductSerie == ProductSerie.G0)
            {
                // G0 repeats the F0 fields at the same offsets and adds two ushorts at 84 and 86.
                // The CRC therefore covers 88 bytes and sits at 88–91.
                m.AddRange(BitConverter.GetBytes(calOffsetNorm));
                m.AddRange(BitConverter.GetBytes(calOffsetLZV));
                m.AddRange(BitConverter.GetBytes(factorNorm));
                m.AddRange(BitConverter.GetBytes(factorLZV));
                m.AddRange(BitConverter.GetBytes(tkNorm));
                m.AddRange(BitConverter.GetBytes(tkLZV));
                m.AddRange(BitConverter.GetBytes(slopeLZV));
                m.AddRange(BitConverter.GetBytes(offsetLZV));
                m.AddRange(BitConverter.GetBytes(slopeNorm));
                m.AddRange(BitConverter.GetBytes(offsetNorm));
                m.AddRange(BitConverter.GetBytes(factorFern));
                m.AddRange(BitConverter.GetBytes(offsetFern));
                m.AddRange(BitConverter.GetBytes(tkFern));
                m.AddRange(BitConverter.GetBytes(HeightOfFull));
                m.AddRange(BitConverter.GetBytes(HeightOfOverFull));
                m.AddRange(BitConverter.GetBytes(OffsetCorrection));
                m.AddRange(BitConverter.GetBytes(LinearisationFactor));
                m.AddRange(BitConverter.GetBytes(DataRefreshRate));
                m.AddRange(BitConverter.GetBytes(DebounceDripTrayState));
                m.AddRange(BitConverter.GetBytes(DebounceThresholdStatus));
                m.AddRange(BitConverter.GetBytes(NotifyOnChangeOperationMode));
                m.AddRange(BitConverter.GetBytes(NotifyOnChangeDripTrayState));
                m.AddRange(BitConverter.GetBytes(NotifyOnChangeThresholdState));
                m.AddRange(BitConverter.GetBytes(NotifyOnChangeErrorState));
                m.AddRange(BitConverter.GetBytes(NotificationTargetAddress));
                m.AddRange(BitConverter.GetBytes(ResponseMode));

                var crc = calculator.Calculate(m.ToArray());
                m.AddRange(BitConverter.GetBytes(crc));
                m.AddRange(BitConverter.GetBytes(0xFFFFFFFF)); // crc confirmation bytes
            }

            // A G0 result is 96 bytes, the same amount Init uploads in three 32-byte reads.
            return m.ToArray();
        }

        public void SetConfiguration(byte[] data)
        {
            // Parsing runs only when at least 64 bytes arrive; otherwise every property keeps its
            // previous value. The offsets mirror GetConfiguration, and the trailing CRC and
            // confirmation bytes are not read.
            if (data.Length >= 64)
            {
                if (ProductSerie == ProductSerie.F0)
                {
                    calOffsetNorm = BitConverter.ToInt32(data, 0);
                    calOffsetLZV = BitConverter.ToInt32(data, 4);
                    factorNorm = BitConverter.ToSingle(data, 8);
                    factorLZV = BitConverter.ToSingle(data, 12);
                    tkNorm = BitConverter.ToSingle(data, 16);
                    tkLZV = BitConverter.ToSingle(data, 20);
                    slopeLZV = BitConverter.ToSingle(data, 24);
                    offsetLZV = BitConverter.ToInt32(data, 28);
                    slopeNorm = BitConverter.ToSingle(data, 32);
                    offsetNorm = BitConverter.ToInt32(data, 36);
                    factorFern = BitConverter.ToSingle(data, 40);
                    offsetFern = BitConverter.ToInt32(data, 44);
                    tkFern = BitConverter.ToSingle(data, 48);
                    HeightOfFull = BitConverter.ToInt32(data, 52);
                    HeightOfOverFull = BitConverter.ToInt32(data, 56);
                    OffsetCorrection = BitConverter.ToInt32(data, 60);
                    LinearisationFactor = BitConverter.ToInt32(data, 64);
                    DataRefreshRate = BitConverter.ToInt32(data, 68);
                    DebounceDripTrayState = BitConverter.ToInt32(data, 72);
                    DebounceThresholdStatus = BitConverter.ToInt32(data, 76);
                    // ToBoolean treats any nonzero byte as true, so a stored 0xFF reads as true
                    // and is later written back as 1.
                    NotifyOnChangeOperationMode = BitConverter.ToBoolean(data, 80);
                    NotifyOnChangeDripTrayState = BitConverter.ToBoolean(data, 81);
                    NotifyOnChangeThresholdState = BitConverter.ToBoolean(data, 82);
                    NotifyOnChangeErrorState = BitConverter.ToBoolean(data, 83);
                }
                else if (ProductSerie == ProductSerie.G0)
                {
                    calOffsetNorm = BitConverter.ToInt32(data, 0);
                    calOffsetLZV = BitConverter.ToInt32(data, 4);
                    factorNorm = BitConverter.ToSingle(data, 8);
                    factorLZV = BitConverter.ToSingle(data, 12);
                    tkNorm = BitConverter.ToSingle(data, 16);
                    tkLZV = BitConverter.ToSingle(data, 20);
                    slopeLZV = BitConverter.ToSingle(data, 24);
                    offsetLZV = BitConverter.ToInt32(data, 28);
                    slopeNorm = BitConverter.ToSingle(data, 32);
                    offsetNorm = BitConverter.ToInt32(data, 36);
                    factorFern = BitConverter.ToSingle(data, 40);
                    offsetFern = BitConverter.ToInt32(data, 44);
                    tkFern = BitConverter.ToSingle(data, 48);
                    HeightOfFull = BitConverter.ToInt32(data, 52);
                    HeightOfOverFull = BitConverter.ToInt32(data, 56);
                    OffsetCorrection = BitConverter.ToInt32(data, 60);
                    LinearisationFactor = BitConverter.ToInt32(data, 64);
                    DataRefreshRate = BitConverter.ToInt32(data, 68);
                    DebounceDripTrayState = BitConverter.ToInt32(data, 72);
                    DebounceThresholdStatus = BitConverter.ToInt32(data, 76);
                    NotifyOnChangeOperationMode = BitConverter.ToBoolean(data, 80);
                    NotifyOnChangeDripTrayState = BitConverter.ToBoolean(data, 81);
                    NotifyOnChangeThresholdState = BitConverter.ToBoolean(data, 82);
                    NotifyOnChangeErrorState = BitConverter.ToBoolean(data, 83);
                    // These are read as unsigned 16-bit values, matching the 2-byte ushorts
                    // GetConfiguration writes.
                    NotificationTargetAddress = BitConverter.ToUInt16(data, 84);
                    ResponseMode = BitConverter.ToUInt16(data, 86);
                }
            }
        }

        /// <summary>
        /// Each default is assigned to its property inside the GetBytes call. After the call
        /// returns, the object holds the defaults as well as having serialized them. Both series
        /// share the same defaults, and G0 adds its two ushorts.
        /// </summary>
        public byte[] GetDefaultConfiguration()
        {
            var m = new List<byte>();
            uint calculatedCrc;

            if (ProductSerie == ProductSerie.F0)
            {
                // An assignment expression yields the assigned value with the property's type,
                // which decides the encoded width. This 0 is an int and takes 4 bytes.
                m.AddRange(BitConverter.GetBytes(calOffsetNorm = 0));
                m.AddRange(BitConverter.GetBytes(calOffsetLZV = 4));
                m.AddRange(BitConverter.GetBytes(factorNorm = 1.000f));
                m.AddRange(BitConverter.GetBytes(factorLZV = 1.000f));
                m.AddRange(BitConverter.GetBytes(tkNorm = -0.01557f));
                m.AddRange(BitConverter.GetBytes(tkLZV = 0.00963f));
                m.AddRange(BitConverter.GetBytes(slopeLZV = -6.859f));
                m.AddRange(BitConverter.GetBytes(offsetLZV = 0));
                m.AddRange(BitConverter.GetBytes(slopeNorm = -6.859f));
                m.AddRange(BitConverter.GetBytes(offsetNorm = 0));
                m.AddRange(BitConverter.GetBytes(factorFern = -7.707f));
                m.AddRange(BitConverter.GetBytes(offsetFern = 0));


                m.AddRange(BitConverter.GetBytes(tkFern = 0.00000f));
                m.AddRange(BitConverter.GetBytes(HeightOfFull = 0));
                m.AddRange(BitConverter.GetBytes(HeightOfOverFull = 0));
                m.AddRange(BitConverter.GetBytes(OffsetCorrection = 0));
                m.AddRange(BitConverter.GetBytes(LinearisationFactor = 0));
                m.AddRange(BitConverter.GetBytes(DataRefreshRate = 0));
                m.AddRange(BitConverter.GetBytes(DebounceDripTrayState = 0));
                m.AddRange(BitConverter.GetBytes(DebounceThresholdStatus = 0));
                // A bool assignment encodes as a single byte, keeping the flags at offsets 80–83.
                m.AddRange(BitConverter.GetBytes(NotifyOnChangeOperationMode = false));
                m.AddRange(BitConverter.GetBytes(NotifyOnChangeDripTrayState = false));
                m.AddRange(BitConverter.GetBytes(NotifyOnChangeThresholdState = false));
                m.AddRange(BitConverter.GetBytes(NotifyOnChangeErrorState = false));
            }
            else if (ProductSerie == ProductSerie.G0)
            {
                m.AddRange(BitConverter.GetBytes(calOffsetNorm = 0));
                m.AddRange(BitConverter.GetBytes(calOffsetLZV = 4));
                m.AddRange(BitConverter.GetBytes(factorNorm = 1.000f));
                m.AddRange(BitConverter.GetBytes(factorLZV = 1.000f));
                m.AddRange(BitConverter.GetBytes(tkNorm = -0.01557f));
                m.AddRange(BitConverter.GetBytes(tkLZV = 0.00963f));
                m.AddRange(BitConverter.GetBytes(slopeLZV = -6.859f));
                m.AddRange(BitConverter.GetBytes(offsetLZV = 0));
                m.AddRange(BitConverter.GetBytes(slopeNorm = -6.859f));
                m.AddRange(BitConverter.GetBytes(offsetNorm = 0));
                m.AddRange(BitConverter.GetBytes(factorFern = -7.707f));
                m.AddRange(BitConverter.GetBytes(offsetFern = 0));


                m.AddRange(BitConverter.GetBytes(tkFern = 0.00000f));
                m.AddRange(BitConverter.GetBytes(HeightOfFull = 0));
                m.AddRange(BitConverter.GetBytes(HeightOfOverFull = 0));
                m.AddRange(BitConverter.GetBytes(OffsetCorrection = 0));
                m.AddRange(BitConverter.GetBytes(LinearisationFactor = 0));
                m.AddRange(BitConverter.GetBytes(DataRefreshRate = 0));
                m.AddRange(BitConverter.GetBytes(DebounceDripTrayState = 0));
                m.AddRange(BitConverter.GetBytes(DebounceThresholdStatus = 0));
                m.AddRange(BitConverter.GetBytes(NotifyOnChangeOperationMode = false));
                m.AddRange(BitConverter.GetBytes(NotifyOnChangeDripTrayState = false));
                m.AddRange(BitConverter.GetBytes(NotifyOnChangeThresholdState = false));
                m.AddRange(BitConverter.GetBytes(NotifyOnChangeErrorState = false));
                // The expression has the property's ushort type, so 160 is encoded in 2 bytes
                // rather than 4.
                m.AddRange(BitConverter.GetBytes(NotificationTargetAddress = 160));
                m.AddRange(BitConverter.GetBytes(ResponseMode = 0));
            }

            // The CRC is computed once over the series block, and G0 then appends the four 0xFF
            // bytes. This gives 88 bytes for F0 and 96 for G0, the same sizes GetConfiguration
            // produces.
            var crcCalculator = new Stm32CrcCalculator();
            calculatedCrc = crcCalculator.Calculate(m.ToArray());
            m.AddRange(BitConverter.GetBytes(calculatedCrc));
            if (ProductSerie == ProductSerie.G0)
                m.AddRange(BitConverter.GetBytes(0xFFFFFFFF)); // crc confirmation bytes

            return m.ToArray();
        }
    }
}
