using Gallanix.Logging;
using System.Collections.Generic;

namespace SignalManagement
{
    /// <summary>
    /// Central manager that handles all measurements
    /// </summary>
    public interface ISignalManager
    {
        /// <summary>
        /// Default directory for all measurement files
        /// </summary>
        string LoggingDirectory { get; set; }

        /// <summary>
        /// List of all signals
        /// </summary>
        List<ISignal> Signals { get; }
        /// <summary>
        /// List of all signal sources
        /// </summary>
        List<ISignalSource> SignalSources { get; }
        /// <summary>
        /// List of all trigger sources
        /// </summary>
        List<ITriggerSource> TriggerSources { get; }

        /// <summary>
        /// Used by application code to register a signal. Typically called after the application setup
        /// </summary>
        /// <param name="signal"></param>
        ISignal RegisterSignal(ISignal signal);
        /// <summary>
        /// Resets the signalmanager (only used in unittests because the signals are static
        /// </summary>
        void Reset();
        /// <summary>
        /// Starts logging (not used in new software)
        /// </summary>
        /// <param name="name">The name of the measurement</param>
        /// <param name="header">The list of signals</param>
        void StartLogging(string name, List<string> header = null);
        /// <summary>
        /// Stops all measurements
        /// </summary>
        void StopLogging();
        /// <summary>
        /// A trigger occurred somewhere in the application and file writes might need to be flushed now
        /// </summary>
        void Trigger();
        /// <summary>
        /// Registers a new signalsource
        /// </summary>
        /// <param name="signalSource"></param>
        void RegisterSignalSource(ISignalSource signalSource);
        /// <summary>
        /// Registers a new triggersource
        /// </summary>
        /// <param name="triggerSource"></param>
        void RegisterTriggerSource(ITriggerSource triggerSource);

        /// <summary>
        /// Unregisters a signalsource, happens normally when a sourcce is removed
        /// </summary>
        /// <param name="signalSource"></param>
        void UnregisterSignalSource(ISignalSource signalSource);

        /// <summary>
        /// Unregisters a triggersource, happens normally when a sourcce is removed
        /// </summary>
        /// <param name="triggerSource"></param>
        void UnregisterTriggerSource(ITriggerSource triggerSource);

        /// <summary>
        /// Adds a new measurement to register
        /// </summary>
        /// <param name="measurement"></param>
        void AddMeasurement(Measurement measurement);
    }
}
