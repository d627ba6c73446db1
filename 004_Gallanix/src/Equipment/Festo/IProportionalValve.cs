/*
 * Exposes a valve's actual pressure, a settable desired pressure and a voltage-to-pressure factor.
 */
namespace Gallanix.Equipment.Festo
{
    public interface IProportionalValve
    {
        #region Properties

        double VoltageToPressureFactor { get; }

        double ActualPressure { get; }

        double DesiredPressure { get; set; }

        #endregion
    }
}
