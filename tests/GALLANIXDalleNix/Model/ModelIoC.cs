using System;
using System.IO;
using GALLANIX.DalleNix.Model;
using System.Linq;
using Caliburn.Micro;
using SignalManagement;

namespace Tests.DalleNixModel
{
    /// <summary>
    /// Test helper: the services the model fetches through IoC (the signal manager, the event
    /// aggregator), one container for the whole run since IoC is global. Kept only when nothing
    /// else has pointed IoC at a container yet.
    /// </summary>
    public static class ModelIoC
    {
        private static readonly object Lock = new object();
        private static bool _done;

        public static void Ensure()
        {
            lock (Lock)
            {
                if (_done) return;
                _done = true;
                try
                {
                    IoC.Get<ISignalManager>();
                    IoC.Get<IEventAggregator>();
                    return;
                }
                catch (Exception)
                {
                }

                var container = new SimpleContainer();
                container.Singleton<ISignalManager, SignalManager>();
                container.Singleton<IEventAggregator, EventAggregator>();
                container.Instance(new ConfigurationManager(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dallenix-model-tests"))));
                IoC.GetInstance = container.GetInstance;
                IoC.GetAllInstances = type => container.GetAllInstances(type);
                IoC.BuildUp = instance => container.BuildUp(instance);
            }
        }

        public static ISignalManager Signals
        {
            get
            {
                Ensure();
                return IoC.Get<ISignalManager>();
            }
        }

        public static ISignal Find(string fullName) => Signals.Signals.FirstOrDefault(s => s.FullName == fullName);
    }
}
