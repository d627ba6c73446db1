/*
 * Turns Espec chamber queries into text commands and parses their comma-separated replies.
 * EspecProtocol sends each query through an IEspecTransport and returns results through out
 * parameters with a success flag. The ROM, type and mode queries return the raw reply and report
 * success without checking it. The temperature and humidity queries need at least two fields. The
 * TCP transport writes each command with CR LF to port 57732 and gathers ASCII reads until a line
 * feed arrives. Connect must run before the first Execute.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Text;

namespace ClimateContoller
{
    /// <summary>
    /// Execute returns the whole reply text, including its trailing line end, and EspecProtocol
    /// does its own parsing.
    /// </summary>
    public interface IEspecTransport
    {
        string Execute(string command);
        void Connect();

        void Disconnect();
    }

    public class EspecProtocol
    {
        readonly IEspecTransport _transport;
        private char[] _separator = new[] { ',' };

        public EspecProtocol(IEspecTransport transport)
        {
            _transport = transport;
        }

        public bool MonitorRomVersion(out string romVersion)
        {
            var result = _transport.Execute("ROM?");
            romVersion = result;
            return true;
        }

        public bool MonitorChamberType(out string chamberType)
        {
            var result = _transport.Execute("TYPE?");
            chamberType = result;
            return true;
        }

        public bool MonitorMode(out string mode)
        {
            var result = _transport.Execute("MODE?");
            mode = result;
            return true;
        }

        public bool MonitorTemperature(out double temperatureActual, out double temperatureDesired)
        {
            bool success = false;
            // Example: "23.5,25.0" gives actual 23.5 and desired 25.0, and "23.5,OFF" gives
            // desired 0. Fields after the second are ignored. A reply without a comma yields one
            // field, returns false and sets both outputs to 0. A trailing CR LF in the last field
            // is accepted, because double.Parse allows trailing white space by default.
            var result = _transport.Execute("TEMP?").Split(_separator);
            if (result.Length >= 2)
            {
                // A first field that is not a number throws a FormatException out of this method
                // instead of returning false.
                temperatureActual = double.Parse(result[0], CultureInfo.InvariantCulture);
                if (result[1].Contains("OFF"))
                {
                    temperatureDesired = 0;
                }
                else
                {
                    temperatureDesired = double.Parse(result[1], CultureInfo.InvariantCulture);
                }
                success = true;
            }
            else
            {
                temperatureActual = 0;
                temperatureDesired = 0;
            }

            return success;
        }

        public bool MonitorHumidity(out double humidityActual, out double humidityDesired)
        {
            bool success = false;
            // The reply is parsed the same way as TEMP?: the first field is the actual value, and
            // the second is the desired value, or 0 when it contains OFF.
            var result = _transport.Execute("HUMI?").Split(_separator);
            if (result.Length >= 2)
            {
                humidityActual = double.Parse(result[0], CultureInfo.InvariantCulture);
                if (result[1].Contains("OFF"))
                {
                    humidityDesired = 0;
                }
                else
                {
                    humidityDesired = double.Parse(result[1], CultureInfo.InvariantCulture);
                }
                success = true;
            }
            else
            {
                humidityActual = 0;
                humidityDesired = 0;
            }

            return success;
        }


        public void Close()
        {
            _transport?.Disconnect();
        }
    }

    public class EspecTcpTransport : IEspecTransport
    {
        static Gallanix.Logging.ILogger Logger = Gallanix.Logging.Logger<EspecTcpTransport>.Create();

        private System.IO.Stream _stream;
        private TcpClient _tcpClient;
        string _ip;
        public EspecTcpTransport(string ip)
        {
            _ip = ip;
        }

        public void Connect()
        {
            _tcpClient = new TcpClient();
            // The port is fixed; only the host comes from the constructor.
            _tcpClient.Connect(_ip, 57732);
            _stream = _tcpClient.GetStream();
            Logger.Info($"Connected to {_ip}");
        }

        public void Disconnect()
        {
            // Closing the client also releases the stream obtained in Connect.
            _tcpClient.Close();
        }

        public string Execute(string command)
        {
            Byte[] data = System.Text.Encoding.ASCII.GetBytes(command + "\r\n");
            _stream.Write(data, 0, data.Length);

            var buffer = new byte[100];
            var reply = new StringBuilder();
            // Reads of at most 100 bytes continue until the reply ends with LF or the connection closes.
            int bytesRead;
            // Example: a 150-byte reply may arrive as reads of 100 and 50 bytes, and the loop ends
            // once the last appended character is LF. A zero-byte read returns whatever has been
            // gathered so far.
            do
            {
                bytesRead = _stream.Read(buffer, 0, 100);
                reply.Append(System.Text.Encoding.ASCII.GetString(buffer.Take(bytesRead).ToArray()));
            } while (bytesRead > 0 && (reply.Length == 0 || reply[reply.Length - 1] != '\n'));

            return reply.ToString();
        }
    }
}
