/*
 * Holds the two serial port names and the workflow path read at startup.
 */
namespace GALLANIX.DalleNix.Model.Fenririo
{
	public class FenririoStartupConfiguration
	{
		public string COMPort1 { get; set; }
		public string COMPort2 { get; set; }
		public string WorkflowPath { get; set; }

		public FenririoStartupConfiguration()
		{
		}
	}
}
