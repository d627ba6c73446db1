// Stand-in for RohdeSchwarz.RsHmc804x.RsHmc804x, the R&S HMC804x driver: opens the instrument's VISA
// resource and drives its outputs with SCPI, channel n as the node suffix (SOUR2:VOLT 5, OUTP2:CHAN ON,
// MEAS2:VOLT?); OUTP:MAST is the master switch of all channels.
using System.Globalization;
using NationalInstruments.VisaNS;

namespace RohdeSchwarz.RsHmc804x
{
    public enum MeasurementType
    {
        Voltage,
        Current,
    }

    public class RsHmc804x
    {
        /// <summary>
        /// idQuery, reset and optionString are ignored, so no identity query or reset is sent,
        /// unlike the driver, which does both when asked.
        /// </summary>
        public RsHmc804x(string resourceName, bool idQuery, bool reset, string optionString)
        {
            Outputs = new Outputs(new MessageBasedSession(resourceName));
        }

        public Outputs Outputs { get; }
    }

    public class Outputs
    {
        private readonly MessageBasedSession _session;
        private int _channel = 1;

        internal Outputs(MessageBasedSession session)
        {
            _session = session;
        }

        public int SelectedChannel
        {
            set => _channel = value;
        }

        public double VoltageLevel
        {
            set => _session.Write($"SOUR{_channel}:VOLT " + value.ToString(CultureInfo.InvariantCulture));
        }

        public double CurrentLimit
        {
            set => _session.Write($"SOUR{_channel}:CURR " + value.ToString(CultureInfo.InvariantCulture));
        }

        public bool ChannelOnlyEnabled
        {
            get => QueryState($"OUTP{_channel}:CHAN?");
            set => _session.Write($"OUTP{_channel}:CHAN " + (value ? "ON" : "OFF"));
        }

        public bool MasterEnabled
        {
            get => QueryState("OUTP:MAST?");
            set => _session.Write("OUTP:MAST " + (value ? "ON" : "OFF"));
        }

        public double Measure(MeasurementType type)
        {
            return Query(type == MeasurementType.Voltage ? $"MEAS{_channel}:VOLT?" : $"MEAS{_channel}:CURR?");
        }

        private double Query(string query)
        {
            _session.Write(query);
            return double.Parse(_session.ReadString(), CultureInfo.InvariantCulture);
        }

        private bool QueryState(string query)
        {
            _session.Write(query);
            var reply = _session.ReadString().Trim();
            return reply == "1" || reply == "ON";
        }
    }
}
