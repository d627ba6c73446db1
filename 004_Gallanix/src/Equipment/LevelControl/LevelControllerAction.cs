/*
 * Lists level controller actions: inactive, stop, fill, empty, and micro-step fill and empty.
 */
namespace Gallanix.Equipment.LevelControl
{
    public enum LevelControllerAction
    {
        Inactive,
        Stop,
        Fill,
        Empty,
        FillMicroStep,
        EmptyMicroStep
    }
}
