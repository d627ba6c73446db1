/*
 * Declares a bus link: init, send to an address, close, and status flags.
 */
namespace DBus
{
    public interface IDBusComm
    {
        void Close();
        bool dataReceived { get; set; }
        void Init();
        bool isOnline { get; }
        bool SendMessage(uint targetAddress, byte[] message);
    }
}
