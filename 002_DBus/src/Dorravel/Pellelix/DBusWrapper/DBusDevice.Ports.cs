using System.Runtime.InteropServices;

namespace Dorravel.Pellelix.DBusWrapper
{
    public partial class DBusDevice
    {
        /// <summary>
        /// The ports the driver lists. A port that the driver reports locked, or that another
        /// <see cref="DBusDevice"/> of this process holds open, is marked locked.
        /// </summary>
        public static DBusPort[] AvailablePorts
        {
            get
            {
                uint count = 0;
                checkResult(DBusDrv.dbusGetAvailablePortCount(ref count));

                var ports = new DBusPort[count];
                for (uint i = 0; i < count; i++)
                {
                    var info = new DBusPortInfo { portInfoSize = (uint)Marshal.SizeOf(typeof(DBusPortInfo)) };
                    checkResult(DBusDrv.dbusGetAvailablePort(i, ref info));

                    var locked = info.portLocked != 0;
                    for (var j = 0; j < lockedPortsCount; j++)
                    {
                        if (lockedPorts[j].PortId == info.portId)
                            locked = true;
                    }

                    ports[i] = new DBusPort(info.portText, locked, info.portId);
                }

                return ports;
            }
        }
    }
}
