using Gallanix.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;

namespace SignalManagement
{
    /// <summary>
    /// Central manager for logging and signal measurements
    /// </summary>
    public class SignalManager : ISignalManager
    {
        private static ILogger Logger = Gallanix.Logging.Logger<SignalManager>.Create();
        private StreamWriter _streamWriter;
        private FileStream _fileStream;

        /// <summary>
        /// The directory where logging files are being written
        /// </summary>
        public string LoggingDirectory { get; set; }

        /// <summary>
        /// Event that is invoked when the signals change (when a source is changed)
        /// </summary>
        public EventHandler SignalsChangedEvent { get; set; }
        private List<ISignalSource> _signalSources = new List<ISignalSource>();
        private List<ITriggerSource> _triggerSources = new List<ITriggerSource>();
        private readonly List<ISignal> _signals = new List<ISignal>();
        private readonly Stopwatch _stopwatch = new Stopwatch();
        private readonly List<Measurement> _measurements = new List<Measurement>();

        public SignalManager()
        {
            // Defaults to the working directory at the moment of construction.
            LoggingDirectory = Directory.GetCurrentDirectory();
        }
        /// <summary>
        /// Registers a signalSource so that the signal manager knows which signals there are available
        /// </summary>
        /// <param name="signalSource"></param>
        public void RegisterSignalSource(ISignalSource signalSource)
        {
            this._signalSources.Add(signalSource);
            Logger.Info("Registered signalsource {0}", signalSource.Name);
            // Handlers get null event args and must read SignalSources or Signals again
            // themselves.
            this.SignalsChangedEvent?.Invoke(this, null);
        }

        /// <summary>
        /// Registers a triggersource so that the signal manager knows which triggers there are available
        /// </summary>
        /// <param name="triggerSource"></param>
        public void RegisterTriggerSource(ITriggerSource triggerSource)
        {
            this._triggerSources.Add(triggerSource);
            Logger.Info("Registered triggersource {0}", triggerSource.TriggerSourceName);
            this.SignalsChangedEvent?.Invoke(this, null);
        }
        /// <summary>
        /// Unregister a signal source, so that the signal manager knows that the source is no longer available
        /// </summary>
        /// <param name="signalSource">The source to unregister</param>
        public void UnregisterSignalSource(ISignalSource signalSource)
        {
            // Removing a source that is not registered changes nothing, but it is still logged and
            // the event still fires.
            this._signalSources.Remove(signalSource);
            Logger.Info("Unregistered signalsource {0}", signalSource.Name);
            this.SignalsChangedEvent?.Invoke(this, null);
        }

        /// <summary>
        /// Unregister a trigger source, so that the signal manager knows that the source is no longer available
        /// </summary>
        /// <param name="triggerSource">The source to unregister</param>
        public void UnregisterTriggerSource(ITriggerSource triggerSource)
        {
            this._triggerSources.Remove(triggerSource);
            Logger.Info("Unregistered triggersource {0}", triggerSource.TriggerSourceName);
            this.SignalsChangedEvent?.Invoke(this, null);
        }

        /// <summary>
        /// The list of signal sources
        /// </summary>
        public List<ISignalSource> SignalSources
        {
            get
            {
                return this._signalSources;
            }
        }

        /// <summary>
        /// The list of available triggers
        /// </summary>
        public List<ITriggerSource> TriggerSources
        {
            get
            {
                return this._triggerSources;
            }
        }

        /// <summary>
        /// Registers a single signal 
        /// </summary>
        /// <param name="signal">The signal to be registered</param>
        /// <returns>The signal</returns>
        public ISignal RegisterSignal(ISignal signal)
        {
            // Signals is built only from signal sources, so a signal registered here does not
            // appear in Signals.
            this._signals.Add(signal);
            return signal;
        }
        /// <summary>
        /// The list of signals as a combination of all signalsources registered
        /// </summary>
        public List<ISignal> Signals
        {
            get
            {
                // Builds a new list from every source on each read. Changing the returned list
                // does not affect the sources.
                return this._signalSources.SelectMany(ss => ss.GetSignals()).ToList();
            }
        }

        /// <summary>
        /// Prepare a measurement by collecting all signals
        /// </summary>
        private void PrepareMeasurement()
        {
            // Clearing also drops signals added through RegisterSignal.
            this._signals.Clear();

            foreach (var signalsource in _signalSources)
            {
                _signals.AddRange(signalsource.GetSignals());
            }
        }
        
        /// <summary>
        /// Starts logging, starts all added measurements
        /// </summary>
        /// <param name="name">The name of the measurement</param>
        /// <param name="header">The header that is written on the first line of the file</param>
        public void StartLogging(string name, List<string> header = null)
        {
            // Each measurement opens its own file from its own Name and Metadata.
            foreach (var measurement in _measurements)
            {
                measurement.Start();
            }
        }

        /// <summary>
        /// Stops logging, stops and removes all measurements
        /// </summary>
        public void StopLogging()
        {
            foreach (var measurement in _measurements)
            {
                // Stop only clears a flag. Each file is closed later by that measurement's writer
                // task.
                measurement.Stop();
            }
            // The list is emptied, so measurements must be added again before the next
            // StartLogging.
            _measurements.Clear();
        }
        
        public void Trigger()
        {
        }
        /// <summary>
        /// Creates a filename for a new measurement file
        /// </summary>
        /// <param name="name">The name of the measurement which is part of the filename</param>
        /// <returns></returns>
        public string CreateFileName(string name)
        {
            var now = DateTime.Now;
            var date = string.Format("{0:yyyy-MM-dd}_{1:HH-mm-ss}", now, now);
            // Same format as Measurement.CreateFileName:
            // LoggingDirectory\name_yyyy-MM-dd_HH-mm-ss.txt.
            return this.LoggingDirectory + "\\" + name + "_" + date + ".txt";

        }
        /// <summary>
        /// Resets the list of signals making it empty.
        /// </summary>
        /// <remarks>This is useful after a unit test as the signalmanager is an application static singleton</remarks>
        public void Reset()
        {
            // Only the signal list is cleared. Sources, triggers and measurements stay registered.
            this._signals.Clear();
        }
        /// <summary>
        /// Adds a measurement to the list, so that it can be logged
        /// </summary>
        /// <param name="measurement"></param>
        public void AddMeasurement(Measurement measurement)
        {
            this._measurements.Add(measurement);
            Logger.Info("Added  measurement {0}", measurement.Name);
        }
    }
}
