using Caliburn.Micro;
using SignalManagement;
using Tests.Start;
using Xunit;

namespace Tests.DalleNixModel
{
    /// <summary>
    /// Test helper: the services the model fetches through IoC (signal manager, event aggregator,
    /// configuration manager) are the program's own, from its start.
    /// </summary>
    public static class ModelIoC
    {
        public static void Ensure()
        {
            var start = SharedStart.Start;
        }

        public static ISignalManager Signals
        {
            get
            {
                Ensure();
                return IoC.Get<ISignalManager>();
            }
        }
    }

    /// <summary>Tests that read the whole signal registry or publish on the aggregator: alone, after the parallel tests.</summary>
    [CollectionDefinition("DalleNix model IoC", DisableParallelization = true)]
    public class IoCTests
    {
    }
}
