namespace GALLANIX.DalleNix.ViewModel
{
    /// <summary>
    /// A sensor's live value table: CreateSignals builds its rows from the sensor's signals,
    /// Update refreshes their values.
    /// </summary>
    public interface ILiveValuesViewModel
    {
        void CreateSignals();
        void Update();
    }
}
