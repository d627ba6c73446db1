/*
 * Holds one port's driver text, lock state and id, none of which change after construction;
 * AvailablePorts builds these and DBusComm.Init skips the locked ones.
 */
namespace Dorravel.Pellelix.DBusWrapper
{
    /// <summary>
    /// A D-Bus port as the driver lists it.
    /// </summary>
    public class DBusPort
    {
        public DBusPort(string name, bool locked, DBusPortId portId)
        {
            Name = name;
            Locked = locked;
            PortId = portId;
        }

        public string Name { get; }

        public bool Locked { get; }

        public DBusPortId PortId { get; }

        public override string ToString()
        {
            // Gives "Name (id)" or "Name (id, locked)"; DBusComm logs this text when it opens a
            // port.
            return Name + " (" + PortId + (Locked ? ", locked)" : ")");
        }
    }
}
