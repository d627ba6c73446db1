namespace SignalManagement
{
    /// <summary>
    /// A trigger sink is an object that receives a trigger
    /// </summary>
    public interface ITriggerSink
    {
        /// <summary>
        /// A trigger is received
        /// </summary>
        void Trigger();
    }
}
