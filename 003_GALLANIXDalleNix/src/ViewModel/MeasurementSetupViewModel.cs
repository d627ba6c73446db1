/*
 * Keeps a list of measurement view models and turns them into Measurement objects for the signal
 * manager in one batch. CreateMeasurement appends numbered entries. StartMeasurement reads each
 * entry's trigger and checked signals, registers one Measurement per entry with the ISignalManager
 * from the IoC container, then starts the distinct triggers and logging. StopMeasurement stops
 * logging and triggers. The signal manager is looked up anew on each call, so it must be
 * registered in IoC before any of these run.
 */
using Caliburn.Micro;
using GALLANIX.DalleNix.Properties;
using Gallanix.Logging;
using SignalManagement;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;

namespace GALLANIX.DalleNix.ViewModel
{
    public class MeasurementSetupViewModel : PropertyChangedBase
    {
        public SignalManagerTreeViewModel SignalManagerTreeViewModel { get; set; }
        private MeasurementViewModel _selectedMeasurement;
        public ObservableCollection<MeasurementViewModel> MeasurementViewModels { get; private set; } = new ObservableCollection<MeasurementViewModel>();
        /// <summary>
        /// Counter used only by CreateMeasurement to number new entries; it is never decremented.
        /// </summary>
        private int _measurementIndex;

        public MeasurementSetupViewModel()
        {
            this.SignalManagerTreeViewModel = new SignalManagerTreeViewModel();
        }
        public MeasurementViewModel SelectedMeasurement
        {
            get { return _selectedMeasurement; }
            set
            {
                if (_selectedMeasurement != null) SaveLastSelectedMeasurement(_selectedMeasurement);
                _selectedMeasurement = value;
                if (_selectedMeasurement != null) LoadNewSelectedMeasurement(_selectedMeasurement);
                NotifyOfPropertyChange("SelectedMeasurement");
            }
        }

        private void LoadNewSelectedMeasurement(MeasurementViewModel measurement)
        {
            foreach (var sourceViewModel in SignalManagerTreeViewModel.SignalSources)
            {
                foreach (var child in sourceViewModel.Children)
                {
                    var signalViewModel = child as SignalViewModel;
                }
            }
        }

        private void SaveLastSelectedMeasurement(MeasurementViewModel measurement)
        {
        }

        public void CreateMeasurement()
        {
            // Incremented before the name is built, so the first call yields Measurement1 and the
            // second Measurement2.
            _measurementIndex++;
            var measurement = new MeasurementViewModel();
            measurement.Name = "Measurement" + _measurementIndex.ToString();
            MeasurementViewModels.Add(measurement);
        }

        private static ILogger Logger = Logger<MeasurementSetupViewModel>.Create();

        public void StartMeasurement()
        {
            if (SelectedMeasurement != null) SaveLastSelectedMeasurement(SelectedMeasurement);

            // Distinct trigger sources across all entries. A trigger shared by several entries is
            // subscribed by each of them but started only once below.
            var allTriggers = new List<ITriggerSource>();
            foreach (MeasurementViewModel mVM in MeasurementViewModels)
            {
                Measurement measurement = new Measurement(mVM.Name);

                // Entries without a trigger still get a Measurement registered, but no trigger
                // subscription is made for them.
                if (mVM.TriggerSource != null)
                {
                    if (!allTriggers.Contains(mVM.TriggerSource)) allTriggers.Add(mVM.TriggerSource);
                    mVM.TriggerSource.Subscribe(measurement);
                    Logger.Info("Trigger {0} -> {1}", mVM.TriggerSource.TriggerSourceName, measurement.Name);
                }
                // Read from the application settings each time measurements are started.
                measurement.LoggingDirectory = Settings.Default.LoggingDirectory;
                // The signals checked in the measurement's own tree are its columns (as MeasurementViewModel.StartMeasurement adds them).
                foreach (var sourceViewModel in mVM.SignalManagerTreeViewModel.SignalSources)
                {
                    foreach (var child in sourceViewModel.Children)
                    {
                        // Only direct children of each source are examined; a child counts when it
                        // is a SignalViewModel whose IsChecked equals true.
                        if (child is SignalViewModel signalViewModel && child.IsChecked == true)
                        {
                            measurement.AddSignal(signalViewModel.Signal);
                        }
                    }
                }
                // Each Measurement is handed to the signal manager as soon as its signals are
                // added.
                IoC.Get<ISignalManager>().AddMeasurement(measurement);
            }



            // Triggers are started only after every measurement has been subscribed and registered
            // in the loop above; each distinct trigger is started once.
            foreach (var triggerSource in allTriggers)
            {
                triggerSource.StartTrigger();
            }

            // Logging starts with a null argument, after the triggers are running.
            IoC.Get<ISignalManager>().StartLogging(null);
        }

        public void StopMeasurement()
        {
            // Logging is stopped first. Then every trigger the signal manager knows is stopped,
            // including ones that no entry selected.
            IoC.Get<ISignalManager>().StopLogging();

            foreach (var triggerSource in IoC.Get<ISignalManager>().TriggerSources)
            {
                triggerSource.StopTrigger();
            }
        }


        public void Configure()
        {
            Measurement measurement = new Measurement("abc");
            foreach (SignalSourceViewModel svm in this.SignalManagerTreeViewModel.SignalSources)
            {
                foreach (TreeViewItemViewModel child in svm.Children)
                {
                    if (child is SignalViewModel && child.IsChecked == true)
                    {
                        SignalViewModel svm1 = child as SignalViewModel;
                        measurement.AddSignal(svm1.Signal);
                    }
                }
            }
        }

    }
}
