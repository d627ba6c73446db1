using System.Linq;

namespace SignalManagement
{
    /// <summary>
    /// A trigger source can give a trigger to multiple trigger sinks
    /// </summary>
    public interface ITriggerSource
    {
        /// <summary>
        /// Start triggering the sinks
        /// </summary>
        void StartTrigger();
        /// <summary>
        /// Stop triggering the sinks
        /// </summary>
        void StopTrigger();
        /// <summary>
        /// Add a sink to the list
        /// </summary>
        /// <param name="triggerSink">The sink to trigger</param>
        void Subscribe(ITriggerSink triggerSink);
        /// <summary>
        /// Remove a sink from the list
        /// </summary>
        /// <param name="triggerSink">The sink to remove</param>
        void Unsubscribe(ITriggerSink triggerSink);
        /// <summary>
        /// The name of the trigger source
        /// </summary>
        string TriggerSourceName { get; }
    }
}
