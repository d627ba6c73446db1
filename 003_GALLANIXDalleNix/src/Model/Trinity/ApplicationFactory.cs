/*
 * Maps the application name reported by a device to the class that handles it, passing the same
 * protocol, name and version to each constructor.
 */
using GALLANIX.DalleNix.Model.Applications.DorravelZaldedex;
using GALLANIX.DalleNix.Model.Applications.Sytavio;
using GALLANIX.DalleNix.Model.Applications.Sysalio;
using GALLANIX.DalleNix.Model.Applications.Allalor;
using GALLANIX.DalleNix.Model.Applications.Ralvania;
using GALLANIX.DalleNix.Model.Applications.Selnobex;
using GALLANIX.DalleNix.Model.Applications.Synolia;
using GALLANIX.DalleNix.Model.Applications.Melnolor;
using GALLANIX.DalleNix.Model.Applications.VelvatroDripTraySensor;
using GALLANIX.DalleNix.Model.Applications.GARVEDEXLevelSwitchRedesign;
using Gallanix.Framework.Xcp.Protocol;

namespace GALLANIX.DalleNix.Model.Trinity
{
    /// <summary>
    /// No state is held, so the factory can be called from anywhere.
    /// </summary>
    public static class ApplicationFactory
    {
        /// <summary>
        /// Chooses the application by name prefix, and the first match wins. That is why
        /// RALVANIA_WW_CT must stay ahead of RALVANIA_WW: otherwise "RALVANIA_WW_CT..." would get the
        /// plain WW application. "Standard" also maps to the drip tray sensor. Matching is
        /// case-sensitive, and an unknown name returns null.
        /// </summary>
        public static ITrinityApplication Create(XcpProtocol xcp, string name, SoftwareVersion version)
        {
            // Calling StartsWith on a null name throws rather than returning null. Apart from the
            // RALVANIA_WW pair, no listed prefix begins another, so the order of the other checks
            // does not change the result. StartsWith with a string argument compares using the
            // current culture.
            if (name.StartsWith("DORRAVEL_ZALDEDEX_VH6"))
                return new DorravelZaldedexApplication(xcp, name, version);
            else if (name.StartsWith("RALVANIA_CW"))
                return new RalvaniaCwApplication(xcp, name, version);
            else if (name.StartsWith("RALVANIA_WW_CT"))
                return new RalvaniaWwCtApplication(xcp, name, version);
            else if (name.StartsWith("RALVANIA_WW"))
                return new RalvaniaWwApplication(xcp, name, version);
            else if (name.StartsWith("SYTAVIO_STEAM"))
                return new SytavioApplication(xcp, name, version);
            else if (name.StartsWith("ALLALOR_BUTTON"))
                return new AllalorButtonApplication(xcp, name, version);
            else if (name.StartsWith("DRIP_TRAY_SENSOR") || name.StartsWith("Standard"))
                return new DripTraySensorApplication(xcp, name, version);
            else if (name.StartsWith("GARVEDEX_LS_REDESIGN"))
                return new GARVEDEXLevelSwitchRedesignApplication(xcp, name, version);
            else if (name.StartsWith("SYNOLIA"))
                return new SynoliaApplication(xcp, name, version);
            else if (name.StartsWith("SELNOBEX"))
                return new SelnobexApplication(xcp, name, version);
            else if (name.StartsWith("SYSALIO"))
                return new SysalioApplication(xcp, name, version);
            else if (name.StartsWith("MELNOLOR"))
                return new MelnolorApplication(xcp, name, version);
            else
                return null;
        }
    }
}
