using System;
using GALLANIX.DalleNix.Model.Trinity;

namespace GALLANIX.DalleNix.Model.Applications.SynoliaDebug
{
    // The ITrinityApplication members the debug application lacks: it has no calibration and no
    // extended parameters, as its sibling SynoliaApplication has none of the latter.
    public partial class SynoliaDebugApplication
    {
        public ITrinityUserConfiguration ExtendedParameter => throw new NotSupportedException();

        public void DownloadCalibration()
        {
            throw new NotSupportedException();
        }

        public void DownloadExtendedParameter()
        {
            throw new NotSupportedException();
        }
    }

    // The ITrinityUserConfiguration members the debug configuration lacks: it holds no calibration.
    public partial class SynoliaConfiguration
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
