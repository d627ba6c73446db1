/*
 * Interprets text commands made of '#'-separated fields and applies them to measurements and
 * sensors held by the shell view model, returning the response lines in a RegFuncResult. Run
 * splits the message, stores it and the shell in static fields, and dispatches on the first field
 * to ControlMeasurement or ControlSensor, which read those fields by position. Because the state
 * is static, concurrent Run calls would overwrite each other's message. Unknown commands produce
 * an empty result, which RegFuncResult serializes as "Error".
 */
using System.Collections.Generic;
using System.Linq;
using GALLANIX.DalleNix.ViewModel.Devices;
using SignalManagement;
using Caliburn.Micro;
using GALLANIX.DalleNix.ViewModel;

namespace GALLANIX.DalleNix.Model.Structures
{
    public static class RegisteredFunctions
    {
        /// <summary>
        /// Set on each Run call and read by both handlers; they must only be called after Run has
        /// assigned it.
        /// </summary>
        private static ShellViewModel _shellViewModel;
        private static string[] _message;

        /// <summary>
        /// A message with fewer than two fields, or a first field that is neither "Measurement" nor
        /// "Sensor", returns an empty result without touching the shell. For example,
        /// "Measurement#Help" splits into ["Measurement", "Help"] and goes to ControlMeasurement.
        /// </summary>
        public static RegFuncResult Run(ShellViewModel shellViewModel, string message)
        {
            RegFuncResult res = new RegFuncResult();

            _shellViewModel = shellViewModel;
            _message = message.Split('#');

            if (_message.Length >= 2)
            {
                switch (_message[0])
                {
                    case "Measurement":
                        res = ControlMeasurement();
                        break;
                    case "Sensor":
                        res = ControlSensor();
                        break;
                }
            }
            return res;
        }

        #region Measurment
        /// <summary>
        /// Handles "CREATE" and "Help", and otherwise treats field 1 as a measurement name and
        /// field 2 as the sub-command. Fields are read by index without length checks, so a command
        /// with too few fields throws, and nothing here catches it. An unknown sub-command returns
        /// an empty result.
        /// </summary>
        private static RegFuncResult ControlMeasurement()
        {
            RegFuncResult res = new RegFuncResult();

            if (_message[1] == "CREATE")//Create
            {
                // CREATE needs exactly three fields; "Measurement#CREATE" or one with extra fields
                // returns an empty result and creates nothing.
                if (_message.Count() == 3)
                {
                    _shellViewModel.CreateMeasurement(_message[2]);
                    res.AddToResult("Measurement " + _message[2] + " is created.");
                }
            }
            else if (_message[1] == "Help")
            {
                res.AddToResult("##########################################################");
                res.AddToResult("################### Measurement Help #####################");
                res.AddToResult("##########################################################");
                res.AddToResult("Measurement#CREATE#Measurement1 \t:Create Measurement1");
                res.AddToResult("Measurement#Measurement1#CHANGE#Default \t:Change the name of measurement <Default> ");
                res.AddToResult("Measurement#Measurement1#START \t:Start Measurement Measurement1 ");
                res.AddToResult("Measurement#Measurement1#STOP \t:Stop Measurement Measurement1 ");
                res.AddToResult("Measurement#Measurement1#TRIGGER#0 \t:Set the Trigger option of Measurement1 from 0 to N ");
                res.AddToResult("Measurement#Measurement1#TRIGGER#List \t:Get the available trigger options of Measurement1");
                res.AddToResult("Measurement#Measurement1#TRIGGER#Get \t:Get the selected trigger option of Measurement1");
                res.AddToResult("Measurement#Measurement1#COMMENT \t:Set the comment of Measurement1 <COMMENT> ");
                res.AddToResult("Measurement#Measurement1#COMMENT#Get \t:Set the comment of Measurement1 <COMMENT> ");
                res.AddToResult("Measurement#Measurement1#STARTAFTER#60 \t:Set the starting time of Measurement1");
                res.AddToResult("Measurement#Measurement1#STARTAFTER#Get \t:Set the starting time of Measurement1");
                res.AddToResult("Measurement#Measurement1#AUTOSTOP#60 \t:Set the stoping time of Measurement1 in seconds");
                res.AddToResult("Measurement#Measurement1#AUTOSTOP#Get \t:Set the stoping time of Measurement1 in seconds");
                res.AddToResult("Measurement#Measurement1#INCLUDEDEVICENAMES#0 \t:Set if the headers in log file should include device names");
                res.AddToResult("Measurement#Measurement1#INCLUDEDEVICENAMES#Get \t:Set if the headers in log file should include device names");
                res.AddToResult("Measurement#Measurement1#SIGNALS#List \t:Get the list of available signals");
                res.AddToResult("Measurement#Measurement1#SIGNALS#REFRESH \t:Refresh the list of signals");
                res.AddToResult("Measurement#Measurement1#SIGNALS#ALL \t:Set all signals on the list checked");
                res.AddToResult("Measurement#Measurement1#SIGNALS#Signal1#ON \t:Set individual signal on the list as ON/OFF");
                res.AddToResult("##########################################################");
            }
            else
            {
                // Looks up the first measurement view model whose Name equals field 1; names are
                // compared case-sensitively.
                var measurementViewModel = _shellViewModel.MeasurementViewModels.OfType<MeasurementViewModel>().ToList().Where(m => m.Name == _message[1]).FirstOrDefault();

                if (measurementViewModel != null)
                {
                    switch (_message[2])
                    {
                        case "CHANGE":
                            measurementViewModel.Name = _message[3];
                            res.AddToResult("Measurement Name " + _message[1] + " is changed to " + _message[3] + ".");
                            break;
                        case "COMMENT":
                            // With "Get" the comment is left as is, but the notification and the
                            // report still run, so Get simply echoes the current comment.
                            if (_message[3] != "Get")
                                measurementViewModel.Comment = _message[3];
                            measurementViewModel.NotifyOfPropertyChange("Comment");
                            res.AddToResult("Measurement Comment " + measurementViewModel.Comment + " is updated.");
                            break;
                        case "INCLUDEDEVICENAMES":
                            // Only "1" or "0" change the flag; any other value, including "Get",
                            // just reports the current setting.
                            if (_message[3] == "1" || _message[3] == "0")
                            {
                                measurementViewModel.IncludeDeviceNames = _message[3] == "1" ? true : false;
                            }
                            if (measurementViewModel.IncludeDeviceNames)
                            {
                                res.AddToResult("Device Names are included in logging file.");
                            }
                            else
                            {
                                res.AddToResult("Device Names are NOT included in logging file.");
                            }
                            break;
                        case "START":
                            measurementViewModel.StartMeasurement();
                            res.AddToResult("Measurement " + _message[1] + " is started!");
                            break;
                        case "STOP":
                            measurementViewModel.StopMeasurement();
                            res.AddToResult("Measurement " + _message[1] + " is stopped!");
                            break;
                        case "SIGNALS":
                            // Field 3 selects REFRESH, ALL, List, or otherwise a signal source
                            // name with the signal name in field 4 and the state in field 5.
                            if (_message[3] == "REFRESH")
                            {
                                measurementViewModel.Update();
                                measurementViewModel.NotifyOfPropertyChange("SignalManagerTreeViewModel");
                                res.AddToResult("Measurement " + _message[1] + " Signal List is updated!");
                            }
                            else if (_message[3] == "ALL")
                            {
                                // ALL sets IsChecked only on each top-level source; the children
                                // are not set here directly.
                                foreach (var signalSource in measurementViewModel.SignalManagerTreeViewModel.SignalSources)
                                    signalSource.IsChecked = true;
                                res.AddToResult("Measurement " + _message[1] + ", All signals on the list are checked!");
                            }
                            else if (_message[3] == "List")
                            {
                                res.AddToResult("##########################################################");
                                res.AddToResult("##################### Signal List #######################");
                                res.AddToResult("##########################################################");
                                foreach (var signalSource in measurementViewModel.SignalManagerTreeViewModel.SignalSources)
                                {
                                    // Assumes every child of a source is a SignalViewModel; the
                                    // cast in the foreach throws for any other type.
                                    foreach (SignalViewModel signal in signalSource.Children)
                                    {
                                        res.Results.Add(string.Format("Signal > {0} {1}:{2}", signal.IsChecked, signalSource.Name, signal.Name));
                                    }
                                }
                                res.AddToResult("##########################################################");
                            }
                            else
                            {
                                var signalSource = measurementViewModel.SignalManagerTreeViewModel.SignalSources.Where(s => s.Name == _message[3]).FirstOrDefault();

                                if (signalSource != null)
                                {
                                    var signal = signalSource.Children.Where(s => ((SignalViewModel)s).Name == _message[4]).FirstOrDefault();

                                    if (signal != null)
                                    {
                                        // Only the exact text "ON" switches a signal on; anything
                                        // else, including "on" or "OFF", switches it off.
                                        signal.IsChecked = (_message[5] == "ON") ? true : false;
                                        res.Results.Add(string.Format("Signal > {0} {1}:{2}", signal.IsChecked, signalSource.Name, ((SignalViewModel)signal).Name));
                                    }
                                    else
                                    {
                                        res.Results.Add("Failure: " + _message[4] + " is not available!");
                                    }
                                }
                                else
                                {
                                    res.Results.Add("Failure: " + _message[3] + " is not available!");
                                }
                            }
                            break;
                        case "TRIGGER":
                            if (_message[3] == "List")
                            {
                                res.AddToResult("##########################################################");
                                res.AddToResult("##################### Trigger List #######################");
                                res.AddToResult("##########################################################");
                                int index = 0;
                                foreach (ITriggerSource triggerSource in measurementViewModel.TriggerSources)
                                {
                                    // The printed index is the position in TriggerSources, which
                                    // is the number that "TRIGGER#<n>" expects for selection.
                                    res.Results.Add(string.Format("{0} > {1}", index, triggerSource.TriggerSourceName.Trim().Replace("\r", "")));
                                    index++;
                                }
                                res.AddToResult("##########################################################");
                            }
                            else if (_message[3] == "Get")
                            {
                                res.AddToResult("Measurement " + _message[1] + " trigger source is set as " + measurementViewModel.TriggerSource?.TriggerSourceName);
                            }
                            else if (int.TryParse(_message[3], out int triggerIndex) && triggerIndex >= 0 && triggerIndex < measurementViewModel.TriggerSources.Count)
                            {
                                measurementViewModel.TriggerSource = measurementViewModel.TriggerSources[triggerIndex];
                                res.AddToResult("Measurement " + _message[1] + " trigger source is set as " + measurementViewModel.TriggerSource.TriggerSourceName);
                            }
                            else
                            {
                                res.Results.Add("Failure: " + _message[3] + " is not available!");
                            }
                            break;
                        case "STARTAFTER":
                            // "Get" turns into the current delay if delayed start is on, else 0,
                            // and the branch below re-applies that value; any other text must
                            // parse as an integer or int.Parse throws. For example,
                            // "STARTAFTER#60" enables a 60 s delay and "STARTAFTER#0" or a
                            // negative value turns it off.
                            int time = _message[3] != "Get" ? int.Parse(_message[3]) : measurementViewModel.DelayedStart ? measurementViewModel.DelayedStartSeconds : 0;
                            if (time > 0)
                            {
                                measurementViewModel.DelayedStart = true;
                                measurementViewModel.DelayedStartSeconds = time;
                                res.AddToResult(string.Format("Measurement {0} will start after {1} seconds.", _message[1], time));
                            }
                            else
                            {
                                measurementViewModel.DelayedStart = false;
                                res.AddToResult("Measurement " + _message[1] + " time delaying is deactivated.");
                            }
                            break;
                        case "AUTOSTOP":
                            // Same rules as STARTAFTER: "Get" echoes and re-applies the current
                            // timeout, values of 0 or less disable auto stop, and non-numeric text
                            // throws.
                            int timeout = _message[3] != "Get" ? int.Parse(_message[3]) : measurementViewModel.AutoStop ? measurementViewModel.AutoStopSeconds : 0;
                            if (timeout > 0)
                            {
                                measurementViewModel.AutoStop = true;
                                measurementViewModel.AutoStopSeconds = timeout;
                                res.AddToResult(string.Format("Measurement {0} will stop after {1} seconds.", _message[1], timeout));
                            }
                            else
                            {
                                measurementViewModel.AutoStop = false;
                                res.AddToResult("Measurement " + _message[1] + " auto stopping is deactivated.");
                            }
                            break;
                    }
                }
                else
                {
                    // Reached when no measurement has the name given in field 1, including for any
                    // unmatched keyword.
                    res.Results.Add("Measurment is not available!");
                }

            }
            return res;
        }
        #endregion

        #region Sensor
        /// <summary>
        /// Handles the keywords AutoDetect, AutoConnect, List, Help and Connect in field 1, and
        /// otherwise treats field 1 as a sensor display name and field 2 as the action. A two-field
        /// message that matches none of the keywords throws when field 2 is read.
        /// </summary>
        private static RegFuncResult ControlSensor()
        {
            RegFuncResult res = new RegFuncResult();

            if (_message[1] == "AutoDetect")
            {
                // The list printed below is whatever USBDevices holds right after GetDevices
                // returns.
                _shellViewModel.GetDevices();

                res.AddToResult("##########################################################");
                res.AddToResult("###################### Sensor List #######################");
                res.AddToResult("##########################################################");
                int i = 0;
                foreach (var item in _shellViewModel.USBDevices)
                {
                    res.Results.Add(string.Format("{0} > {1} @ {2}",i, item.ConnectedDeviceName, item.ComPort));
                    i++;
                }
                res.AddToResult("##########################################################");
            }
            else if (_message[1] == "AutoConnect")
            {
                // Only "ALL" is acted on; any other value in field 2 returns an empty result.
                if (_message[2] == "ALL")
                {
                    _shellViewModel.AutoConnectAll();
                    res.AddToResult("AutoConnection is completed!");
                }
            }
            else if (_message[1] == "List")
            {
                res.AddToResult("##########################################################");
                res.AddToResult("################# Connected Sensor List ##################");
                res.AddToResult("##########################################################");
                // Only menu entries implementing IServerViewModel count as connected sensors, and
                // they are listed by DisplayName.
                foreach (var sensorScreen in _shellViewModel.SensorScreensMenu.Where(s => s is IServerViewModel))
                {
                    res.Results.Add(sensorScreen.DisplayName);
                }
                res.AddToResult("##########################################################");
            }
            else if (_message[1] == "Help")
            {
                res.AddToResult("##########################################################");
                res.AddToResult("###################### Sensor Help #######################");
                res.AddToResult("##########################################################");
                res.AddToResult("Sensor#AutoDetect \t:starts auto detection and list them");
                res.AddToResult("Sensor#AutoConnect#ALL \t:detects available sensors and connect automatically all of them ");
                res.AddToResult("Sensor#List \t:List of connected sensors");
                res.AddToResult("Sensor#Connect#Fenririo#COM23 \t:Start a connection to Fenririo Sensor at ComPort 23 ");
                res.AddToResult("Sensor#Sensor1#StartMeasurement \t:Start Measurement of Sensor1 ");
                res.AddToResult("Sensor#Sensor1#StopMeasurement \t:Stop Measurement of Sensor1 ");
                res.AddToResult("Sensor#Sensor1#ReadConfiguration \t:Read Configurations of Sensor1 ");
                res.AddToResult("##########################################################");
            }
            else if (_message[1] == "Connect")
            {
                // Only this one sensor type can be connected by command; any other type in field 2
                // returns an empty result.
                if (_message[2] == "Fenririo")
                {
                    try
                    {
                        // Field 3 is the port name, such as COM23; any exception while creating or
                        // registering the sensor becomes a single failure line.
                        var fenririoViewModel = new ViewModel.Fenririo.FenririoViewModel(_message[3]);
                        _shellViewModel.DaltavexSensorViewModels.Add(fenririoViewModel);
                        _shellViewModel.SensorScreensMenu.Add(fenririoViewModel);
                        // Every measurement is updated so its signal list includes the newly added
                        // sensor.
                        foreach (var res1 in _shellViewModel.MeasurementViewModels)
                        {
                            (res1 as MeasurementViewModel)?.Update();
                        }
                        res.AddToResult(fenririoViewModel.Name + " is connected at " + _message[3]);
                    }
                    catch
                    {
                        res.AddToResult("Sensor " + _message[1] + " at " + _message[3] + " can not be connected.");
                    }
                }
            }
            else if (_message[2] == "StartMeasurement")
            {
                // Finds the first menu entry whose DisplayName equals field 1 and casts it to
                // IServerViewModel; if none is found, the result stays empty.
                var sensorViewModel = (IServerViewModel)(_shellViewModel.SensorScreensMenu.Where(a => a.DisplayName == _message[1]).FirstOrDefault());

                if (sensorViewModel != null)
                {
                    sensorViewModel.StartMeasurement();
                    res.AddToResult("Measurement " + sensorViewModel.Name + " is started.");
                }
            }
            else if (_message[2] == "StopMeasurement")
            {
                var sensorViewModel = (IServerViewModel)(_shellViewModel.SensorScreensMenu.Where(a => a.DisplayName == _message[1]).FirstOrDefault());

                if (sensorViewModel != null)
                {
                    sensorViewModel.StopMeasurement();
                    res.AddToResult("Measurement " + sensorViewModel.Name + " is stopped.");
                }
            }
            else if (_message[2] == "ReadConfiguration")
            {
                var sensorViewModel = (IServerViewModel)(_shellViewModel.SensorScreensMenu.Where(a => a.DisplayName == _message[1]).FirstOrDefault());

                if (sensorViewModel != null)
                {
                    // Each key/value pair returned by the sensor becomes one "key: value" line
                    // between the banner lines.
                    Dictionary<string, string> keyValuePairs = sensorViewModel.ReadConfiguration();
                    res.AddToResult("##########################################################");
                    res.AddToResult("#################### Configurations ######################");
                    res.AddToResult("##########################################################");

                    foreach (var item in keyValuePairs)
                    {
                        res.AddToResult(item.Key + ": " + item.Value);
                    }
                    res.AddToResult("##########################################################");
                }
            }
            return res;
        }
        #endregion
    }
}
