/*
 * Names the two DP832 regulation modes, constant voltage and constant current.
 */
namespace Gallanix.Equipment.Rigol
{
    public enum DP832Mode
    {
        ConstantVoltage,
        ConstantCurrent,
    }
}
