namespace SignalManagement
{
    /// <summary>
    /// Signals that can be activated must implement this interface. 
    /// </summary>
    public interface IActivatable
    {
        /// <summary>
        /// Called when the signal browser is activated
        /// </summary>
        void Activate();
        /// <summary>
        /// Called when the signal browser is deactivated
        /// </summary>
        void Deactivate();
    }
}
