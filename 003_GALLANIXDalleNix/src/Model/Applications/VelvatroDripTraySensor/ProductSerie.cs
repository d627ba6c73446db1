namespace GALLANIX.DalleNix.Model.Applications.VelvatroDripTraySensor
{
    /// <summary>Hardware series of the drip tray sensor, told apart by its software version.</summary>
    public enum ProductSerie
    {
        F0,
        G0
    }
}
