using System;
using GALLANIX.DalleNix;

namespace Tests.Start
{
    /// <summary>
    /// The program's start (its container, which IoC points at) made once for the whole test run:
    /// IoC is global, so every test that needs it uses this one.
    /// </summary>
    public static class SharedStart
    {
        private static readonly Lazy<AppStart> _start = new Lazy<AppStart>(() => new AppStart());

        public static AppStart Start => _start.Value;
    }
}
