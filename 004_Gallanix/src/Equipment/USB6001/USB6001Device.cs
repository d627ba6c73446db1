/*
 * Samples three analog inputs continuously with a DAQmx task, using a chain of asynchronous reads.
 * Each read callback copies the newest block of each channel into DataCh1 to DataCh3, sets
 * _hasNewBlock and starts the next read. A DispatcherTimer whose interval equals one block's
 * duration publishes each new block sample by sample into the channel signals and triggers every
 * subscribed sink once per sample. Any exception during construction is caught and shown in a
 * message box, leaving the object partly set up.
 */
using Caliburn.Micro;
using Gallanix.Logging;
using NationalDaq;
using NationalInstruments;
using NationalInstruments.DAQmx;
using SignalManagement;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

namespace Gallanix.Equipment.USB6001
{

   public class USB6001Device : ISignalSource, ITriggerSource
   {
      private readonly USB6001DeviceConfiguration _configuration;

      private DispatcherTimer _dispatcherTimer;

      /// <summary>
      /// DataCh1 to DataCh3 are replaced with a fresh list on each block, so earlier references
      /// keep the old samples.
      /// </summary>
      public List<double> DataCh1;

      public List<double> DataCh2;

      public List<double> DataCh3;

      public List<double> DataCh4;

      public List<double> DataCh5;

      public List<DateTime> Timestamp { get; private set; }

      // Task Objects of Device
      private IAnalogMeasurement _analogMeasurement;

      private AsyncCallback _analogAsyncCallback;
      private AnalogWaveform<double>[] _data;
      /// <summary>
      /// Set by the read callback and cleared by the timer, so each block is published at most
      /// once.
      /// </summary>
      private bool _hasNewBlock;
      private Task _analogMultiInTask;
      /// <summary>
      /// Only completions whose state is this task are processed. It becomes null after a DAQ
      /// error, which ends the read chain.
      /// </summary>
      private Task _runningTask;
      private AnalogMultiChannelReader _analogMultiChannelReader;

      public Action<bool> AnalogInAsyncReadyAction { get; set; }

      public string TriggerSourceName => Name + ":DataReceived";
      private readonly List<ITriggerSink> _triggerSinks = new List<ITriggerSink>();
      private Dictionary<string, Signal<double>> _signals = new Dictionary<string, Signal<double>>();

      // Constructor
      public USB6001Device(USB6001DeviceConfiguration configuration)
      {
         try
         {
            _configuration = configuration;
            // One signal is created per configured channel and stored under the signal's Name.
            // Duplicate keys make Dictionary.Add throw, and the catch below reports that as a
            // connect failure.
            for (int i = 0; i < _configuration.AIChannels.Count(); i++)
            {
               Signal<double> temp = new Signal<double>(Name, _configuration.AIChannels[i].Name);
               _signals.Add(temp.Name, temp);
            }

            this.Setup();

            IoC.Get<ISignalManager>().RegisterSignalSource(this);
            IoC.Get<ISignalManager>().RegisterTriggerSource(this);

            _dispatcherTimer = new DispatcherTimer();
            // The interval is the time one block takes to sample: 1000 samples at 1000 Hz give
            // 1000 ms, and 100 samples at 1000 Hz give 100 ms.
            _dispatcherTimer.Interval = TimeSpan.FromMilliseconds((_configuration.NumberofSamples * 1000d) / _configuration.SampleRate);
            _dispatcherTimer.Tick += new EventHandler(_dispatcherTimer_Tick);
            _dispatcherTimer.Start();
         }
         catch (Exception ex)
         {
            MessageBox.Show("Device NI USB-6001 connect failed " + ex.Message);
         }

      }

      private void Setup()
      {
         _analogMultiInTask = new Task();

         lock (_analogMultiInTask)
         {
            // Exactly the first three configured channels are combined into one comma-separated
            // list, read single-ended against ground (RSE) with a 0 to 10 V range. A configuration
            // with fewer than three channels throws here.
            _analogMultiInTask.AIChannels.CreateVoltageChannel(_configuration.AIChannels[0].AnalogChannel + "," + _configuration.AIChannels[1].AnalogChannel + "," + _configuration.AIChannels[2].AnalogChannel, "", AITerminalConfiguration.Rse, 0, 10, AIVoltageUnits.Volts);
            // Sampling is continuous, with NumberofSamples as the buffer size.
            _analogMultiInTask.Timing.ConfigureSampleClock("", _configuration.SampleRate, SampleClockActiveEdge.Rising, SampleQuantityMode.ContinuousSamples, _configuration.NumberofSamples);
            _analogMultiInTask.Control(TaskAction.Verify);
            _runningTask = _analogMultiInTask;
         }

         _analogMultiChannelReader = new AnalogMultiChannelReader(_analogMultiInTask.Stream);
         _analogAsyncCallback = new AsyncCallback(AnalogInCallback);
         _analogMultiChannelReader.SynchronizeCallbacks = true;
         // This first read starts the callback chain, and each callback queues the next read.
         _analogMultiChannelReader.BeginReadWaveform(_configuration.NumberofSamples, _analogAsyncCallback, _analogMultiInTask);
      }
      private void AnalogInCallback(IAsyncResult ar)
      {
         try
         {
            if (_runningTask != null && _runningTask == ar.AsyncState)
            {
               _data = _analogMultiChannelReader.EndReadWaveform(ar);

               foreach (var channel in _data)
               {
                  // Waveforms are matched to channels by comparing their ChannelName with the
                  // configured physical channel string.
                  if (channel.ChannelName == _configuration.AIChannels[0].AnalogChannel)
                  {
                     DataCh1 = channel.GetBuffer(false).ToList();
                  }

                  if (channel.ChannelName == _configuration.AIChannels[1].AnalogChannel)
                  {
                     DataCh2 = channel.GetBuffer(false).ToList();
                  }
                  if (channel.ChannelName == _configuration.AIChannels[2].AnalogChannel)
                  {
                     DataCh3 = channel.GetBuffer(false).ToList();
                  }
               }

               _hasNewBlock = true;

               // The next read reuses the _data waveform array. The lists copied above with ToList
               // are separate, so later reads do not change them.
               _analogMultiChannelReader.BeginMemoryOptimizedReadWaveform(_configuration.NumberofSamples, _analogAsyncCallback, _analogMultiInTask, _data);
            }
         }
         catch (DaqException)
         {
            // On a DAQ error the task is disposed and no further read is queued, so the timer
            // finds no new blocks after that.
            _runningTask = null;
            _analogMultiInTask.Dispose();
         }
      }

      #region Methods

      private void _dispatcherTimer_Tick(object sender, EventArgs e)
      {
         // Nothing is published until all three channels have received a first block.
         // Each block is published only once.
         if (!_hasNewBlock || DataCh1 == null || DataCh2 == null || DataCh3 == null)
            return;
         _hasNewBlock = false;
         // Each data list is indexed up to NumberofSamples, so every block must hold at least that
         // many samples. With 100 samples, every sink is triggered 100 times in one tick.
         for (int i = 0; i < _configuration.NumberofSamples; i++)
         {
            _signals[_configuration.AIChannels[0].Name].AddValue(DataCh1[i]);
            _signals[_configuration.AIChannels[1].Name].AddValue(DataCh2[i]);
            _signals[_configuration.AIChannels[2].Name].AddValue(DataCh3[i]);
            foreach (ITriggerSink triggerSink in _triggerSinks)
            {
               triggerSink.Trigger();
            }
         }
      }

      #endregion

      #region ISignalSource members

      public IEnumerable<ISignal> GetSignals()
      {
         List<ISignal> signals = new List<ISignal>();
         signals.AddRange(_signals.Values);
         return signals;
      }

      #endregion

      #region Implementation of IEquipment

      public string Name
      {
         get
         {
            if (string.IsNullOrEmpty(_configuration.Name))
               return "NIUSB6001";
            return _configuration.Name;
         }
      }

      #endregion

      #region Implementation of ITriggerSource

      /// <summary>
      /// Starting and stopping are empty, so publication runs from construction onward whatever
      /// these calls do.
      /// </summary>
      public void StartTrigger()
      {

      }

      public void StopTrigger()
      {

      }

      /// <summary>
      /// Sinks are kept in a list, so a sink added twice is triggered twice per sample and is
      /// removed one entry at a time.
      /// </summary>
      public void Subscribe(ITriggerSink triggerSink)
      {
         _triggerSinks.Add(triggerSink);
      }

      public void Unsubscribe(ITriggerSink triggerSink)
      {
         _triggerSinks.Remove(triggerSink);
      }

      #endregion
   }
}
