/*
 * Holds a device parameter block and converts it to and from a flat byte image. FromByteArray
 * reads a fixed 120-byte layout at hard-coded offsets, and ToByteArray appends the same fields in
 * the same order. Because of this, both methods must change together whenever a field is added,
 * removed or resized. Fields declared after Reserved31 are neither read nor written by these
 * methods and keep whatever values callers assign.
 */
using System;
using System.Collections.Generic;

namespace GALLANIX.DalleNix.Model
{
    public class JalsaRaConfiguration
    {
        /// <summary>
        /// Declaration order mirrors the byte layout up to Reserved31, but the layout is fixed by
        /// the two methods below, not by this order.
        /// </summary>
        public uint SerialNumber;
        public uint ProductionDate;
        public uint Reserved11;
        public uint Reserved12;
        public ushort MeasurementTimePeriod;
        public ushort Reserved21;
        public ushort Max_Wish_Duration;
        public ushort Min_Wish_Duration;
        public ushort Door_Opening_Time;
        public ushort Wait_Time_Before_Open;
        public short D1_Rising_Start_Threshold;
        public short D2_Turning_Point_Threshold;
        public short D1_Falling_Start_Threshold;
        public short D2_Falling_End_Threshold;
        /// <summary>
        /// Sixteen float ratio fields follow. Each takes four bytes, so together they occupy
        /// offsets 36 to 99.
        /// </summary>
        public float Max_Speed_Risetime_Ratio;
        public float Min_Speed_Risetime_Ratio;
        public float Max_Rise_Time_Ratio;
        public float Min_Rise_Time_Ratio;
        public float Max_Speed_Turn_Ratio;
        public float Min_Speed_Turn_Ratio;
        public float Max_Turn_Value_Ratio;
        public float Min_Turn_Value_Ratio;
        public float Max_Speed_Ratio;
        public float Min_Speed_Ratio;
        public float Max_Turn_Ratio;
        public float Min_Turn_Ratio;
        public float Max_Turn_Time_Ratio;
        public float Min_Turn_Time_Ratio;
        public float Max_Swing_Ratio;
        public float Min_Swing_Ratio;
        /// <summary>
        /// The ushort and short fields for the pull side occupy offsets 100 to 117, and Reserved31
        /// follows at 118.
        /// </summary>
        public ushort Pull_Max_Wish_Duration;
        public ushort Pull_Min_Wish_Duration;
        public ushort Pull_Door_Opening_Time;
        public ushort Pull_Lock_Duration;
        public ushort Pull_DoorClose_Lock_Duration;
        public short Pull_Opening_Threshold;
        public short Pull_D1_Lock_Threshold;
        public short Pull_D1_Detection_Threshold;
        public short Pull_D0_OpenDoor_Position;
        public ushort Reserved31;

        /// <summary>
        /// From here on, fields lie outside the serialized range, and neither ToByteArray nor
        /// FromByteArray touches them.
        /// </summary>
        public uint Reserved32;

        public float TkCoil1;
        public float TkCoil2;
        public uint Reserved41;
        public uint Reserved42;
        public float FactorCoil1;
        public float FactorCoil2;
        public Int32 OffsetCoil1;
        public Int32 OffsetCoil2;

        public uint Reserved51;
        public uint Reserved52;

        /// <summary>
        /// Appends each field's bytes in layout order using the supplied converter, so byte order
        /// is the converter's choice. If the converter emits each type at its natural width (4
        /// bytes for uint and float, 2 for ushort and short), the result is 16 + 12 + 8 + 64 + 10 +
        /// 10 = 120 bytes. That matches the offsets FromByteArray reads.
        /// </summary>
        public byte[] ToByteArray(Gallanix.Framework.Xcp.Common.IBitConverter bitConverter)
        {
            var data = new List<byte>();
            data.AddRange(bitConverter.GetBytes(this.SerialNumber));
            data.AddRange(bitConverter.GetBytes(this.ProductionDate));
            data.AddRange(bitConverter.GetBytes(this.Reserved11));
            data.AddRange(bitConverter.GetBytes(this.Reserved12));
            data.AddRange(bitConverter.GetBytes(this.MeasurementTimePeriod));
            data.AddRange(bitConverter.GetBytes(this.Reserved21));
            data.AddRange(bitConverter.GetBytes(this.Max_Wish_Duration));
            data.AddRange(bitConverter.GetBytes(this.Min_Wish_Duration));
            data.AddRange(bitConverter.GetBytes(this.Door_Opening_Time));
            data.AddRange(bitConverter.GetBytes(this.Wait_Time_Before_Open));
            data.AddRange(bitConverter.GetBytes(this.D1_Rising_Start_Threshold));
            data.AddRange(bitConverter.GetBytes(this.D2_Turning_Point_Threshold));
            data.AddRange(bitConverter.GetBytes(this.D1_Falling_Start_Threshold));
            data.AddRange(bitConverter.GetBytes(this.D2_Falling_End_Threshold));
            data.AddRange(bitConverter.GetBytes(this.Max_Speed_Risetime_Ratio));
            data.AddRange(bitConverter.GetBytes(this.Min_Speed_Risetime_Ratio));
            data.AddRange(bitConverter.GetBytes(this.Max_Rise_Time_Ratio));
            data.AddRange(bitConverter.GetBytes(this.Min_Rise_Time_Ratio));
            data.AddRange(bitConverter.GetBytes(this.Max_Speed_Turn_Ratio));
            data.AddRange(bitConverter.GetBytes(this.Min_Speed_Turn_Ratio));
            data.AddRange(bitConverter.GetBytes(this.Max_Turn_Value_Ratio));
            data.AddRange(bitConverter.GetBytes(this.Min_Turn_Value_Ratio));
            data.AddRange(bitConverter.GetBytes(this.Max_Speed_Ratio));
            data.AddRange(bitConverter.GetBytes(this.Min_Speed_Ratio));
            data.AddRange(bitConverter.GetBytes(this.Max_Turn_Ratio));
            data.AddRange(bitConverter.GetBytes(this.Min_Turn_Ratio));
            data.AddRange(bitConverter.GetBytes(this.Max_Turn_Time_Ratio));
            data.AddRange(bitConverter.GetBytes(this.Min_Turn_Time_Ratio));
            data.AddRange(bitConverter.GetBytes(this.Max_Swing_Ratio));
            data.AddRange(bitConverter.GetBytes(this.Min_Swing_Ratio));
            data.AddRange(bitConverter.GetBytes(this.Pull_Max_Wish_Duration));
            data.AddRange(bitConverter.GetBytes(this.Pull_Min_Wish_Duration));
            data.AddRange(bitConverter.GetBytes(this.Pull_Door_Opening_Time));
            data.AddRange(bitConverter.GetBytes(this.Pull_Lock_Duration));
            data.AddRange(bitConverter.GetBytes(this.Pull_DoorClose_Lock_Duration));

            // The signed pull thresholds and then Reserved31 end the image, and nothing after
            // Reserved31 is appended.
            data.AddRange(bitConverter.GetBytes(this.Pull_Opening_Threshold));
            data.AddRange(bitConverter.GetBytes(this.Pull_D1_Lock_Threshold));
            data.AddRange(bitConverter.GetBytes(this.Pull_D1_Detection_Threshold));
            data.AddRange(bitConverter.GetBytes(this.Pull_D0_OpenDoor_Position));
            data.AddRange(bitConverter.GetBytes(this.Reserved31));


            // The converter returns a separate array per field, so a List<byte> collects them and
            // ToArray hands the caller one contiguous buffer.
            return data.ToArray();
        }

        /// <summary>
        /// Reads each field at a fixed offset with System.BitConverter, which uses the running
        /// machine's byte order, not the converter passed to ToByteArray. data must hold at least
        /// 120 bytes, or the later reads throw an argument exception. Any extra bytes are ignored.
        /// </summary>
        public void FromByteArray(byte[] data)
        {
            this.SerialNumber = BitConverter.ToUInt32(data, 0);
            this.ProductionDate = BitConverter.ToUInt32(data, 4);
            this.Reserved11 = BitConverter.ToUInt32(data, 8);
            this.Reserved12 = BitConverter.ToUInt32(data, 12);
            // The four uints end at offset 15, so the 16-bit fields start at 16 and each one
            // advances by 2.
            this.MeasurementTimePeriod = BitConverter.ToUInt16(data, 16);
            this.Reserved21 = BitConverter.ToUInt16(data, 18);
            this.Max_Wish_Duration = BitConverter.ToUInt16(data, 20);
            this.Min_Wish_Duration = BitConverter.ToUInt16(data, 22);
            this.Door_Opening_Time = BitConverter.ToUInt16(data, 24);
            this.Wait_Time_Before_Open = BitConverter.ToUInt16(data, 26);
            this.D1_Rising_Start_Threshold = BitConverter.ToInt16(data, 28);
            this.D2_Turning_Point_Threshold = BitConverter.ToInt16(data, 30);
            this.D1_Falling_Start_Threshold = BitConverter.ToInt16(data, 32);
            this.D2_Falling_End_Threshold = BitConverter.ToInt16(data, 34);
            // Floats start at 36, right after the four shorts at 28–35, and each advances by 4, so
            // the sixteenth lands at 96.
            this.Max_Speed_Risetime_Ratio = BitConverter.ToSingle(data, 36);
            this.Min_Speed_Risetime_Ratio = BitConverter.ToSingle(data, 40);
            this.Max_Rise_Time_Ratio = BitConverter.ToSingle(data, 44);
            this.Min_Rise_Time_Ratio = BitConverter.ToSingle(data, 48);
            this.Max_Speed_Turn_Ratio = BitConverter.ToSingle(data, 52);
            this.Min_Speed_Turn_Ratio = BitConverter.ToSingle(data, 56);
            this.Max_Turn_Value_Ratio = BitConverter.ToSingle(data, 60);
            this.Min_Turn_Value_Ratio = BitConverter.ToSingle(data, 64);
            this.Max_Speed_Ratio = BitConverter.ToSingle(data, 68);
            this.Min_Speed_Ratio = BitConverter.ToSingle(data, 72);
            this.Max_Turn_Ratio = BitConverter.ToSingle(data, 76);
            this.Min_Turn_Ratio = BitConverter.ToSingle(data, 80);
            this.Max_Turn_Time_Ratio = BitConverter.ToSingle(data, 84);
            this.Min_Turn_Time_Ratio = BitConverter.ToSingle(data, 88);
            this.Max_Swing_Ratio = BitConverter.ToSingle(data, 92);
            this.Min_Swing_Ratio = BitConverter.ToSingle(data, 96);
            // The last float ends at 99, so the layout switches back to 2-byte steps here.
            this.Pull_Max_Wish_Duration = BitConverter.ToUInt16(data, 100);
            this.Pull_Min_Wish_Duration = BitConverter.ToUInt16(data, 102);
            this.Pull_Door_Opening_Time = BitConverter.ToUInt16(data, 104);
            this.Pull_Lock_Duration = BitConverter.ToUInt16(data, 106);
            this.Pull_DoorClose_Lock_Duration = BitConverter.ToUInt16(data, 108);
            this.Pull_Opening_Threshold = BitConverter.ToInt16(data, 110);
            this.Pull_D1_Lock_Threshold = BitConverter.ToInt16(data, 112);
            this.Pull_D1_Detection_Threshold = BitConverter.ToInt16(data, 114);
            this.Pull_D0_OpenDoor_Position = BitConverter.ToInt16(data, 116);
            // Reserved31 at offset 118 is the final read, so the image ends at byte 119.
            this.Reserved31 = BitConverter.ToUInt16(data, 118);

        }
    }
}
