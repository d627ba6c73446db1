/*
 * Connects over VISA to a three-channel power supply and serves as the IScpiCommander that its
 * DP832Channel objects use to send commands and queries. The constructor picks the first local USB
 * resource whose name contains the configured address, creates the three channels, and applies the
 * configured voltage and current to each. It then registers with the signal manager and starts a
 * background loop that polls every channel every 500 ms. Writes and queries lock the session, so
 * the poll loop and setter calls from other threads cannot interleave a query with its reply.
 */
using Caliburn.Micro;
using NationalInstruments.VisaNS;
using SignalManagement;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Gallanix.Logging;

namespace Gallanix.Equipment.Rigol
{
   public class DP832 : ISignalSource, IScpiCommander, IHaveMeasurementMetadata
   {
      /// <summary>
      /// Shared by all instances and starting at 1, so the first supply is named DP832_1, the next
      /// DP832_2.
      /// </summary>
      private static int DeviceIndex = 1;
      private static ILogger Logger = Logging.Logger<DP832>.Create();

      private readonly DP832Configuration _dp832Configuration;

      private readonly MessageBasedSession _session;

      private readonly List<DP832Channel> _channels;

      public IEnumerable<DP832Channel> Channels => _channels;

      public DP832(DP832Configuration dp832Configuration)
      {
         _dp832Configuration = dp832Configuration;
         Logger.Info("Creating RigolDP832: {0}", dp832Configuration);
         Name = $"DP832_{DeviceIndex}";
         DeviceIndex++;
         var resources = ResourceManager.GetLocalManager();
         var resource = resources.FindResources("USB?*");
         // Any resource whose name contains the address as a substring matches, and the first such
         // resource is used.
         var certainResource = resource.FirstOrDefault(n => n.Contains(_dp832Configuration.VisaAddress));
         if (certainResource != null)
         {
            _session = new MessageBasedSession(certainResource);
         }
         else
         {
            throw new ArgumentException(string.Format("VISA address {0} does not exist!", _dp832Configuration.VisaAddress), nameof(dp832Configuration));
         }
         // Each channel queries its output state in its constructor, so the session must be open
         // before the channels are created.
         _channels = new List<DP832Channel>
         {
            new DP832Channel(Name, 1, this),
            new DP832Channel(Name, 2, this),
            new DP832Channel(Name, 3, this),
         };
         // Each assignment sends a SOUR command through ExecuteCommand, so the configured values
         // are written to the device at construction.
         _channels[0].Voltage = _dp832Configuration.Voltage1;
         _channels[1].Voltage = _dp832Configuration.Voltage2;
         _channels[2].Voltage = _dp832Configuration.Voltage3;

         _channels[0].Current = _dp832Configuration.Current1;
         _channels[1].Current = _dp832Configuration.Current2;
         _channels[2].Current = _dp832Configuration.Current3;

         // Registered once its channels exist: a DP832 whose address is not found stays out of
         // the signal manager, whose signal list would otherwise fail on it.
         IoC.Get<ISignalManager>().RegisterSignalSource(this);
         // The polling loop has no exit condition and runs for the life of the process.
         Task.Factory.StartNew(IOTask);
      }

      public IEnumerable<ISignal> GetSignals()
      {
         var signals = new List<ISignal>();
         foreach (var channel in Channels)
         {
            signals.AddRange(channel.GetSignals());
         }
         return signals;
      }

      public string Name { get; }

      private void IOTask()
      {
         while (true)
         {
            foreach (var channel in Channels)
            {
               channel.Trigger();
            }
            Thread.Sleep(500);
         }
      }



      /// <summary>
      /// Exceptions are logged and not rethrown, so a failed write is visible only in the log.
      /// </summary>
      public void ExecuteCommand(string command)
      {
         try
         {
            lock (_session)
            {
               _session.Write(command);
            }
         }
         catch (Exception e)
         {
            Logger.Error(e.Message);
         }
      }

      /// <summary>
      /// The write and the read happen under one lock so the reply belongs to this query. On
      /// failure the error is logged and an empty string is returned, which callers receive as an
      /// ordinary reply.
      /// </summary>
      public string ExecuteQuery(string query)
      {
         string returnString = "";
         try
         {
            lock (_session)
            {
               _session.Write(query);
               returnString = _session.ReadString();
            }            
         }
         catch (Exception e)
         {
            Logger.Error(e.Message);
         }

         return returnString;
      }

      /// <summary>
      /// Returns a single line with the VISA address, separated from its label by a tab.
      /// </summary>
      public IEnumerable<string> GetMetadata()
      {
         return new List<string>
         {
            $"VISA Address:\t{_dp832Configuration.VisaAddress}"
         };
      }
   }
}
