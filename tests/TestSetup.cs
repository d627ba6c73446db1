using System.Threading;

// One test at a time: Mono crashes now and then when several threads fail to load the WPF
// assemblies at once, and the program's services are not thread-safe.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace Tests
{
    internal static class TestSetup
    {
        /// <summary>
        /// The program's classes start endless loops on the thread pool (the observer, the writers);
        /// enough threads up front keep the timers of tests running in parallel on time under Mono.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Initialize()
        {
            ThreadPool.SetMinThreads(64, 64);
        }
    }
}
