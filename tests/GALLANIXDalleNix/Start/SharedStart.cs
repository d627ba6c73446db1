using System;
using GALLANIX.DalleNix;
using Xunit;

namespace Tests.Start
{
    /// <summary>
    /// The program's start (its container, which IoC points at) made once for the whole test run:
    /// IoC is global, so every test that needs it uses this one. The program uses its services from
    /// one thread, so test classes that use them share the xunit collection named Collection; it
    /// runs after the parallel tests, one test at a time.
    /// </summary>
    public static class SharedStart
    {
        public const string Collection = "The program's start";

        private static readonly Lazy<AppStart> _start = new Lazy<AppStart>(() => new AppStart());

        public static AppStart Start => _start.Value;
    }

    [CollectionDefinition(SharedStart.Collection, DisableParallelization = true)]
    public class SharedStartCollection
    {
    }
}
