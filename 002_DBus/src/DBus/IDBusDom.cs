/*
 * Declares one peer on the bus: opening and closing it, the init request and response,
 * subscription and data-exchange messages, Doa-status messages with node address, role and id
 * fields, an open command, and reading, checking and writing the firmware and the serial number.
 */
using Dorravel.Pellelix.DBusWrapper;

namespace DBus
{
    public interface IDBusDom
    {
        void InitDBus();

        void CloseDBus();

        bool IsInitRequest();

        bool SendRequestInit();

        bool SendInitResponse();

        bool IsSubscribeForData(ushort messageId, byte nodeAddress, byte role, ushort uid);

        bool SendRespondSubscription();

        bool IsExchangedData(ushort messageId, byte nodeAddress, byte role, ushort uid);

        bool SendExchangeData(byte ownNodeAddress, byte role, ushort id, byte dataValue);

        bool SendExchangeDataAfterSubscription(byte dataValue);

        bool SendDoaStatus(byte ownIdType, byte ownNodeAddress, byte dataValue);

        bool IsDoaStatus(ushort messageId, byte nodeAddress, byte idType, byte value);

        string Firmware { get; set; }

        string Serial { get; set; }

        bool SerialNumberExist { get; set; }

        bool CheckSerialNumber();

        bool CheckFirmware();

        bool WriteSerialNumber(int day, int year, int serial);

        void SendOpenCommand();
    }
}
