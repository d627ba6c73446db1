using System.Threading;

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
