using System;
using System.Linq;
using Dorravel.Pellelix.DBusWrapper;
using Gallanix.Logging;

namespace DBus
{
    /// <summary>
    /// Joins DBusHandler to the D-Bus: opens the first free port, sends messages and turns each
    /// received frame into the values and callbacks DBusHandler reads. A received message holds the
    /// message id in bytes 0–1 and the sending node in byte 2 (0x83 DOA 1, 0x84 DOA 2); a message of
    /// seven bytes or more carries a value in bytes 3–6, high byte first.
    /// </summary>
    public class DBusComm : IDBusComm
    {
        // Init request: its value is the node address and 0x50, so 0x8350 from DOA 1.
        private const int InitRequestId = 0x0101;
        // Parameter write acknowledge: value 2 is an accepted write.
        private const int ParamWriteAcknowledgeId = 0x0103;
        private const int ErrorCodeId = 0x0105;
        // Exchanged data, parameter in bytes 4–5; parameters 0x1000–0x100F are door states (byte 6).
        private const int ExchangeDataId = 0x0106;
        // Answer to the identity request "FF 00 node".
        private const int IdentityId = 0xFF00;
        // Answer to the read request "F0 00 node address": the six header bytes, then the ID string.
        private const int ReadId = 0xF000;

        private static readonly ILogger Logger = Logger<DBusComm>.Create();
        private DBusDevice _device;

        public Action<int> InitRequestReceivedAction { get; set; }
        public Action<int> ParamWriteAcknowledgeAction { get; set; }
        public Action<bool> DoorStateChangedAction { get; set; }
        public Action<string> ErrorCodeAction { get; set; }
        public Action<bool> NewDataReceivedAction { get; set; }
        public Action<bool> SerialStringAdressAction { get; set; }
        public Action<byte[]> SerialStringAction { get; set; }

        public bool DataReceived { get; set; }
        public bool NewValueReceived { get; set; }
        public bool InitRequest { get; set; }
        public string ErrorCode { get; set; }
        public int ReceivedValue { get; private set; }
        public byte[] ReceivedBytes { get; private set; } = new byte[7];

        public bool isOnline => _device != null;

        bool IDBusComm.dataReceived
        {
            get => DataReceived;
            set => DataReceived = value;
        }

        void IDBusComm.Init() => Init();

        void IDBusComm.Close() => Close();

        public bool Init()
        {
            try
            {
                foreach (var port in DBusDevice.AvailablePorts)
                {
                    if (port.Locked)
                        continue;

                    _device = new DBusDevice(true, port.PortId, DBusPortFlags.NoFlags);
                    _device.FrameReceived += OnFrameReceived;
                    Logger.Info("D-Bus port opened: {0}", port);
                    return true;
                }

                Logger.Error("No free D-Bus port");
            }
            catch (Exception ex)
            {
                Logger.Error("D-Bus port could not be opened: {0}", ex.Message);
            }

            return false;
        }

        public bool Close()
        {
            if (_device == null)
                return false;

            try
            {
                _device.Close();
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("D-Bus port could not be closed: {0}", ex.Message);
                return false;
            }
            finally
            {
                _device = null;
            }
        }

        public bool SendMessage(uint targetAddress, byte[] message)
        {
            if (_device == null)
                return false;

            try
            {
                _device.SendFrame(targetAddress, message);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Send to {0} failed: {1}", targetAddress, ex.Message);
                return false;
            }
        }

        private void OnFrameReceived(object sender, DBusFrameEventArgs e)
        {
            var data = e.Frame.Data;
            ReceivedBytes = data;
            if (data.Length >= 7)
                ReceivedValue = (data[3] << 24) | (data[4] << 16) | (data[5] << 8) | data[6];
            DataReceived = true;
            NewValueReceived = true;
            if (data.Length < 3)
                return;

            switch ((data[0] << 8) | data[1])
            {
                case InitRequestId:
                    InitRequest = true;
                    InitRequestReceivedAction?.Invoke(ReceivedValue);
                    break;
                case ParamWriteAcknowledgeId:
                    ParamWriteAcknowledgeAction?.Invoke(ReceivedValue);
                    break;
                case ErrorCodeId:
                    ErrorCode = ReceivedValue.ToString("X4");
                    ErrorCodeAction?.Invoke(ErrorCode);
                    break;
                case ExchangeDataId:
                    if (data.Length >= 7 && (((data[4] << 8) | data[5]) & 0xFFF0) == 0x1000)
                        DoorStateChangedAction?.Invoke(data[6] != 0);
                    break;
                case IdentityId:
                    SerialStringAdressAction?.Invoke(true);
                    break;
                case ReadId:
                    SerialStringAction?.Invoke(data.Skip(6).ToArray());
                    break;
            }

            // InitSequence reads the message id and the parameter in bytes 4–5.
            if (data.Length >= 6)
                NewDataReceivedAction?.Invoke(true);
        }
    }
}
