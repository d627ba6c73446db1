/*
 * Runs two multimeters, a power supply and a scale against an InstrumentPeer. Each peer's lambda
 * models the device: locals captured by the lambda hold the device state, commands change them and
 * replies are built from them. The tests assert both what the drivers publish as signals and which
 * commands the peer recorded. Each test class instance first makes sure the signal manager is
 * reachable through Caliburn's IoC.
 */
using System;
using System.Globalization;
using System.Linq;
using Gallanix.Equipment.Hameg;
using Gallanix.Equipment.KernUndSohn;
using Gallanix.Equipment.Korad;
using Xunit;

namespace Tests.Gallanix
{
    /// <summary>Serial instruments, each against a peer on a socat pty.</summary>
    [Collection(Tests.Start.SharedStart.Collection)]
    public class SerialInstrumentTests
    {
        public SerialInstrumentTests()
        {
            Bench.UseSignalManager();
        }

        [Fact]
        public void HMS8123_ScansActiveChannelsIntoSignals()
        {
            // channel is the digit after '@' in the last ROUT:CLOS. READ? answers channel × 1.25
            // (channel 2 gives 2.5), and channel 3 answers with an error string. *IDN? answers the
            // identity, and every other command gets no reply.
            int channel = 0;
            using (var peer = new InstrumentPeer("[^\n]+", c =>
            {
                if (c.StartsWith("ROUT:CLOS")) channel = c[c.IndexOf('@') + 1] - '0';
                return c == "READ?" ? (channel == 3 ? "-113,\"Undefined header\"" : (channel * 1.25).ToString(CultureInfo.InvariantCulture)) + "\n"
                    : c == "*IDN?" ? "HAMEG,HMS8123\n" : null;
            }))
            {
                var dmm = new HMS8123(new HMS8123Configuration { ComPort = peer.PortName, InitSequence = "*RST" });
                Assert.Equal("HAMEG,HMS8123", dmm.ExecuteCommand("*IDN?"));
                // The peer answers neither command: the non-query yields an empty string, while
                // the unanswered query ends in TimeoutException.
                Assert.Equal("", dmm.ExecuteCommand("CONF:VOLT:DC"));
                Assert.Throws<TimeoutException>(() => dmm.ExecuteCommand("SYST:ERR?"));

                // With T1 zero and only channels 1–3 active, the scan cycles through three relays
                // and skips the rest.
                foreach (var scan in dmm.Scans)
                {
                    scan.T1 = 0;
                    scan.Active = scan.Channel <= 3;
                }
                dmm.StartMeasurement();
                Assert.True(dmm.MeasurementRunning);
                try
                {
                    // Waits for CH2 to read 2.5 and for channel 1 to be closed more than once,
                    // which shows the scan wrapped back to its start.
                    Assert.True(Bench.Until(() => 2.5.Equals(Bench.Value(dmm, "CH2")) && peer.Received.Count(c => c == "ROUT:CLOS (@1)") > 1));
                }
                finally
                {
                    dmm.StopMeasurement();
                }
                Assert.False(dmm.MeasurementRunning);
                Assert.Equal(1.25, Bench.Value(dmm, "CH1"));
                Assert.Equal(0.0, Bench.Value(dmm, "CH3")); // error reply: no value
                // An inactive channel is never selected, and the configuration command sent
                // earlier was recorded.
                Assert.DoesNotContain("ROUT:CLOS (@4)", peer.Received);
                Assert.Contains("CONF:VOLT:DC", peer.Received);
            }
        }

        [Fact]
        public void HMS3010_SamplesIntoSignal()
        {
            // The reply uses exponent form; the driver must parse "+2.345E+00" as 2.345.
            using (var peer = new InstrumentPeer("[^\n]+", c => c == "READ?" ? "+2.345E+00\n" : null))
            {
                var dmm = new HMS3010(new HMS3010Configuration { ComPort = peer.PortName, InitSequence = "*RST" });
                Assert.Equal("*RST", dmm.InitSequence);
                dmm.StartMeasurement();
                try
                {
                    Assert.True(Bench.Until(() => 2.345.Equals(Bench.Value(dmm, "Value"))));
                }
                finally
                {
                    dmm.StopMeasurement();
                }
            }
        }

        [Fact]
        public void KA3005P_SetsSetpointsAndPollsOutput()
        {
            // The supply model: with the output on, current is min(vset/load, iset). For 12.5 V
            // into 10 Ω that is min(1.25, 0.8) = 0.8 A, so VOUT reads 0.8 × 10 = 8 V.
            double vset = 5, iset = 1, load = 10;
            bool on = false;
            // Replies mimic the device: voltages as "05.00"/"12.50" and currents with three
            // decimals such as "0.800".
            Func<double, string> f2 = v => v.ToString("00.00", CultureInfo.InvariantCulture);
            Func<double, string> f3 = v => v.ToString("0.000", CultureInfo.InvariantCulture);
            // Commands carry no terminator, so the pattern cuts a burst into pieces like
            // "VSET1:12.50", "OUT1" or "VOUT1?".
            using (var peer = new InstrumentPeer(@"[A-Z]+\d?(?::[\d.]+|\?)?", c =>
            {
                var current = on ? Math.Min(vset / load, iset) : 0;
                if (c.StartsWith("VSET1:")) vset = double.Parse(c.Substring(6), CultureInfo.InvariantCulture);
                else if (c.StartsWith("ISET1:")) iset = double.Parse(c.Substring(6), CultureInfo.InvariantCulture);
                else if (c.StartsWith("OUT")) on = c == "OUT1";
                return c == "VSET1?" ? f2(vset) : c == "ISET1?" ? f3(iset) : c == "VOUT1?" ? f2(current * load) : c == "IOUT1?" ? f3(current) : null;
            }))
            {
                var supply = new KA3005P(new KA3005PConfiguration { ComPort = peer.PortName });
                // Construction reads the setpoints back from the device: 5 and 1 are the model's
                // starting values.
                Assert.Equal(5, supply.VoltageSetpoint);
                Assert.Equal(1, supply.CurrentSetpoint);
                supply.VoltageSetpoint = 12.5;
                supply.CurrentSetpoint = 0.8;
                supply.Output = true;
                // Output on switches the model to a current-limited state, and polling must show 8
                // V and 0.8 A.
                Assert.True(Bench.Until(() => supply.ActualVoltage == 8 && 0.8.Equals(Bench.Value(supply, "IOUT"))));
                Assert.Contains("VSET1:12.50", peer.Received);
                Assert.Contains("ISET1:0.800", peer.Received);
            }
        }

        [Fact]
        public void KA3005P_NoReply_Throws()
        {
            // The construction shown above queries the device; with no reply at all it throws
            // TimeoutException.
            using (var peer = new InstrumentPeer(".+", c => null))
            {
                Assert.Throws<TimeoutException>(() => new KA3005P(new KA3005PConfiguration { ComPort = peer.PortName }));
            }
        }

        [Fact]
        public void PCB3500_WeighsAndTares()
        {
            // The scale model: "t" stores the current load as tare, and "w" answers load − tare
            // right-aligned in ten characters with two decimals plus " g". For example, 250 gives
            // "    250.00 g".
            double load = 250, tare = 0;
            bool broken = false;
            using (var peer = new InstrumentPeer("[wt]", c =>
            {
                if (c == "t") tare = load;
                return c == "w" ? (broken ? "Err\r\n" : string.Format(CultureInfo.InvariantCulture, "{0,10:F2} g\r\n", load - tare)) : null;
            }))
            {
                var scale = new PCB3500();
                scale.Init(peer.PortName);
                Assert.Equal(250, scale.Weight);
                scale.TaraRequest();
                // The tare request reaches the peer asynchronously, so the test waits until the
                // peer has applied it.
                Assert.True(Bench.Until(() => tare == 250));
                load = 262.34;
                // 262.34 − 250 tare = 12.34.
                Assert.Equal(12.34, scale.Weight, 6);
                Assert.Equal(12.34, (double)Bench.Value(scale, "Weight"), 6);
                broken = true;
                Assert.Equal(12.34, scale.Weight, 6); // an unreadable reply keeps the last weight
            }
        }
    }
}
