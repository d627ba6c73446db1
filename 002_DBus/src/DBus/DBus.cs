/*
 * Drives one of two devices, chosen by DoaNumber (1 or 2), over a single DBusComm link. It builds
 * parameter frames, writes them and verifies them by reading them back, runs the blocking startup
 * handshake, and reads and checks the two ID strings. Incoming traffic arrives through callbacks
 * wired in the constructor. New data is passed to InitSequence, ID strings fill _serialHigh and
 * _serialLow, and flags such as _isNewSerialStringReceived are polled by the blocking read
 * methods. Every outgoing frame passes through WriteParam with the current DoaNumber. Reads look
 * for their reply in the link's ReceivedBytes buffer, so calls must not overlap. The classes at
 * the end describe a list of version records loaded from XAML.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Gallanix.Logging;

namespace DBus
{
    public class DBusHandler
    {
        private static readonly ILogger Logger = Gallanix.Logging.Logger<DBusHandler>.Create();
        /// <summary>
        /// Outgoing callbacks for users of the handler; each is invoked with ?. so an unset one is
        /// skipped.
        /// </summary>
        public Action<int> DoaNumberChangedAction { get; set; }

        public Action<List<string>> ApplianceTypeChangedAction { get; set; }
        public Action<bool> DoorStateChangedAction { get; set; }
        public Action<string> ErrorCodeAction { get; set; }

        /// <summary>
        /// Builds the handshake frames and tracks handshake replies; it must exist before DoaNumber
        /// is first set because the setter writes through to it.
        /// </summary>
        private InitSequence _initSequence;
        private int _doaNumber;

        /// <summary>
        /// The one link object: all sends, the ReceivedBytes buffer and ReceivedValue come from it.
        /// </summary>
        private readonly DBusComm _dBusComm = new DBusComm();
        /// <summary>
        /// Hold the version parsed from the constructor's constant and choose the frame length in
        /// WriteToRom.
        /// </summary>
        private int _fwMajor;
        private int _fwMinor;
        /// <summary>
        /// Set by the SerialStringAdressAction callback and polled by ReadSerialStringAdress after
        /// it clears it.
        /// </summary>
        private bool _isNewSerialStringAdressReceived;
        /// <summary>
        /// Raised by HandleIdString for every ID string; cleared before each serial request and
        /// tested by the wait loops and by CheckSerialString.
        /// </summary>
        private bool _isNewSerialStringReceived;
        /// <summary>
        /// Set only when a parameter-write acknowledge arrives with the value 2.
        /// </summary>
        private bool _isParamWriteAcknowledged;
        /// <summary>
        /// The two ID string halves: _serialHigh is the first string after ReadSerialString and
        /// _serialLow is any later one; CheckSerialString cuts fixed-position fields out of both.
        /// </summary>
        private string _serialHigh;
        private string _serialLow;
        /// <summary>
        /// _readSerialHigh arms capture of the high half and _isSerialHigh records that it was
        /// captured; ReadSerialStringLow returns false until the latter is true.
        /// </summary>
        private bool _isSerialHigh;
        private bool _readSerialHigh;
        /// <summary>
        /// Cached rotation value from ReadDirection or ChangeDirection; ChangeDirection toggles
        /// this cached value rather than re-reading it.
        /// </summary>
        private int _rotation;
        /// <summary>
        /// Cache of the last values read; -1 is what ReadParamsValue returns when it catches an
        /// exception.
        /// </summary>
        private int _pressureFactor;
        private int _enderSerial;
        /// <summary>
        /// Setting it copies the value into _initSequence and raises DoaNumberChangedAction, even
        /// when the value is unchanged. WriteParam, the read helpers and the serial requests all
        /// take their target from it, so a change redirects all later traffic.
        /// </summary>
        public int DoaNumber
        {
            get => _doaNumber;
            set
            {
                _doaNumber = value;
                _initSequence.DoaNumber = _doaNumber;
                DoaNumberChangedAction?.Invoke(_doaNumber);
            }
        }

        /// <summary>
        /// Passes straight through to the link's NewValueReceived flag.
        /// </summary>
        public bool NewValueReceived
        {
            get => _dBusComm.NewValueReceived;
            set => _dBusComm.NewValueReceived = value;
        }

        /// <summary>
        /// The value lives in _initSequence; this property only forwards it.
        /// </summary>
        public string ApplianceType
        {
            get => _initSequence.ApplianceType;
            set => _initSequence.ApplianceType = value;
        }

        /// <summary>
        /// The configuration path is stored statically on HandleBytes, so it applies to every
        /// HandleBytes created afterwards, including those of other handlers.
        /// </summary>
        public DBusHandler(string configDataPath)
        {
            HandleBytes.ConfigurationPath = configDataPath;

            // Link events are routed to handler methods. NewDataReceivedAction feeds IsReceived,
            // which updates the handshake state that InitDbusSequence polls.
            _dBusComm.InitRequestReceivedAction = data => { HandleInitRequest(data); };
            _dBusComm.ParamWriteAcknowledgeAction = data => { HandleParamWriteAcknowledge(data); };
            _dBusComm.DoorStateChangedAction = state => { ForwardDoorState(state); };
            _dBusComm.ErrorCodeAction = code => { ForwardErrorCode(code); };
            _dBusComm.NewDataReceivedAction = state => { IsReceived(state); };
            _dBusComm.SerialStringAdressAction = state => { _isNewSerialStringAdressReceived = state; };
            _dBusComm.SerialStringAction = bytes => { HandleIdString(bytes); };
            // Created before the DoaNumber assignment below, because the setter dereferences
            // _initSequence and would throw on null.
            _initSequence = new InitSequence();
            _initSequence.ApplianceTypeChangedAction = list => { ForwardApplianceTypes(list); };

            // Splitting "2.00" on '.' gives "2" and "00", so TryParse yields major 2 and minor 0;
            // a part that failed to parse would leave 0.
            const string fwVersion = "2.00";
            var fwVersions = fwVersion.Split('.');
            int.TryParse(fwVersions[0], out _fwMajor);
            int.TryParse(fwVersions[1], out _fwMinor);

            // Goes through the setter so _initSequence gets 1. DoaNumberChangedAction is still
            // null at this point, so nothing is raised.
            DoaNumber = 1;
        }

        /// <summary>
        /// Set by CheckSerialString from the ID strings before the firmware comparison, so they
        /// hold the last parsed values even after a failed check.
        /// </summary>
        public string DorravelMnDoa { get; set; }
        public string FwReleaseDoa { get; set; }
        public string FwReleaseDateDoa { get; set; }
        public string SerialNumberDoa { get; set; }

        /// <summary>
        /// The choice comes from the link's ReceivedValue: 0x8350 selects device 1 and any other
        /// value selects 2. Assigning through the property also updates _initSequence and raises
        /// DoaNumberChangedAction.
        /// </summary>
        public void HandleInitRequest(int data)
        {
            DoaNumber = _dBusComm.ReceivedValue == 0x8350 ? 1 : 2;
        }

        /// <summary>
        /// Other values leave the flag as it was; nothing in this handler clears it.
        /// </summary>
        public void HandleParamWriteAcknowledge(int data)
        {
            if (data == 2) _isParamWriteAcknowledged = true;
        }

        /// <summary>
        /// Logs the state, then relays it to DoorStateChangedAction.
        /// </summary>
        public void ForwardDoorState(bool state)
        {
            Logger.Debug("door state changed: {0}", state);
            DoorStateChangedAction?.Invoke(state);
        }

        /// <summary>
        /// Hands the current ReceivedBytes buffer to _initSequence on every new-data event. The
        /// Wait* checks in InitDbusSequence depend on this feed.
        /// </summary>
        public void IsReceived(bool isReceived)
        {
            _initSequence.HandleInputMessages(GetReceivedBytes());
        }

        /// <summary>
        /// Relays the list raised by _initSequence to ApplianceTypeChangedAction.
        /// </summary>
        public void ForwardApplianceTypes(List<string> list)
        {
            ApplianceTypeChangedAction?.Invoke(list);
        }

        public void ForwardErrorCode(string code)
        {
            ErrorCodeAction?.Invoke(code);
        }

        /// <summary>
        /// The bytes are decoded as ASCII, so any byte above 0x7F becomes '?'. Both branches set
        /// _isNewSerialStringReceived, which releases the wait loop in ReadSerialString or
        /// ReadSerialStringLow.
        /// </summary>
        public void HandleIdString(byte[] bytes)
        {
            var serial = new string(Encoding.ASCII.GetChars(bytes));
            // Only the first ID string after ReadSerialString has set _readSerialHigh and cleared
            // _isSerialHigh is stored as the high part. Every later string is stored as the low
            // part until the next ReadSerialString.
            if (_readSerialHigh && !_isSerialHigh)
            {
                _readSerialHigh = false;
                _serialHigh = serial;
                _isSerialHigh = true;
                Logger.Debug("Serial string high: {0}", _serialHigh);
                // Delays setting the received flag by about 10 ms after the high part is stored.
                Thread.Sleep(10);
            }
            else
            {
                _serialLow = serial;
                Logger.Debug("Serial string low: {0}", _serialLow);
            }

            _isNewSerialStringReceived = true;
        }

        /// <summary>
        /// Open and close the link; the result is whatever DBusComm reports.
        /// </summary>
        public bool InitDbusUda()
        {
            return _dBusComm.Init();
        }

        public bool CloseDbusUda()
        {
            return _dBusComm.Close();
        }

        /// <summary>
        /// A blocking handshake that returns true only when the final send in state 12 succeeds. It
        /// sends the appliance type and init response, waits for the door-status subscription and
        /// answers it, then alternates waits and sends for status, trigger, force and duration. At
        /// 10 ms per tick, state 2 allows about 0.5 s, state 4 about 10 s, and states 5, 7, 9 and
        /// 11 about 1 s each. Timeouts in states 2 and 4 restart earlier states up to five times.
        /// Other timeouts and failed sends go to state 13, which allows one restart from state 0.
        /// </summary>
        public bool InitDbusSequence()
        {
            var loop = 0;
            var errorCount = 0;
            var errorLoop = 0;
            var retryCalibrate = false;
            // Param is reset to 0 here and again in both branches of the error state.
            _initSequence.Param = 0;

            // States 0..12 run the handshake in order, 13 is the error state, 14 ends the loop
            // calibrated and 15 ends it failed.
            // Each pass sleeps 10 ms and increments errorCount, so the wait budgets count 10 ms
            // ticks from the last reset. Ticks spent in the send states before a wait also count
            // against it.
            while (loop < 14)
            {
                switch (loop)
                {
                    case 0:
                        if (WriteParam(_initSequence.SendApplianceType(), DoaNumber))
                            loop++;
                        else
                            loop = 13;
                        break;
                    case 1:
                        if (WriteParam(_initSequence.SendInitResponse(), DoaNumber))
                            loop++;
                        else
                            loop = 13;
                        break;
                    // A budget of 50 ticks, about 500 ms. On timeout the whole sequence restarts
                    // at state 0 and errorLoop counts the restart. For example, five timeouts take
                    // roughly 2.5 s of waiting plus resends before the error state is reached.
                    case 2:
                        if (errorCount < 50)
                        {
                            if (_initSequence.WaitSubscrDoorStatus())
                            {
                                loop++;
                                errorCount = 0;
                                errorLoop = 0;
                            }
                        }
                        else
                        {
                            loop = 0;
                            errorCount = 0;
                            errorLoop++;
                        }

                        // Checked after the branch above, so it takes effect on the same pass that
                        // counted the fifth timeout.
                        if (errorLoop >= 5)
                        {
                            loop = 13;
                            errorCount = 0;
                            errorLoop = 0;
                        }

                        break;
                    case 3:
                        if (WriteParam(_initSequence.SendRespSubscrDoorStatus(), DoaNumber))
                            loop++;
                        else
                            loop = 13;
                        break;
                    case 4:
                        // Allows 1000 ticks, about 10 s. On timeout it resends the subscription
                        // answer from state 3 instead of restarting at 0, and five such timeouts
                        // lead to state 13. errorLoop starts at 0 here because state 2 resets it
                        // on success.
                        if (errorCount < 1000)
                        {
                            if (_initSequence.WaitDoorStatus())
                            {
                                loop++;
                                errorCount = 0;
                                errorLoop = 0;
                            }
                        }
                        else
                        {
                            loop = 3;
                            errorCount = 0;
                            errorLoop++;
                        }

                        if (errorLoop >= 5)
                        {
                            loop = 13;
                            errorCount = 0;
                            errorLoop = 0;
                        }

                        break;
                    case 5:
                        // States 5, 7, 9 and 11 share a 100-tick budget, about 1 s, counted from
                        // the last reset. errorCount is not reset after the send in states 6, 8
                        // and 10, so that pass counts too. A timeout goes straight to state 13,
                        // with no restart count.
                        if (errorCount < 100)
                        {
                            if (_initSequence.WaitStatusResponse())
                            {
                                loop++;
                                errorCount = 0;
                            }
                        }
                        else
                        {
                            loop = 13;
                        }

                        break;
                    case 6:
                        if (WriteParam(_initSequence.SendStatus(), DoaNumber))
                            loop++;
                        else
                            loop = 13;
                        break;
                    case 7:
                        if (errorCount < 100)
                        {
                            if (_initSequence.WaitTriggerResponse())
                            {
                                loop++;
                                errorCount = 0;
                            }
                        }
                        else
                        {
                            loop = 13;
                        }

                        break;
                    case 8:
                        if (WriteParam(_initSequence.SendTrigger(), DoaNumber))
                            loop++;
                        else
                            loop = 13;
                        break;
                    case 9:
                        if (errorCount < 100)
                        {
                            if (_initSequence.WaitForceResponse())
                            {
                                loop++;
                                errorCount = 0;
                            }
                        }
                        else
                        {
                            loop = 13;
                        }

                        break;
                    case 10:
                        if (WriteParam(_initSequence.SendForce(), DoaNumber))
                            loop++;
                        else
                            loop = 13;
                        break;
                    case 11:
                        if (errorCount < 100)
                        {
                            if (_initSequence.WaitDurationResponse())
                            {
                                loop++;
                                errorCount = 0;
                            }
                        }
                        else
                        {
                            loop = 13;
                        }

                        break;
                    case 12:
                        // The last send: success ends the loop with 14, and failure goes to the
                        // error state.
                        loop = WriteParam(_initSequence.SendDuration(), DoaNumber) ? 14 : 13;
                        break;
                    // On first entry it requests identification and, if that send succeeds,
                    // restarts at state 0 with a fresh budget. If that send fails, loop stays at
                    // 13 and the next pass takes the else branch. The second entry sets 15, which
                    // leaves the loop and returns false.
                    case 13:
                        if (!retryCalibrate)
                        {
                            Logger.Error("Still calibrated");
                            if (WriteParam(_initSequence.SendRequestIdentification(), DoaNumber))
                                loop = 0;
                            Thread.Sleep(50);
                            _initSequence.Param = 0;
                            errorCount = 0;
                            retryCalibrate = true;
                        }
                        else
                        {
                            _initSequence.Param = 0;
                            Logger.Error("Error calibrated");
                            loop = 15;
                        }

                        break;
                }

                // Runs on every pass, including passes that change state, so each state costs at
                // least 10 ms plus its sends. A state that resets errorCount to 0 sees it at 1 on
                // the next pass.
                Thread.Sleep(10);
                errorCount++;
            }

            if (loop == 14)
            {
                Logger.Info("Calibrated");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Stores the read value in _rotation. ChangeDirection toggles this cached value, so it
        /// should run after this method. An exception inside the read stores -1.
        /// </summary>
        public int ReadDirection()
        {
            _rotation = ReadParamsValue("DoaRotation", out var errorMessage);
            Logger.Info("Direction of Rotation: {0}", _rotation);
            return _rotation;
        }

        /// <summary>
        /// When the caller reports the direction as correct, nothing is written. Otherwise
        /// _rotation flips: 0 becomes 1 and any other value becomes 0, so a cached -1 becomes 0.
        /// The new value is written and read back up to five times, with 20 ms after each write and
        /// 0, 10, 20, 30 and 40 ms after the reads. _rotation keeps the new value even when
        /// verification fails.
        /// </summary>
        public bool ChangeDirection(bool isDirectionCorrect)
        {
            if (isDirectionCorrect)
            {
                Logger.Debug("No change of direction: {0}", _rotation);
                return true;
            }

            var retry = 0;

            _rotation = _rotation == 0 ? 1 : 0;
            int rotationRead;
            do
            {
                var myParamsBytes = new HandleBytes();
                var sendBytes = myParamsBytes.GetBytes("DoaRotation", _rotation);
                WriteBytes("DoaRotation", sendBytes);
                Thread.Sleep(20);
                rotationRead = ReadParamsValue("DoaRotation", out var errorMessage);
                Thread.Sleep(10 * retry);
                retry++;
            } while (rotationRead != _rotation && retry < 5);

            if (retry < 5)
            {
                Logger.Debug("Change of direction: {0}", _rotation);
                return true;
            }

            Logger.Error("Error change of direction: {0}", _rotation);
            return false;
        }

        /// <summary>
        /// Always returns true; the value read, or -1 after an exception, is only stored and
        /// logged.
        /// </summary>
        public bool ReadPressureSensorFactor()
        {
            _pressureFactor = ReadParamsValue("PressureCalibrationFactor", out var errorMessage);
            Logger.Info("Pressure calibration factor: {0}", _pressureFactor);
            return true;
        }

        /// <summary>
        /// The write-verify loop that the setters below repeat: write, wait 20 ms, read back, pause
        /// 10·retry ms, and repeat while the value read differs, for at most five writes. The fixed
        /// pauses add up to at most 5×20 + 0+10+20+30+40 = 200 ms, plus the time spent in
        /// WriteParam and ReadParamsValue. True means the loop ended with retry below 5.
        /// </summary>
        public bool WritePressureSensorFactor(int factor)
        {
            var retry = 0;
            int pressureFactorRead;
            do
            {
                var myParamsBytes = new HandleBytes();
                var sendBytes = myParamsBytes.GetBytes("PressureCalibrationFactor", factor);
                WriteBytes("PressureCalibrationFactor", sendBytes);
                Thread.Sleep(20);
                pressureFactorRead = ReadParamsValue("PressureCalibrationFactor", out var errorMessage);
                Thread.Sleep(10 * retry);
                retry++;
            } while (pressureFactorRead != factor && retry < 5);

            return retry < 5;
        }

        /// <summary>
        /// The same write-verify loop, for the sensor serial parameter.
        /// </summary>
        public bool WritePressureSensorTrackingNumber(int trackingNumber)
        {
            var retry = 0;
            int pressureTracking;
            do
            {
                var myParamsBytes = new HandleBytes();
                var sendBytes = myParamsBytes.GetBytes("PressureSensorSerial", trackingNumber);
                WriteBytes("PressureSensorSerial", sendBytes);
                Thread.Sleep(20);
                pressureTracking = ReadParamsValue("PressureSensorSerial", out var errorMessage);
                Thread.Sleep(10 * retry);
                retry++;
            } while (pressureTracking != trackingNumber && retry < 5);

            return retry < 5;
        }

        /// <summary>
        /// Sends the command without a read-back and always returns true, whatever WriteBytes
        /// reports. Versions 0.17 and older send the first two frame bytes and later versions send
        /// three; the parsed 2.00 takes the three-byte form.
        /// </summary>
        public bool WriteToRom()
        {
            var myParamsBytes = new HandleBytes();
            var sendBytes = myParamsBytes.GetBytes("WriteToRom", 0);
            if (_fwMajor == 0 && _fwMinor <= 17)
            {
                var sendBytesNew = new[] {sendBytes[0], sendBytes[1]};
                WriteBytes("WriteToRom", sendBytesNew);
            }
            else
            {
                var sendBytesNew = new[] {sendBytes[0], sendBytes[1], sendBytes[2]};
                WriteBytes("WriteToRom", sendBytesNew);
            }

            return true;
        }

        /// <summary>
        /// Two write-verify stages with fixed values: push 2300, then pull 2400. If the push stage
        /// fails, the method returns false without touching pull. One HandleBytes instance serves
        /// both stages.
        /// </summary>
        public bool SetHoldCurrentHigh()
        {
            var retry = 0;
            int holdCurrentPush;
            var myParamsBytes = new HandleBytes();
            do
            {
                var sendBytes = myParamsBytes.GetBytes("HoldCurrentPush", 2300);
                WriteBytes("HoldCurrentPush", sendBytes);
                Thread.Sleep(20);
                holdCurrentPush = ReadParamsValue("HoldCurrentPush", out var errorMessage);
                Thread.Sleep(10 * retry);
                retry++;
            } while (holdCurrentPush != 2300 && retry < 5);

            if (retry >= 5) return false;

            retry = 0;
            int holdCurrentPull;
            do
            {
                var sendBytes = myParamsBytes.GetBytes("HoldCurrentPull", 2400);
                WriteBytes("HoldCurrentPull", sendBytes);
                Thread.Sleep(20);
                holdCurrentPull = ReadParamsValue("HoldCurrentPull", out var errorMessage);
                Thread.Sleep(10 * retry);
                retry++;
            } while (holdCurrentPull != 2400 && retry < 5);

            return retry < 5;
        }

        /// <summary>
        /// Write-verify of the caller's value; the value read back must equal it exactly.
        /// </summary>
        public bool SetMotorCurrent(int current)
        {
            var retry = 0;
            int motorCurrent;

            var myParamsBytes = new HandleBytes();
            do
            {
                var sendBytes = myParamsBytes.GetBytes("MotorCurrent", current);
                WriteBytes("MotorCurrent", sendBytes);
                Thread.Sleep(20);
                motorCurrent = ReadParamsValue("MotorCurrent", out var errorMessage);
                Thread.Sleep(10 * retry);
                retry++;
            } while (motorCurrent != current && retry < 5);

            return retry < 5;
        }

        /// <summary>
        /// Write-verify of the caller's distance under a fixed parameter name.
        /// </summary>
        public bool SetOpenPushWay(int mikrometer)
        {
            var retry = 0;
            var myParamsBytes = new HandleBytes();
            var openPushWay = mikrometer;
            int openPushWayRead;
            do
            {
                var sendBytes = myParamsBytes.GetBytes("OpenPushWay", openPushWay);
                WriteBytes("OpenPushWay", sendBytes);
                Thread.Sleep(20);
                openPushWayRead = ReadParamsValue("OpenPushWay", out var errorMessage);
                Thread.Sleep(10 * retry);
                retry++;
            } while (openPushWayRead != openPushWay && retry < 5);

            return retry < 5;
        }

        /// <summary>
        /// Write-verify with the fixed value 40.
        /// </summary>
        public bool SetOpenPullWay()
        {
            var retry = 0;
            int openPullWay;
            var myParamsBytes = new HandleBytes();
            do
            {
                var sendBytes = myParamsBytes.GetBytes("OpenPullWay", 40);
                WriteBytes("OpenPullWay", sendBytes);
                Thread.Sleep(20);
                openPullWay = ReadParamsValue("OpenPullWay", out var errorMessage);
                Thread.Sleep(10 * retry);
                retry++;
            } while (openPullWay != 40 && retry < 5);

            return retry < 5;
        }

        /// <summary>
        /// Write-verify of the caller's check interval.
        /// </summary>
        public bool SetDoorCheckEveryXSeconds(int seconds)
        {
            var retry = 0;
            var myParamsBytes = new HandleBytes();
            var doorStateCheck = seconds;
            int doorStateRead;
            do
            {
                var sendBytes = myParamsBytes.GetBytes("DoorCheckEveryXSeconds", doorStateCheck);
                WriteBytes("DoorCheckEveryXSeconds", sendBytes);
                Thread.Sleep(20);
                doorStateRead = ReadParamsValue("DoorCheckEveryXSeconds", out var errorMessage);
                Thread.Sleep(10 * retry);
                retry++;
            } while (doorStateRead != doorStateCheck && retry < 5);

            return retry < 5;
        }

        /// <summary>
        /// Write-verify of the caller's seconds under its parameter name.
        /// </summary>
        public bool SetTuerberuehrungsfahrt(int seconds)
        {
            var retry = 0;
            int timeRead;
            var myParamsBytes = new HandleBytes();
            do
            {
                var sendBytes = myParamsBytes.GetBytes("Tuerberuehrungsfahrt", seconds);
                WriteBytes("Tuerberuehrungsfahrt", sendBytes);
                Thread.Sleep(20);
                timeRead = ReadParamsValue("Tuerberuehrungsfahrt", out var errorMessage);
                Thread.Sleep(10 * retry);
                retry++;
            } while (timeRead != seconds && retry < 5);

            return retry < 5;
        }

        /// <summary>
        /// The -1 preset is overwritten by the read; -1 still comes back when ReadParamsValue
        /// catches an exception.
        /// </summary>
        public int ReadDoaBoardEnderId()
        {
            _enderSerial = -1;
            _enderSerial = ReadParamsValue("EnderSerial", out var errorMessage);
            Logger.Info("Serial of FN: {0}", _enderSerial);
            return _enderSerial;
        }

        /// <summary>
        /// The parameter name is built per device, e.g. DoaTriggerDoa1 or DoaTriggerDoa2. The
        /// read-back goes through ReadDorravelParamsValue, which returns a single byte, and the
        /// loop waits for the value 2. An exception inside the try skips the retry increment for
        /// that pass.
        /// </summary>
        public bool SetDoaTriggerPull()
        {
            var retry = 0;
            var readPara = 0;
            var myParamsBytes = new HandleBytes();
            do
            {
                try
                {
                    var sendBytes = myParamsBytes.GetBytes($"DoaTriggerDoa{DoaNumber}", 2);
                    WriteBytes("DoaTrigger", sendBytes);
                    Thread.Sleep(20);
                    readPara = ReadDorravelParamsValue($"DoaTriggerDoa{DoaNumber}", out var errorMessage);
                    Thread.Sleep(10 * retry);
                    retry++;
                }
                catch
                {
                    //ignore
                }
            } while (readPara != 2 && retry < 5);

            return retry < 5;
        }

        /// <summary>
        /// The same pattern with DoaDurationDoaN. The read-back is a single byte (0..255), so a
        /// duration outside that range can never match: all five attempts run and the result is
        /// false.
        /// </summary>
        public bool SetDoaDuration(int timeInSeconds)
        {
            var retry = 0;
            var readPara = 0;
            var timeInSecondsFactor = timeInSeconds;
            var myParamsBytes = new HandleBytes();
            do
            {
                try
                {
                    var sendBytes =
                        myParamsBytes.GetBytes($"DoaDurationDoa{DoaNumber}", timeInSecondsFactor);
                    WriteBytes("DoaDuration", sendBytes);
                    Thread.Sleep(20);
                    readPara = ReadDorravelParamsValue($"DoaDurationDoa{DoaNumber}", out var errorMessage);
                    Thread.Sleep(10 * retry);
                    retry++;
                }
                catch
                {
                    //ignore
                }
            } while (readPara != timeInSecondsFactor && retry < 5);

            return retry < 5;
        }

        /// <summary>
        /// Sends the three-byte identity request as a broadcast. Byte 2 is 0x83 for device 1 and
        /// 0x84 otherwise. The address flag is cleared first so that only a reply after this
        /// request counts, then it is polled 20 times at 10 ms, about 200 ms. On success the link's
        /// ReceivedBytes array is kept and logged as hex.
        /// </summary>
        public bool ReadSerialStringAdress(out string errorMessage)
        {
            errorMessage = "";
            var retry = 0;
            var sendBytes = new byte[] {0xFF, 0x00, 0x83};
            if (DoaNumber != 1)
                sendBytes[2] = 0x84;

            _isNewSerialStringAdressReceived = false;
            WriteBytes(true, "IdentityRequest", sendBytes);
            do
            {
                Thread.Sleep(10);
                retry++;
            } while (!_isNewSerialStringAdressReceived && retry < 20);

            if (retry < 20)
            {
                _serialStringAddressBytes = _dBusComm.ReceivedBytes;
                Logger.Debug("Read serial string adress success. " +
                             BitConverter.ToString(_serialStringAddressBytes));
                return true;
            }

            errorMessage = "Serial String Address can not be read!";
            return false;
        }

        /// <summary>
        /// _serialStringAddressBytes holds the last identity reply; _logSerialOnce limits
        /// CheckSerialString's field log to once per read cycle.
        /// </summary>
        private byte[] _serialStringAddressBytes;
        private bool _logSerialOnce;

        /// <summary>
        /// Requires the high half to have been captured first, by ReadSerialString followed by an
        /// ID string. The request differs from ReadSerialString's only in its last byte.
        /// _readSerialHigh is already false by then, so the reply is stored in _serialLow. Waits
        /// about 200 ms and produces no error message.
        /// </summary>
        public bool ReadSerialStringLow()
        {
            var retry = 0;
            if (!_isSerialHigh) return false;
            var sendBytes = new byte[] {0xF0, 0x00, 0x83, 0x32, 0xFC, 0x10};
            if (DoaNumber != 1)
                sendBytes[2] = 0x84;

            _isNewSerialStringReceived = false;
            WriteBytes(true, "ReadRequest", sendBytes);
            do
            {
                Thread.Sleep(10);
                retry++;
            } while (!_isNewSerialStringReceived && retry < 20);

            if (retry < 20) Logger.Debug($"Read serial string low success.");

            return retry < 20;
        }

        /// <summary>
        /// Starts a serial read: it arms high-part capture, clears the received and log-once flags,
        /// sends the broadcast read request and waits up to 20×10 ms. It must run before
        /// ReadSerialStringLow, which checks _isSerialHigh.
        /// </summary>
        public bool ReadSerialString(out string errorMessage)
        {
            errorMessage = "";
            var retry = 0;
            _readSerialHigh = true;
            _isSerialHigh = false;
            var sendBytes = new byte[] {0xF0, 0x00, 0x83, 0x32, 0xFC, 0x00};
            if (DoaNumber != 1)
                sendBytes[2] = 0x84;

            _isNewSerialStringReceived = false;
            _logSerialOnce = false;
            WriteBytes(true, "ReadRequest", sendBytes);
            do
            {
                Thread.Sleep(10);
                retry++;
            } while (!_isNewSerialStringReceived && retry < 20);

            if (retry < 20)
                Logger.Debug("Read serial string high success.");
            else
                errorMessage = "Read serial string high failed.";

            return retry < 20;
        }

        /// <summary>
        /// Cuts fields at fixed positions. From the high string it takes characters 4–13, 15–24
        /// (release date) and 26–32 (release); from the low string it takes characters 18–27
        /// (serial). The high string needs at least 33 characters and the low string at least 28,
        /// and both must be non-null, or Substring throws and nothing here catches it. The received
        /// flag is not cleared, so repeated calls re-check the same strings.
        /// </summary>
        public bool CheckSerialString(out string errorMessage)
        {
            errorMessage = "";
            if (_isNewSerialStringReceived)
            {
                DorravelMnDoa = _serialHigh.Substring(4, 10);
                FwReleaseDoa = _serialHigh.Substring(26, 7);
                FwReleaseDateDoa = _serialHigh.Substring(15, 10);
                SerialNumberDoa = _serialLow.Substring(18, 10);
                // Reformats the ten characters: "ABCDEFGHIJ" becomes "ABC-DEFGHIJ", then
                // "ABC-DE-FGHIJ". Removing index 7 then drops 'F', giving "ABC-DE-GHIJ".
                SerialNumberDoa = SerialNumberDoa.Insert(3, "-");
                SerialNumberDoa = SerialNumberDoa.Insert(6, "-");
                SerialNumberDoa = SerialNumberDoa.Remove(7, 1);
                if (!_logSerialOnce)
                {
                    Logger.Debug("{0} # {1} # {2} # {3}", DorravelMnDoa, FwReleaseDoa, FwReleaseDateDoa,
                        SerialNumberDoa);
                    _logSerialOnce = true;
                }

                // The checks stop at the first mismatch, and its message is returned in
                // errorMessage. The reference version is the same "2.00" that the constructor
                // parses.
                var errors = 0;
                var firmware = new Firmware();
                firmware.FwVersion = "2.00";
                if (!firmware.IsDorravelMnEquals(DorravelMnDoa, out errorMessage))
                    errors++;
                else if (!firmware.IsFwReleaseEquals(FwReleaseDoa, out errorMessage))
                    errors++;
                else if (!firmware.IsFwDateEquals(FwReleaseDateDoa, out errorMessage))
                    errors++;

                // Logged before the error check, so the serial appears even when the firmware
                // fields do not match.
                Logger.Info("SerialNumber on DOA: {0}", SerialNumberDoa);
                if (errors > 0)
                {
                    Logger.Debug("Error read serial string");
                    return false;
                }

                // Reset on success so that the next read cycle logs its fields again.
                _logSerialOnce = false;
                Logger.Info("DORRAVEL-MN on DOA: {0}", DorravelMnDoa);
                Logger.Info("FWRelease on DOA: {0}", FwReleaseDoa);
                Logger.Info("FWReleaseDate on DOA: {0}", FwReleaseDateDoa);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Expects three dash-separated parts with at least 3, 2 and 4 characters, e.g.
        /// "ABC-DE-GHIJ"; empty parts are dropped by the split. The 13-byte frame is the three
        /// SerialNumber header bytes, a[0..2], b[0..1], a fixed 0x30 byte and c[0..3]. A shorter
        /// part makes the indexing throw. With fewer than three parts nothing is written, but the
        /// method still waits 200 ms and returns the result of a fresh ReadSerialString.
        /// </summary>
        public bool WriteSerialString(string serial)
        {
            var myParamsBytes = new HandleBytes();
            var splitSerial = serial.Split(new[] {'-'}, StringSplitOptions.RemoveEmptyEntries);

            if (splitSerial.Length >= 3)
            {
                var a = Encoding.ASCII.GetBytes(splitSerial[0]);
                var b = Encoding.ASCII.GetBytes(splitSerial[1]);
                var c = Encoding.ASCII.GetBytes(splitSerial[2]);
                var sendBytes = myParamsBytes.GetBytes("SerialNumber", 0);
                var sendBytesNew = new[]
                    {sendBytes[0], sendBytes[1], sendBytes[2], a[0], a[1], a[2], b[0], b[1], (byte) 0x30, c[0], c[1], c[2], c[3]};
                WriteBytes("SerialNumber", sendBytesNew);
            }

            Thread.Sleep(200);
            var errorMessage = "";
            return ReadSerialString(out errorMessage);
        }

        /// <summary>
        /// Write-verify with the fixed value 1. The next two setters use 1024 and SetReferenceIdMin
        /// uses -1024.
        /// </summary>
        public bool SetReferenceDelayTime()
        {
            var retry = 0;
            int delayReference;
            var myParamsBytes = new HandleBytes();
            var referenceDelayTime = 1;
            do
            {
                var sendBytes = myParamsBytes.GetBytes("ReferenceDelayTime", referenceDelayTime);
                WriteBytes("ReferenceDelayTime", sendBytes);
                Thread.Sleep(20);
                delayReference = ReadParamsValue("ReferenceDelayTime", out var errorMessage);
                Thread.Sleep(10 * retry);
                retry++;
            } while (delayReference != 1 && retry < 5);

            return retry < 5;
        }

        public bool SetReferencePressureDownGrade()
        {
            var retry = 0;
            int pressReference;
            var myParamsBytes = new HandleBytes();
            var referencePressureDownGrade = 1024;
            do
            {
                var sendBytes =
                    myParamsBytes.GetBytes("ReferencePressureDownGrade", referencePressureDownGrade);
                WriteBytes("ReferencePressureDownGrade", sendBytes);
                Thread.Sleep(20);
                pressReference = ReadParamsValue("ReferencePressureDownGrade", out var errorMessage);
                Thread.Sleep(10 * retry);
                retry++;
            } while (pressReference != 1024 && retry < 5);

            return retry < 5;
        }

        public bool SetReferenceLowPressure()
        {
            var retry = 0;
            int pressLowReference;
            var myParamsBytes = new HandleBytes();
            var lowPressureReference = 1024;
            do
            {
                var sendBytes = myParamsBytes.GetBytes("ReferenceLowPressure", lowPressureReference);
                WriteBytes("ReferenceLowPressure", sendBytes);
                Thread.Sleep(20);
                pressLowReference = ReadParamsValue("ReferenceLowPressure", out var errorMessage);
                Thread.Sleep(10 * retry);
                retry++;
            } while (pressLowReference != 1024 && retry < 5);

            return retry < 5;
        }

        /// <summary>
        /// -1024 survives the round trip because ReadParamsValue assembles four big-endian bytes
        /// into an int. In the default unchecked context, FF FF FC 00 gives -1024.
        /// </summary>
        public bool SetReferenceIdMin()
        {
            var retry = 0;
            int refMin;
            var myParamsBytes = new HandleBytes();
            var referenceIdMin = -1024;
            do
            {
                var sendBytes = myParamsBytes.GetBytes("ReferenceIdMin", referenceIdMin);
                WriteBytes("ReferenceIdMin", sendBytes);
                Thread.Sleep(20);
                refMin = ReadParamsValue("ReferenceIdMin", out var errorMessage);
                Thread.Sleep(10 * retry);
                retry++;
            } while (refMin != -1024 && retry < 5);

            return retry < 5;
        }

        /// <summary>
        /// These motion commands send the first three bytes of the frame built for their name with
        /// value 0. They return WriteParam's send result, with no read-back.
        /// </summary>
        public bool MoveReference()
        {
            var myParamsBytes = new HandleBytes();
            var sendBytes = myParamsBytes.GetBytes("Reference", 0);
            var sendBytesNew = new[] {sendBytes[0], sendBytes[1], sendBytes[2]};
            return WriteBytes("Reference", sendBytesNew);
        }

        public bool MoveDetectPressurePlate()
        {
            var myParamsBytes = new HandleBytes();
            var sendBytes = myParamsBytes.GetBytes("DetectPressurePlate", 0);
            var sendBytesNew = new[] {sendBytes[0], sendBytes[1], sendBytes[2]};
            return WriteBytes("DetectPressurePlate", sendBytesNew);
        }

        public bool OpenClosePush()
        {
            var myParamsBytes = new HandleBytes();
            var sendBytes = myParamsBytes.GetBytes("OpenCloseSlow", 0);
            var sendBytesNew = new[] {sendBytes[0], sendBytes[1], sendBytes[2]};
            return WriteBytes("OpenCloseSlow", sendBytesNew);
        }

        public bool OpenClosePull()
        {
            var myParamsBytes = new HandleBytes();
            var sendBytes = myParamsBytes.GetBytes("OpenCloseFast", 0);
            var sendBytesNew = new[] {sendBytes[0], sendBytes[1], sendBytes[2]};
            return WriteBytes("OpenCloseFast", sendBytesNew);
        }

        public bool OpenSlow()
        {
            var myParamsBytes = new HandleBytes();
            var sendBytes = myParamsBytes.GetBytes("OpenSlow", 0);
            var sendBytesNew = new[] {sendBytes[0], sendBytes[1], sendBytes[2]};
            return WriteBytes("OpenCloseFast", sendBytesNew);
        }

        public bool OpenFast()
        {
            var myParamsBytes = new HandleBytes();
            var sendBytes = myParamsBytes.GetBytes("OpenFast", 0);
            var sendBytesNew = new[] {sendBytes[0], sendBytes[1], sendBytes[2]};
            return WriteBytes("OpenCloseFast", sendBytesNew);
        }

        public bool CloseSlow()
        {
            var myParamsBytes = new HandleBytes();
            var sendBytes = myParamsBytes.GetBytes("CloseSlow", 0);
            var sendBytesNew = new[] {sendBytes[0], sendBytes[1], sendBytes[2]};
            return WriteBytes("OpenCloseFast", sendBytesNew);
        }

        public bool CloseFast()
        {
            var myParamsBytes = new HandleBytes();
            var sendBytes = myParamsBytes.GetBytes("CloseFast", 0);
            var sendBytesNew = new[] {sendBytes[0], sendBytes[1], sendBytes[2]};
            return WriteBytes("OpenCloseFast", sendBytesNew);
        }

        /// <summary>
        /// Both overloads pass WriteParam's result through and always target the current DoaNumber.
        /// </summary>
        public bool WriteBytes(string logString, byte[] sendBytes)
        {
            if (WriteParam(sendBytes, DoaNumber))
                return true;

            return false;
        }

        /// <summary>
        /// Routes through the broadcast WriteParam overload.
        /// </summary>
        public bool WriteBytes(bool isBroadcast, string logString, byte[] sendBytes)
        {
            if (WriteParam(isBroadcast, sendBytes, DoaNumber))
                return true;

            return false;
        }

        /// <summary>
        /// DOA 1 is sent to 131 and any other DoaNumber to 132. Up to four send attempts are made,
        /// with 20, 40, 60 and 80 ms pauses after failures. False comes back when all four fail or
        /// an exception is thrown.
        /// </summary>
        public bool WriteParam(byte[] bytes, int doaNumber)
        {
            try
            {
                int retry = 1;
                if (doaNumber == 1)
                {
                    while (retry < 5 && !_dBusComm.SendMessage(131, bytes))
                    {
                        Thread.Sleep(retry * 20);
                        retry++;
                    }
                }
                else
                {
                    while (retry < 5 && !_dBusComm.SendMessage(132, bytes))
                    {
                        Thread.Sleep(retry * 20);
                        retry++;
                    }
                }
                // This pause follows every call, successful or not, so each write costs at least
                // 20 ms.
                Thread.Sleep(20);
                return retry < 5;
            }
            catch(Exception ex)
            {
                Logger.Error("Error in function DBusDom.WriteParam: {0}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Uses the same retry schedule as the other overload, but every attempt goes to target 0
        /// for both device numbers. Callers select the device inside the frame, as the serial
        /// requests do with byte 2.
        /// </summary>
        public bool WriteParam(bool broadcast, byte[] bytes, int doaNumber)
        {
            try
            {
                int retry = 1;
                if (doaNumber == 1)
                {
                    while (retry < 5 && !_dBusComm.SendMessage(0, bytes))
                    {
                        Thread.Sleep(retry * 20);
                        retry++;
                    }
                }
                else
                {
                    while (retry < 5 && !_dBusComm.SendMessage(0, bytes))
                    {
                        Thread.Sleep(retry * 20);
                        retry++;
                    }
                }
                Thread.Sleep(20);
                return retry < 5;
            }
            catch (Exception ex)
            {
                Logger.Error("Error in function DBusDom.WriteParam: {0}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Sends the three-byte read frame for the name, then re-reads the ReceivedBytes buffer
        /// until it holds a frame whose byte 2 equals the requested parameter id and whose header
        /// is not 9540. It polls up to 100 times at 10 ms, about 1 s.
        /// </summary>
        public int ReadParamsValue(string name, out string errorMessage)
        {
            errorMessage = "";
            try
            {
                var myParamsBytes = new HandleBytes();
                var sendBytes = myParamsBytes.GetBytes(name, 0);
                var sendBytesNew = new[] {sendBytes[0], sendBytes[1], sendBytes[2]};
                WriteParam(sendBytesNew, DoaNumber);
                var bytes = GetReceivedBytes();
                var receivedBytesHeaderCompare = bytes[0] * 0x100 + bytes[1];
                var parameterId = bytes[2];
                var retryCount = 0;
                //Wert wird vom Controller nicht quitiert
                //wenn Parameter 9540 empfangen dann ist es der falsche Parameter
                //ansonsten darf jeder andere problemlos empfangen werden
                while ((receivedBytesHeaderCompare == 9540 || parameterId != sendBytes[2]) && retryCount < 100)
                {
                    bytes = GetReceivedBytes();
                    receivedBytesHeaderCompare = bytes[0] * 0x100 + bytes[1];
                    parameterId = bytes[2];
                    Thread.Sleep(10);
                    retryCount++;
                }

                // A timeout only sets errorMessage and logs. The value below is still decoded from
                // whatever the buffer holds, so callers get a number rather than a failure flag.
                if (retryCount >= 100)
                {
                    errorMessage = $"Error read parameter {receivedBytesHeaderCompare} - {BitConverter.ToString(bytes)}";
                    Logger.Error($"Error read parameter {receivedBytesHeaderCompare} - {BitConverter.ToString(bytes)}");
                }
                
                // A 50 ms pause before decoding; the write-verify loops add their own waits on top
                // of it.
                Thread.Sleep(50);
                // Bytes 3..6 form a big-endian 32-bit value: 00 00 08 FC gives 8·256 + 252 = 2300.
                // A buffer shorter than 7 bytes throws, and the catch turns that into -1.
                var readParameter = bytes[3] * 0x1000000 + bytes[4] * 0x10000 + bytes[5] * 0x100 + bytes[6];
                return readParameter;
            }
            catch (Exception ex)
            {
                Logger.Error("Exception ReadParamsValue: {0}", ex);
                return -1;
            }
        }

        /// <summary>
        /// A variant for per-device parameters: it sets byte 3 to 0x01 and sends the whole frame,
        /// not just three bytes. A reply is accepted as soon as its first two bytes match the
        /// request's header; the parameter byte is not compared.
        /// </summary>
        public int ReadDorravelParamsValue(string name, out string errorMessage)
        {
            errorMessage = "";
            try
            {
                var myParamsBytes = new HandleBytes();
                var sendBytes = myParamsBytes.GetBytes(name, 0);
                sendBytes[3] = 0x01; //read from DORRAVEL
                var headerBytes = sendBytes[0] * 0x100 + sendBytes[1];
                WriteParam(sendBytes, DoaNumber);
                var bytes = GetReceivedBytes();
                var receivedBytesHeaderCompare = bytes[0] * 0x100 + bytes[1];
                var retryCount = 0;
                //Wert wird vom Controller nicht quitiert
                while (receivedBytesHeaderCompare != headerBytes && retryCount < 100)
                {
                    bytes = GetReceivedBytes();
                    receivedBytesHeaderCompare = bytes[0] * 0x100 + bytes[1];
                    Thread.Sleep(10);
                    retryCount++;
                }

                if (retryCount >= 100)
                {
                    errorMessage = $"Error read parameter {receivedBytesHeaderCompare} - {BitConverter.ToString(bytes)}";
                    Logger.Error($"Error read parameter {receivedBytesHeaderCompare} - {BitConverter.ToString(bytes)}");
                }

                Thread.Sleep(50);
                // Only byte 6 is returned, so results range from 0 to 255, or -1 after an
                // exception.
                var readParameter = bytes[6];
                return readParameter;
            }
            catch (Exception ex)
            {
                Logger.Error("Exception ReadParamsValue: {0}", ex);
                return -1;
            }
        }

        /// <summary>
        /// A single send with no retry, then a wait of up to 20×20 ms, about 400 ms, for
        /// DataReceived. The flag is cleared whether or not it was set. ReceivedValue is returned
        /// even after a timeout, and 0 comes back on an exception.
        /// </summary>
        public int ReadParam(byte[] bytes, int doaNumber)
        {
            var loop = 0;
            try
            {
                if (doaNumber == 1)
                {
                    _dBusComm.SendMessage(131, bytes);
                    while (!_dBusComm.DataReceived && loop < 20)
                    {
                        loop++;
                        Thread.Sleep(20);
                    }

                    _dBusComm.DataReceived = false;
                }
                else
                {
                    _dBusComm.SendMessage(132, bytes);
                    while (!_dBusComm.DataReceived && loop < 20)
                    {
                        loop++;
                        Thread.Sleep(20);
                    }

                    _dBusComm.DataReceived = false;
                }

                return _dBusComm.ReceivedValue;
            }
            catch (Exception ex)
            {
                Logger.Error("Error in function DBusDom.WriteParam: {0}", ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Each call asks the link again, which is why the read loops call it on every poll.
        /// </summary>
        public byte[] GetReceivedBytes()
        {
            return _dBusComm.ReceivedBytes;
        }

        /// <summary>
        /// Zeroes, in place, the array that the link's ReceivedBytes property returns.
        /// </summary>
        public void ClearReceivedBytes()
        {
            for (var i = 0; i < _dBusComm.ReceivedBytes.Length; i++) _dBusComm.ReceivedBytes[i] = 0;
        }

        /// <summary>
        /// Thin accessors for the link's init-request flag and error code.
        /// </summary>
        public bool IsInitRequest() => _dBusComm.InitRequest;
        public void SetInitRequest(bool state) => _dBusComm.InitRequest = state;

        public string ErrorCode() => _dBusComm.ErrorCode;
        public void SetErrorCode(string state) => _dBusComm.ErrorCode = state;
    }

    //the class for Deserialise configurations 
    public class FirmwareVersions
    {
        /// <summary>
        /// Plain settable string properties, which XamlReader can fill from markup.
        /// </summary>
        public string Version { get; set; }
        public string DorravelMnr { get; set; }
        public string FwRelease { get; set; }
        public string FwDate { get; set; }
    }

    //the list wrapper 
    public class FirmwareList : List<FirmwareVersions>
    {
    }

    //the class with helper methods to load configuration
    public static class FirmwareLoader
    {
        /// <summary>
        /// Opens the file read-only and parses it with XamlReader. The root element must be a
        /// FirmwareList or the cast throws InvalidCastException, and FileMode.Open throws if the
        /// file does not exist.
        /// </summary>
        public static FirmwareList Load(string filename)
        {
            return (FirmwareList) System.Windows.Markup.XamlReader.Load(
                new System.IO.FileStream(filename, System.IO.FileMode.Open, System.IO.FileAccess.Read));
        }
    }
}
