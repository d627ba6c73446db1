/*
 * Step states, which CalibrationStepStateToBackgroundConverter maps to background colours.
 */
namespace LevelSwitch
{
    public enum CalibrationStepState
    {
        Inactive,
        Ready,
        Running,
        Finished,
        TestOk,
        TestError
    }
}
