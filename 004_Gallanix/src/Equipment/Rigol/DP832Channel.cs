/*
 * Represents one output channel of the supply. Setting Voltage, Current or Output sends the
 * matching SCPI command through the shared commander, and setting Voltage or Current also records
 * the setpoint as a signal. Trigger, called by the device's polling loop, queries the measured
 * voltage and current and the regulation mode and records them. The constructor reads the current
 * output state from the device so Output starts in step with the hardware.
 */
using Gallanix.Logging;
using SignalManagement;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Gallanix.Equipment.Rigol
{
   public class DP832Channel
   {
      private static readonly ILogger Logger = Logging.Logger<DP832Channel>.Create();
      private readonly string _deviceName;
      private readonly int _index;
      private readonly IScpiCommander _commander;
      private double _current;

      private double _voltage;

      private bool _output;

      private Signal<double> _voltageSignal;
      private Signal<double> _currentSignal;
      private Signal<double> _actualVoltageSignal;
      private Signal<double> _actualCurrentSignal;
      private Signal<int> _modeSignal;
      
      /// <summary>
      /// The getter returns the cached value and does not query the device again.
      /// </summary>
      public bool Output
      {
         get => _output;
         set
         {
            _output = value;
            if (_output)
               _commander.ExecuteCommand($"OUTP:STATE CH{_index} ,ON");
            else
               _commander.ExecuteCommand($"OUTP:STATE CH{_index} ,OFF");
         }
      }

      public double Voltage
      {
         get => _voltage;
         set
         {
            _voltage = value;
            _voltageSignal.AddValue(_voltage);
            // Invariant culture keeps a decimal point in the command, so 12.5 is sent as 12.5 and
            // never as 12,5.
            string command = _voltage.ToString(CultureInfo.InvariantCulture);
            _commander.ExecuteCommand($"SOUR{_index}:VOLT {command}");
         }
      }
      public double Current
      {
         get => _current;
         set
         {
            _current = value;
            _currentSignal.AddValue(_current);
            string command = _current.ToString(CultureInfo.InvariantCulture);
            _commander.ExecuteCommand($"SOUR{_index}:CURR {command}");
         }
      }
      public double ActualVoltage { get; private set; }

      public double ActualCurrent { get; private set; }

      public DP832Channel(string deviceName, int index, IScpiCommander commander)
      {
         _deviceName = deviceName;
         _index = index;
         _commander = commander;
         _voltageSignal = new Signal<double>(_deviceName, $"CH{_index}:VSET");
         _currentSignal = new Signal<double>(_deviceName, $"CH{_index}:ISET");
         _actualCurrentSignal = new Signal<double>(_deviceName, $"CH{_index}:IOUT");
         _actualVoltageSignal = new Signal<double>(_deviceName, $"CH{_index}:VOUT");
         _modeSignal = new Signal<int>(_deviceName, $"CH{_index}:MODE");
         // Any reply containing ON marks the output as on; an empty reply from a failed query
         // leaves it off.
         if (_commander.ExecuteQuery($"OUTP:STAT? CH{_index}").Contains("ON"))
            _output = true;
      }

      public IEnumerable<ISignal> GetSignals()
      {
         yield return _modeSignal;
         yield return _voltageSignal;
         yield return _actualVoltageSignal;
         yield return _currentSignal;
         yield return _actualCurrentSignal;
      }

      public void Trigger()
      {
         // The reply is split on commas. Only a three-field reply is used, with field 0 as voltage
         // and field 1 as current. Any other reply leaves the previous values unchanged.
         var measResult = _commander.ExecuteQuery($"MEAS:ALL? CH{_index}");
         var measResults = measResult.Split(',');

         if (measResults.Length == 3)
         {
            try
            {
               var actvoltage = double.Parse(measResults[0], CultureInfo.InvariantCulture);
               var actcurrent = double.Parse(measResults[1], CultureInfo.InvariantCulture);

               // Values above 1000 are recorded as 0.
               if (actvoltage > 1000)
                  actvoltage = 0;
               if (actcurrent > 1000)
                  actcurrent = 0;
               ActualVoltage = actvoltage;
               ActualCurrent = actcurrent;
               _actualVoltageSignal.AddValue(ActualVoltage);
               _actualCurrentSignal.AddValue(ActualCurrent);
            }
            catch (Exception)
            {
            }
         }
         // The mode maps CV to 0, CC to 1 and UR to 2. Any other reply, including an empty one,
         // adds no value for this poll.
         var outp = _commander.ExecuteQuery($"OUTP:MODE? CH{_index}").Trim();

         if (outp == "CV")
         {
            _modeSignal.AddValue(0);
         }
         else if (outp == "CC")
         {
            _modeSignal.AddValue(1);
         }
         if (outp == "UR")
         {
            _modeSignal.AddValue(2);
         }
      }
      
   }
}
