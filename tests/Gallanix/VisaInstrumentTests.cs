/*
 * Each test checks the instrument classes against simulated devices. It first stores canned
 * replies, keyed by command text, on a device opened through SimulatedInstruments.Connect. It then
 * builds the instrument class from a configuration that names that device. Finally it checks both
 * the values the class parsed and the settings it wrote, which are read back from the same device
 * dictionary. Polling instruments run a background loop started by StartMeasurement, so results
 * are awaited with Bench.Until and the loop is stopped by cancelling TokenSource in a finally
 * block.
 */
using System;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Threading;
using Caliburn.Micro;
using Gallanix.Components.Keyence;
using Gallanix.Components.Keysight;
using Gallanix.Components.RS;
using Gallanix.Equipment.Rigol;
using NationalInstruments.VisaNS;
using SignalManagement;
using Tests.Xcp;
using Xunit;

namespace Tests.Gallanix
{
    /// <summary>Instruments on NI-VISA (simulated SCPI instruments), the R&amp;S driver and LKIF2.</summary>
    [Collection(Tests.Start.SharedStart.Collection)]
    public class VisaInstrumentTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so the signal manager is installed before
        /// each one.
        /// </summary>
        public VisaInstrumentTests()
        {
            Bench.UseSignalManager();
        }

        [Fact]
        public void DP832_SendsConfiguredSetpointsAndPollsChannels()
        {
            // The configuration's VisaAddress matches the serial segment of this resource string,
            // which is how the class finds this device.
            var dp = SimulatedInstruments.Connect("USB0::0x1AB1::0x0E11::DP8C0001::INSTR");
            dp["OUTP:STAT? CH1"] = "ON";
            dp["MEAS:ALL? CH1"] = "3.3000,0.1200,0.3960";
            dp["OUTP:MODE? CH1"] = "CC";
            // Channel 2 reports a voltage above 1000 alongside a real current, which tests the
            // zeroing rule checked further down.
            dp["MEAS:ALL? CH2"] = "1001.0,0.5000,0.0";
            // The constructor writes the setpoints at once, formatted in their shortest form: 3.3
            // goes out as "3.3" and 12 as "12". Channel 2 has no setpoints configured, so none are
            // checked for it.
            var supply = new DP832(new DP832Configuration { VisaAddress = "DP8C0001", Voltage1 = 3.3, Current1 = 0.5, Voltage3 = 12 });
            var channels = supply.Channels.ToList();

            Assert.Equal("3.3", dp["SOUR1:VOLT"]);
            Assert.Equal("0.5", dp["SOUR1:CURR"]);
            Assert.Equal("12", dp["SOUR3:VOLT"]);
            Assert.Equal(3.3, Bench.Value(supply, "CH1:VSET"));
            Assert.Equal(0.5, Bench.Value(supply, "CH1:ISET"));
            // Channel 1's output state comes from the canned "ON" reply.
            Assert.True(channels[0].Output);
            Assert.False(channels[1].Output); // OUTP:STAT? CH2 unanswered
            // Assigning Output sends a state change that the simulated device then reports on the
            // channel 2 query.
            channels[1].Output = true;
            Assert.Equal("ON", dp["OUTP:STAT? CH2"]);

            // "CC" is published as mode 1. Waiting for channel 2's current as well proves the poll
            // reached the second channel and did not stop after the first.
            Assert.True(Bench.Until(() => 1.Equals(Bench.Value(supply, "CH1:MODE")) && 0.5.Equals(Bench.Value(supply, "CH2:IOUT")))); // both channels polled
            Assert.Equal(3.3, Bench.Value(supply, "CH1:VOUT"));
            Assert.Equal(0.12, Bench.Value(supply, "CH1:IOUT"));
            Assert.Equal(0.0, Bench.Value(supply, "CH2:VOUT")); // readings above 1000 count as 0
            Assert.Equal(0.5, Bench.Value(supply, "CH2:IOUT"));
        }

        [Fact]
        public void VisaInstruments_NotFound_Throw()
        {
            // Each VISA-based constructor throws ArgumentException when no simulated resource
            // matches the address. The R&S driver reports the same case as a VisaException.
            Assert.Throws<ArgumentException>(() => new DP832(new DP832Configuration { VisaAddress = "DP8C9999" }));
            Assert.Throws<ArgumentException>(() => new KeySight34460A(new KeySight34460AConfiguration { VisaAddress = "MY9999" }));
            Assert.Throws<ArgumentException>(() => new KeySightE4980AL(new KeySightE4980ALConfiguration { VisaAddress = "MY9999" }));
            Assert.Throws<VisaException>(() => new RsHmc8043(new RsHmc8043Configuration { PID = "0x0135", SerialNumber = "999999" }));
            // The shell carries on after such a device: the signal list must still be read.
            Assert.NotNull(IoC.Get<ISignalManager>().Signals);
        }

        [Fact]
        public void Keysight34460A_MeasuresEnabledQuantities()
        {
            var dmm = SimulatedInstruments.Connect("USB0::0x2A8D::0x1301::MY34460001::INSTR");
            dmm["MEAS:VOLT?"] = "1.25";
            // The reply is in exponent form and must parse to 4700.
            dmm["MEAS:RES?"] = "4.7E+03";
            var meter = new KeySight34460A(new KeySight34460AConfiguration { VisaAddress = "MY34460001", VoltageMeasurementRange = 10, CurrentMeasurementRange = 0.01 })
            {
                // One-millisecond intervals keep the polling loop fast enough for the wait below.
                VoltageEnabled = true, ResistanceEnabled = true, MilliSecondsBetweenMeasurements = 1, MilliSecondsBetweenScans = 1
            };
            meter.StartMeasurement();
            try
            {
                Assert.True(Bench.Until(() => meter.Voltage == 1.25 && meter.Resistance == 4700));
            }
            finally
            {
                // Cancelling in finally stops the loop even when the wait times out.
                meter.TokenSource.Cancel();
            }
            // The configured range goes out with the query: 10 is written as "10.0".
            Assert.Contains("MEAS:VOLT? 10.0", dmm.Received);
            // Quantities that are not enabled are never queried.
            Assert.DoesNotContain(dmm.Received, c => c.StartsWith("MEAS:CURR") || c.StartsWith("MEAS:CAP"));

            // An error reply instead of a number gives 0.
            dmm["MEAS:CURR?"] = "-113,\"Undefined header\"";
            // MeasureCurrent is called directly, outside the loop, and the 0.01 range is written
            // as "0.0100".
            Assert.Equal(0, meter.MeasureCurrent());
            Assert.Contains("MEAS:CURR? 0.0100", dmm.Received);
        }

        [Fact]
        public void KeysightE4980AL_ConfiguresAndFetches()
        {
            var lcr = SimulatedInstruments.Connect("USB0::0x2A8D::0x2F01::MY4980001::INSTR");
            // Only the first two fields of the impedance reply are kept, as ImpReal and ImpImag.
            lcr["FETC:IMP:FORM?"] = "+1.20000E-09,+3.40000E-03,+0";
            lcr["FETC:SMON:VAC?"] = "0.998";
            lcr["FETC:SMON:IAC?"] = "7.5E-06";
            lcr["FETC:SMON:VDC?"] = "0.5";
            lcr["FETC:SMON:IDC?"] = "1E-09";
            lcr["CORR:LENG?"] = "1";
            lcr["CORR:OPEN:STAT?"] = "1";
            lcr["CORR:SHOR:STAT?"] = "0";
            lcr["CORR:METH?"] = "SING";
            var meter = new KeySightE4980AL(new KeySightE4980ALConfiguration { VisaAddress = "MY4980001" })
            {
                // FUNC1 "Cp" and FUNC2 "D" are joined into the type "CPD". A Range of -1 turns
                // automatic ranging on instead of setting a range.
                FUNC = new FUNCObject { FUNC1 = "Cp", FUNC2 = "D" }, Frequency = 1000.5, VoltageLevel = 1, Range = -1, BIAS = 0.5, MeasTime = "MED",
                MilliSecondsBetweenMeasurements = 1
            };
            meter.StartMeasurement();
            try
            {
                // The wait ends once the method reply "SING" has been read back and expanded to
                // "SINGLE".
                Assert.True(Bench.Until(() => meter.CorrMethod == "SINGLE"));
            }
            finally
            {
                meter.TokenSource.Cancel();
            }
            Assert.Equal("CPD", lcr["FUNC:IMP:TYPE"]);
            Assert.Equal("1000.5", lcr["FREQ:CW"]);
            Assert.Equal("1", lcr["VOLT:LEV"]);
            Assert.Equal("1", lcr["FUNC:IMP:RANG:AUTO"]);
            Assert.Equal("0.5", lcr["BIAS:VOLT:LEV"]);
            Assert.Equal("MED", lcr["APER"]);
            Assert.Equal(1.2e-9, meter.ImpReal);
            Assert.Equal(3.4e-3, meter.ImpImag);
            Assert.Equal(0.998, meter.VAC_V);
            Assert.Equal(7.5e-6, meter.IAC_A);
            Assert.Equal(0.5, meter.VDC_V);
            Assert.Equal(1e-9, meter.IDC_A);
            // A cable length of 1 becomes "1m", followed by the corrections that are on: open is
            // on and short is off, giving "1m,OPEN".
            Assert.Equal("1m,OPEN", meter.CorrQuery);
            // Signal names follow the selected FUNC1.
            Assert.Contains(meter.GetSignals(), s => s.Name == "Cp");
        }

        [Fact]
        public void RsHmc8043_SetsOutputsAndMeasuresEnabledChannels()
        {
            // The driver finds this resource from the PID and SerialNumber in the configuration.
            var hmc = SimulatedInstruments.Connect("USB::0x0AAD::0x0135::123456::INSTR");
            var supply = new RsHmc8043(new RsHmc8043Configuration { PID = "0x0135", SerialNumber = "123456" });
            // Each setter writes its command at once, so the values can be read back before any
            // measurement.
            supply.SetVoltage(2, 5);
            supply.SetCurrent(2, 0.25);
            supply.EnableChannel(2);
            supply.DisableChannel(1);
            supply.EnableChannel(3);
            supply.EnableMaster();
            Assert.Equal("5", hmc["SOUR2:VOLT"]);
            Assert.Equal("0.25", hmc["SOUR2:CURR"]);
            Assert.Equal("ON", hmc["OUTP2:CHAN"]);
            Assert.Equal("OFF", hmc["OUTP1:CHAN"]);
            Assert.Equal("ON", hmc["OUTP:MAST"]);

            // Channel 1 gets a reply but was disabled, so its voltage must stay 0.
            hmc["MEAS1:VOLT?"] = "9";
            hmc["MEAS2:VOLT?"] = "4.998";
            hmc["MEAS2:CURR?"] = "0.1";
            // This call runs one complete pass before it returns, so the values are checked
            // without waiting.
            supply.StartMeasurement();
            Assert.True(supply.IsCH2Checked && supply.IsMasterEnabled && !supply.IsCH1Checked);
            Assert.Equal(4.998, supply.VoltageCH2);
            Assert.Equal(0.1, supply.CurrentCH2);
            Assert.Equal(0, supply.VoltageCH1); // channel off

            // Channel 3 is on but its voltage reply is missing: the pass ends, channel 3 keeps 0.
            hmc["MEAS3:CURR?"] = "0.3";
            supply.StartMeasurement();
            Assert.Equal(0, supply.CurrentCH3);

            // With the master output off, a pass reads no channel, so channel 2 keeps 4.998
            // despite the new reply of 1.
            supply.DisableMaster();
            hmc["MEAS2:VOLT?"] = "1";
            supply.StartMeasurement();
            Assert.False(supply.IsMasterEnabled);
            Assert.Equal(4.998, supply.VoltageCH2);
        }

        [Fact]
        public void LKG5000_ReadsDistanceAtStart()
        {
            // The static simulated distance is read when the laser is constructed.
            LKIF2.SimulatedDistance = 12.5;
            var laser = new LKG5000();
            Assert.Equal(12.5, laser.LaserWay);
        }

        /// <summary>
        /// Init finds its port in the registry (Mono keeps one in files): the pty's end is entered as
        /// the laser's PortName. Mono's SerialPort raises no DataReceived, so the test calls the
        /// handler.
        /// </summary>
        [Fact]
        public void LKG5000_ParsesItsReadingInvariantOnACommaDecimalMachine()
        {
            // The thread culture is saved so it can be restored after the handler runs under
            // de-DE.
            var culture = Thread.CurrentThread.CurrentCulture;
            const string device = @"SYSTEM\CurrentControlSet\Enum\USB\VID_0720&PID_0013";
            // The test writes on one end of the pty as the laser head; Init opens the other end.
            using (var pty = new PtyPair())
            using (var head = new SerialPort(pty.DevicePort, 9600))
            {
                head.Open();
                var laser = new LKG5000();
                // The key is created after construction but before Init, and the finally block
                // removes it so it does not outlive the test.
                Microsoft.Win32.Registry.LocalMachine.CreateSubKey(device + @"\LKG0001\Device Parameters").SetValue("PortName", pty.HostPort);
                try
                {
                    laser.Init();
                }
                finally
                {
                    Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(device);
                }
                // The port Init opened is private, so reflection reaches it.
                var port = (SerialPort)typeof(LKG5000).GetField("_serialPort", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(laser);
                head.Write("12.345");
                // This waits up to 200 × 10 ms, that is 2 s, for all 6 bytes of "12.345" to
                // arrive.
                for (var i = 0; i < 200 && port.BytesToRead < 6; i++) Thread.Sleep(10);
                try
                {
                    // de-DE uses a comma as its decimal separator, so the reading only comes out
                    // as 12.345 if it is parsed invariantly.
                    Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                    // SerialDataReceivedEventArgs has only a non-public constructor, so it is
                    // built by reflection.
                    var received = Activator.CreateInstance(typeof(SerialDataReceivedEventArgs), BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { SerialData.Chars }, null);
                    typeof(LKG5000).GetMethod("SerialPortDataReceived", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(laser, new[] { port, received });
                }
                finally
                {
                    Thread.CurrentThread.CurrentCulture = culture;
                }

                Assert.Equal(12.345, laser.LaserWay);
                port.Close();
            }
        }
    }
}
