using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Caliburn.Micro;
using GALLANIX.DalleNix.Model;
using SignalManagement;
using Xunit;

namespace Tests.DalleNixModel
{
    /// <summary>
    /// Test helper: the services the model fetches through IoC (signal manager, event aggregator,
    /// configuration manager). Ensure points IoC at them only when nothing else has; Use points IoC
    /// at them for a test of the IoCTests collection, which runs alone, and gives IoC back after.
    /// </summary>
    public sealed class ModelIoC : IDisposable
    {
        private static readonly object Lock = new object();
        private static SimpleContainer _container;
        private readonly Func<Type, string, object> _previous = IoC.GetInstance;
        private readonly Func<Type, IEnumerable<object>> _previousAll = IoC.GetAllInstances;

        private static SimpleContainer Container
        {
            get
            {
                lock (Lock)
                {
                    if (_container == null)
                    {
                        _container = new SimpleContainer();
                        _container.Singleton<ISignalManager, SignalManager>();
                        _container.Singleton<IEventAggregator, EventAggregator>();
                        _container.Instance(new ConfigurationManager(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dallenix-model-tests"))));
                    }

                    return _container;
                }
            }
        }

        public static void Ensure()
        {
            lock (Lock)
            {
                try
                {
                    if (IoC.Get<ISignalManager>() != null) return;
                }
                catch (Exception)
                {
                }

                Point();
            }
        }

        public static ModelIoC Use()
        {
            var use = new ModelIoC();
            Point();
            return use;
        }

        private static void Point()
        {
            IoC.GetInstance = Container.GetInstance;
            IoC.GetAllInstances = type => Container.GetAllInstances(type);
        }

        public static ISignalManager Signals => IoC.Get<ISignalManager>();

        public void Dispose()
        {
            IoC.GetInstance = _previous;
            IoC.GetAllInstances = _previousAll;
        }
    }

    /// <summary>Tests that need IoC to stay on ModelIoC's services while they run: alone, after the parallel tests.</summary>
    [CollectionDefinition("DalleNix model IoC", DisableParallelization = true)]
    public class IoCTests
    {
    }
}
