using System;
using GALLANIX.DalleNix.Model.Trinity;

namespace GALLANIX.DalleNix.Model.Applications.Melnolor
{
    // The ITrinityUserConfiguration members the extended parameters lack: they hold no calibration,
    // as MelnolorConfiguration holds none.
    public partial class MelnolorExtendedParameter
    {
        public byte[] GetCalibration()
        {
            throw new NotSupportedException();
        }

        public void SetCalibration(byte[] data)
        {
            throw new NotSupportedException();
        }
    }
}
