/*
 * Lists the two comparison directions a Check can use with its Value.
 */
namespace Workflow
{
    public enum Condition
    {
        Smaller,
        Greater
    }
}
