/*
 * Sends SCPI commands that return nothing, and SCPI queries that return a response string.
 */
namespace Gallanix.Equipment.Rigol
{
    public interface IScpiCommander
    {
        void ExecuteCommand(string command);

        string ExecuteQuery(string query);
    }
}
