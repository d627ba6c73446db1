/*
 * A read-only view of a chamber's name and its latest desired and actual temperature and humidity.
 */
namespace ClimateContoller
{
    public interface IClimateChamber
    {
        double DesiredTemperature { get; }
        double ActualTemperature { get; }
        double DesiredHumidty { get; }
        double ActualHumidty { get; }
        string Name { get; }
    }
}
