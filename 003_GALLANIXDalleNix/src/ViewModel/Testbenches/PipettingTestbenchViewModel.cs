/*
 * Runs a pipetting test against a robot from a Caliburn.Micro screen. A workflow is a list of
 * move, dose and wait steps that also carries the cycle count and dose timings. StartAutomatic
 * sets the shared running flag, refreshes the start and stop guards, and launches AutomaticTask on
 * a background task. AutomaticTask repeats the workflow CycleCount times, passing each step to
 * RunTestStep, which marks it Active while it runs. StopAutomatic only clears the flag, which is
 * checked before each step. Profiles copy the current settings into the workflow and save or load
 * it through ConfigurationManager.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Caliburn.Micro;
using GALLANIX.DalleNix.Model;
using Microsoft.Win32;
using UniversalRobots;

namespace GALLANIX.DalleNix.ViewModel.Testbenches
{
   public class PipettingTestbenchViewModel : Screen
   {
      public string Name { get; set; } = "PipettingTestbench";
      private readonly Robot _robot;
      private readonly Stopwatch _stopwatch = new Stopwatch();
      /// <summary>
      /// Shared between the UI thread and the background task: Start and Stop write it, the loop
      /// reads it before each step, and it drives the Can guards and the CurrentCycle text.
      /// </summary>
      private bool _automaticRunning;
      /// <summary>
      /// Holds the number of the cycle in progress, counting from 1; it is reset to 0 on start and
      /// raised as each cycle begins.
      /// </summary>
      private uint _currentCycle;
      private int _doseTime;
      private uint _cycleCount = 10;

      public PipettingTestbenchViewModel(Robot robot)
      {
         _robot = robot;

         Workflow = new PipettingWorkflow();

         // Default workflow: move to position 1, dose twice, then wait 100 ms.
         Workflow.Add(new PipettingTestStep { CommandType = CommandType.Move, Parameter = 1 });
         Workflow.Add(new PipettingTestStep { CommandType = CommandType.Dose, Parameter = 2});
         Workflow.Add(new PipettingTestStep { CommandType = CommandType.Wait, Parameter = 100});
         DoseTime = 1000;
         PostDoseTime = 1000;
      }


      public PipettingWorkflow Workflow { get; set; }

      public uint CycleCount
      {
         get { return _cycleCount; }
         set
         {
            _cycleCount = value;
            NotifyOfPropertyChange(() => CycleCount);
         }
      }

      public int DoseTime
      {
         get { return _doseTime; }
         set
         {
            if (value == _doseTime) return;
            _doseTime = value;
            NotifyOfPropertyChange(nameof(DoseTime));
         }
      }

      private int _postDoseTime;
      public int PostDoseTime
      {
         get { return _postDoseTime; }
         set
         {
            if (value == _postDoseTime) return;
            _postDoseTime = value;
            NotifyOfPropertyChange(nameof(PostDoseTime));
         }
      }

      /// <summary>
      /// Caliburn.Micro pairs CanX properties with X actions by convention, so these enable the
      /// start and stop actions; they are re-read only when notified.
      /// </summary>
      public bool CanStartAutomatic => !_automaticRunning;

      public bool CanStopAutomatic => _automaticRunning;

      public void StartAutomatic()
      {
         _currentCycle = 0;
         _automaticRunning = true;
         NotifyOfPropertyChange(nameof(CanStartAutomatic));
         NotifyOfPropertyChange(nameof(CanStopAutomatic));
         NotifyOfPropertyChange(nameof(CurrentCycle));
         // Runs on the thread pool so the Thread.Sleep calls inside the steps do not block the UI;
         // StartAutomatic returns immediately.
         Task.Factory.StartNew(AutomaticTask);
      }

      public void StopAutomatic()
      {
         // Does not interrupt the running step, which may be a move lasting up to 60 s; the loop
         // stops before the next step.
         _automaticRunning = false;
      }

      private void AutomaticTask()
      {
         // Clears Active on every step so that none shows as active before the first cycle starts.
         foreach (var testStep in Workflow)
         {
            testStep.Active = false;
         }

         // With CycleCount 0 no cycle runs and the flag is cleared at once.
         for (var i = 0; i < CycleCount; i++)
         {
            _currentCycle++;
            NotifyOfPropertyChange(nameof(CurrentCycle));
            var stopped = false;
            foreach (var testStep in Workflow)
            {
               if (!_automaticRunning)
               {
                  stopped = true;
                  break;
               }
               RunTestStep(testStep);
            }
            // Carries the stop out of the outer loop so that no further cycle starts.
            if (stopped) break;
         }

         // Clearing the flag here also makes CurrentCycle return an empty string.
         _automaticRunning = false;
         NotifyOfPropertyChange(nameof(CanStartAutomatic));
         NotifyOfPropertyChange(nameof(CanStopAutomatic));
         NotifyOfPropertyChange(nameof(CurrentCycle));

      }

      /// <summary>
      /// During cycle 3 this shows "3"; once the run has ended it shows nothing.
      /// </summary>
      public string CurrentCycle => _automaticRunning ? _currentCycle.ToString() : "";

      /// <summary>
      /// Fuehrt einen Testschritt aus
      /// </summary>
      private void RunTestStep(PipettingTestStep testStep)
      {
         testStep.Active = true;
         // Each step matches at most one command type; any other type only toggles Active.
         if (testStep.CommandType == CommandType.Move)
         {
            ExecuteMove(testStep.Parameter);
         }
         if (testStep.CommandType == CommandType.Dose)
         {
            ExecuteDose(testStep.Parameter);
         }
         if (testStep.CommandType == CommandType.Wait)
         {
            ExecuteWait(testStep.Parameter);
         }
         testStep.Active = false;
      }

      private bool ExecuteWait(int milliseconds)
      {
         Thread.Sleep(milliseconds);
         return true;
      }

      private bool ExecuteDose(int count)
      {
         // With count 2 and both times at 1000 ms, the dose takes about 4 s; a count of 0 or less
         // doses nothing.
         for (int i = 0; i < count; i++)
         {
            DoseOnce();
         }
         return true;
      }

      private void DoseOnce()
      {
         // Holds IO 3 high for DoseTime ms, then sets it low and waits PostDoseTime. Both values
         // are read on each call, so edits made during a run apply to the next dose.
         _robot.SetDigitalIO(3, true);
         Thread.Sleep(DoseTime);
         _robot.SetDigitalIO(3, false);
         Thread.Sleep(PostDoseTime);
      }

      private bool ExecuteMove(int position)
      {
         _stopwatch.Reset();
         _stopwatch.Start();

         _robot.DesiredPosition = position;
         // Polls every 50 ms and returns true once the actual position equals the desired one, or
         // false after 60 s.
         while (_stopwatch.ElapsedMilliseconds<60000)
         {
            Thread.Sleep(50);
            if (_robot.ActualPosition == _robot.DesiredPosition) return true;
         }

         return false;
      }

      public void SaveProfile()
      {

         var dialog = new SaveFileDialog();
         if (dialog.ShowDialog() == true)
         {
            // Copies the current settings into the workflow, since the workflow is the object
            // handed to the configuration manager.
            Workflow.CycleCount = CycleCount;
            Workflow.DoseTimeMilliseconds = DoseTime;
            Workflow.PostDoseTimeMilliseconds = PostDoseTime;
            IoC.Get<ConfigurationManager>().SaveConfiguration2(dialog.FileName, Workflow);
         }
      }

      public void LoadProfile()
      {
         var dialog = new OpenFileDialog();
         if (dialog.ShowDialog() == true)
         {
            var config = IoC.Get<ConfigurationManager>().LoadConfiguration(dialog.FileName);
            // Only a PipettingWorkflow result replaces the current settings; any other result
            // shows a message and leaves them unchanged.
            if (config is PipettingWorkflow)
            {
               Workflow = config as PipettingWorkflow;
               CycleCount = (config as PipettingWorkflow).CycleCount;
               DoseTime = (config as PipettingWorkflow).DoseTimeMilliseconds;
               PostDoseTime = (config as PipettingWorkflow).PostDoseTimeMilliseconds;
               // The Workflow setter does not notify, so the view is told explicitly.
               NotifyOfPropertyChange(nameof(Workflow));
            }
            else
            {
               System.Windows.MessageBox.Show("Depp, falsches XML Format");
            }
         }

      }
   }

   /// <summary>
   /// Holds the run settings alongside the steps so that one object holds the whole profile.
   /// </summary>
   public class PipettingWorkflow : List<PipettingTestStep>
   {
      public int DoseTimeMilliseconds { get; set; }
      public int PostDoseTimeMilliseconds { get; set; }
      public uint CycleCount { get; set; }
   }
}
