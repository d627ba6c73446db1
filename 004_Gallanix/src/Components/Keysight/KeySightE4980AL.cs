/*
 * Drives a bench LCR meter over a VISA USB session using text commands. The constructor opens the
 * USB resource whose name contains the configured address and registers the instance as a signal
 * source. Callers then set FUNC, Frequency, VoltageLevel, Range, BIAS and MeasTime and call
 * StartMeasurement, which writes those settings, replaces the signals with named ones and starts a
 * background loop. That loop fetches impedance, AC and DC monitor values and correction state into
 * the signals until TokenSource is cancelled. Each query catches its own errors, logs them and
 * returns zero or an empty string, so a failed read does not end the loop.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Gallanix.Logging;
using SignalManagement;
using Caliburn.Micro;
using NationalInstruments.VisaNS;
using System.Text.RegularExpressions;
using System.Linq.Expressions;

namespace Gallanix.Components.Keysight
{
    /// <summary>
    /// Only VisaAddress is read in this file; it is matched as a substring of the resource names.
    /// </summary>
    public class KeySightE4980ALConfiguration
    {
        public string VisaAddress { get; set; }
        public double CurrentMeasurementRange { get; set; }
        public double VoltageMeasurementRange { get; set; }
    }

    public class KeySightE4980AL : ISignalSource, IHaveMeasurementMetadata
    {
        private readonly MessageBasedSession _session;
        private readonly KeySightE4980ALConfiguration _configuration;

        public bool IsMeasurementActive = false;
        /// <summary>
        /// Created by StartMeasurement; cancelling it ends the polling loop once the current pass
        /// completes.
        /// </summary>
        public CancellationTokenSource TokenSource { get; set; }
        private CancellationToken Token { get; set; }

        /// <summary>
        /// Must be set before StartMeasurement, because Configure reads FUNC1 and FUNC2 for both
        /// the signal names and the impedance type command.
        /// </summary>
        public FUNCObject FUNC { get; set; }
        public double Frequency { get; set; }
        public double VoltageLevel { get; set; }
        /// <summary>
        /// -1 turns on auto range; any other value is sent as a fixed range.
        /// </summary>
        public double Range { get; set; }
        public double BIAS { get; set; }
        /// <summary>
        /// Sent to the meter unchanged, after "APER ".
        /// </summary>
        public string MeasTime { get; set; }
        

        /// <summary>
        /// Shared by all instances; each constructor takes the current number for its name and then
        /// increments it, giving E4980AL_1, E4980AL_2 and so on.
        /// </summary>
        private static int DeviceIndex = 1;
        private static ILogger Logger = Gallanix.Logging.Logger<KeySightE4980AL>.Create();

        public double ImpReal => _impReal.Value;
        public double ImpImag => _impImag.Value;
        public double IAC_A => _iac_a.Value;
        public double IDC_A => _idc_a.Value;
        public double VAC_V => _vac_v.Value;
        public double VDC_V => _vdc_v.Value;
        public string CorrQuery => _corrquery.Value;
        public string CorrMethod => _corrmethod.Value;

        //{ DEFAULT VALUE }
        private Signal<double> _impReal = new Signal<double>("", "");
        private Signal<double> _impImag = new Signal<double>("", "");
        private Signal<double> _iac_a = new Signal<double>("", "");
        private Signal<double> _idc_a = new Signal<double>("", "");
        private Signal<double> _vac_v = new Signal<double>("", "");
        private Signal<double> _vdc_v = new Signal<double>("", "");
        private Signal<string> _corrquery = new Signal<string>("", "");
        private Signal<string> _corrmethod = new Signal<string>("", "");

        public int MilliSecondsBetweenMeasurements { get; set; } = 100;
        public int MilliSecondsBetweenScans { get; set; } = 1000;

        /// <summary>
        /// KeySight E4980A Bench LCR
        ///
        /// </summary>
        public KeySightE4980AL(KeySightE4980ALConfiguration configuration)
        {
            _configuration = configuration;

            Logger.Info($"Creating KeySightE4980AL: ", configuration);

            Name = $"E4980AL_{DeviceIndex}";
            DeviceIndex++;

            // Opens the first USB resource whose name contains VisaAddress; if there is none,
            // construction fails with ArgumentException.
            string visaAddress = ResourceManager.GetLocalManager().FindResources("USB?*").FirstOrDefault(n => n.Contains(_configuration.VisaAddress));

            if (visaAddress != null)
            {
                _session = new MessageBasedSession(visaAddress);
            }
            else
            {
                throw new ArgumentException(string.Format("VISA address {0} does not exist!", _configuration.VisaAddress));
            }

            IoC.Get<SignalManagement.ISignalManager>().RegisterSignalSource(this);
        }

        public void StartMeasurement()
        {
            

            try
            {
                // Configure runs first so the signals exist under their final names before the
                // loop adds values to them.
                Configure();

                TokenSource = new CancellationTokenSource();
                Token = TokenSource.Token;
                // Passing Token means the task does not start if the source is already cancelled.
                // The catch below only sees errors from Configure and from starting the task,
                // because each measure method handles errors inside the loop itself.
                Task.Run(() =>
                {
                    // Each pass sends its queries one after another on the single session, so
                    // every reply is read right after its own query. With the default setting, a
                    // pass repeats every 100 ms plus the instrument's response time.
                    while (!Token.IsCancellationRequested)
                    {
                        var imp = MeasureImpedance();
                        _impReal.AddValue(imp[0]);
                        _impImag.AddValue(imp[1]);

                        _vac_v.AddValue(MeasureVoltageAC());
                        _iac_a.AddValue(MeasureCurrentAC());

                        _vdc_v.AddValue(MeasureVoltageDC());
                        _idc_a.AddValue(MeasureCurrentDC());

                        _corrquery.AddValue(QueryCorrectionStatus());
                        _corrmethod.AddValue(QueryCorrectionMethod());

                        Thread.Sleep(MilliSecondsBetweenMeasurements);
                    }
                    return;
                },
                Token
                );
            }
            catch (Exception e)
            {
                Logger.Error(e, "StartMeasurement");
            }
        }

        private void Configure()
        {
            _impReal = new Signal<double>(Name, FUNC.FUNC1);
            _impImag = new Signal<double>(Name, FUNC.FUNC2);
            _iac_a = new Signal<double>(Name, "IAC");
            _idc_a = new Signal<double>(Name, "IDC");
            _vac_v = new Signal<double>(Name, "VAC");
            _vdc_v = new Signal<double>(Name, "VDC");
            _corrquery = new Signal<string>(Name, "CORR_Status");
            _corrmethod = new Signal<string>(Name, "CORR_Method");

            // The two function names are joined in upper case; for example, FUNC1 "Cp" and FUNC2
            // "D" give "FUNC:IMP:TYPE CPD".
            _session.Write("FUNC:IMP:TYPE " + FUNC.FUNC1.ToUpper() + FUNC.FUNC2.ToUpper());
            // string.Format uses the current culture, so any decimal comma is turned into a point;
            // for example, 1000,5 becomes 1000.5.
            _session.Write(string.Format("FREQ:CW {0}", Frequency).Replace(",", "."));
            _session.Write(string.Format("VOLT:LEV {0}", VoltageLevel).Replace(",", "."));

            // Compared exactly, so only -1 turns auto range on.
            if (Range == -1)
            {
                _session.Write("FUNC:IMP:RANG:AUTO 1".Replace(",", "."));
            }
            else
            {
                _session.Write(string.Format("FUNC:IMP:RANG:VAL {0}", Range).Replace(",", "."));
            }

            _session.Write(string.Format("BIAS:VOLT:LEV {0}", BIAS).Replace(",", "."));
            _session.Write("APER " + MeasTime);
        }      

        public double[] MeasureImpedance()
        {
            try
            {
                // The reply is comma-separated and only its first two fields are parsed; for
                // example, "1.2E+03,-4.5E-01,+0" gives {1200, -0.45}.
                _session.Write("FETC:IMP:FORM?");
                string temp = _session.ReadString();

                double value1 = double.Parse(temp.Split(',').First(), CultureInfo.InvariantCulture);
                double value2 = double.Parse(temp.Split(',')[1], CultureInfo.InvariantCulture);
                return new double[] { value1, value2 };
            }
            catch (Exception e)
            {
                Logger.Error(e, "MeasureImpedance");
            }

            // Reached only after an error, and yields a zero pair.
            return new double[2];
        }

        public double MeasureVoltageAC()
        {
            try
            {
                // The reply must be a single number in invariant format. If anything fails, the
                // error is logged and 0 is returned, and the loop stores it like a real reading;
                // the other monitor methods work the same way.
                _session.Write("FETCh:SMONitor:VAC?");
                return double.Parse(_session.ReadString(), CultureInfo.InvariantCulture);
            }
            catch (Exception e)
            {
                Logger.Error(e, "Monitor Voltage AC");
            }

            return 0;
        }

        public double MeasureVoltageDC()
        {
            try
            {
                _session.Write("FETCh:SMONitor:VDC?");
                return double.Parse(_session.ReadString(), CultureInfo.InvariantCulture);
            }
            catch (Exception e)
            {
                Logger.Error(e, "Monitor Voltage DC");
            }

            return 0;
        }

        public double MeasureCurrentAC()
        {
            try
            {
                _session.Write("FETCh:SMONitor:IAC?");
                return double.Parse(_session.ReadString(), CultureInfo.InvariantCulture);
            }
            catch (Exception e)
            {
                Logger.Error(e, "Monitor Current AC");
            }

            return 0;
        }

        public double MeasureCurrentDC()
        {
            try
            {
                _session.Write("FETCh:SMONitor:IDC?");
                return double.Parse(_session.ReadString(), CultureInfo.InvariantCulture);
            }
            catch (Exception e)
            {
                Logger.Error(e, "Monitor Current DC");
            }

            return 0;
        }

        public string QueryCorrectionStatus()
        {
            try
            {
                // Built as a list with a leading comma, which is removed at the end; for example,
                // a length reply of "2" with open on and short off gives "2m,OPEN".
                string query = "";

                _session.Write("CORR:LENG?");
                string temp = _session.ReadString();
                // Takes the first run of digits in the reply; if there are none, the group is
                // empty and this part is just "m".
                query += "," + Regex.Match(temp, @"(\d{1,})").Groups[1].Value.ToString() + "m";
                _session.Write("CORR:OPEN:STAT?");
                temp = _session.ReadString();
                // Any reply that contains the character 1 counts as on.
                if (temp.Contains("1"))
                {
                    query += ",OPEN";
                }
                _session.Write("CORR:SHORT:STAT?");
                temp = _session.ReadString();
                if (temp.Contains("1"))
                {
                    query += ",SHORT";
                }

                // The length part always adds a leading comma, so query holds at least one
                // character here.
                query = query.Remove(0, 1);

                return query;
            }
            catch (Exception e)
            {
                Logger.Error(e, "Monitor Current DC");
            }

            return "";
        }

        public string QueryCorrectionMethod()
        {
            try
            {
                string retValue = "";

                _session.Write("CORR:METH?");
                string temp = _session.ReadString();
                // A reply containing neither SING nor MULT gives an empty string.
                if(temp.Contains("SING"))
                {
                    retValue = "SINGLE";
                }
                else if(temp.Contains("MULT"))
                {
                    retValue = "MULTI";
                }

                return retValue;
            }
            catch (Exception e)
            {
                Logger.Error(e, "Monitor Current DC");
            }

            return "";
        }

        /// <summary>
        /// Yields the current fields, so the result depends on whether StartMeasurement has already
        /// replaced them.
        /// </summary>
        public IEnumerable<ISignal> GetSignals()
        {
            yield return _impReal;
            yield return _impImag;
            yield return _vac_v;
            yield return _vdc_v;
            yield return _iac_a;
            yield return _idc_a;
            yield return _corrquery;
            yield return _corrmethod;
        }

        public string Name { get; }

        public IEnumerable<string> GetMetadata()
        {
            return new List<string>()
            {
                "VISA Address:\t" + _configuration.VisaAddress
            };
        }
    }

    /// <summary>
    /// FUNC1 and FUNC2 hold the two impedance function names that Configure sends and uses as
    /// signal names.
    /// </summary>
    public class FUNCObject
    {
        public string FUNC1 { get; set; }
        public string FUNC2 { get; set; }

        public string UnitFUNC1 { get; set; }
        public string UnitFUNC2 { get; set; }

        public double FactorFUNC1 { get; set; }
        public double FactorFUNC2 { get; set; }
    }
}
