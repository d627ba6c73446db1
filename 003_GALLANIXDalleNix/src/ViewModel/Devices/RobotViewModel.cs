/*
 * Binds a robot to a view. The robot's positions become button labels, a button click sets the
 * desired position, and a 200 ms dispatcher timer makes the view re-read the desired and actual
 * positions. Position reads and writes the robot's DesiredPosition directly, so the timer refresh
 * is what makes changes from elsewhere appear.
 */
using System;
using System.Collections.Generic;
using Caliburn.Micro;
using System.Windows.Controls;
using UniversalRobots;
using System.Windows.Threading;

namespace GALLANIX.DalleNix.ViewModel.Devices
{
    public class RobotViewModel : Screen
    {
        public string Name 
        { 
            get 
            {
                return _robot.Name;
            } 
        }

        public List<string> Positions { get; set; }

        public Robot Robot {  
            get
            {
                return _robot;
            }
        }

        public int ActualPosition {
            get
            {
                return _robot.ActualPosition;
            } 
        }

        public RobotViewModel(Robot robot)
        {
            _robot = robot;

            Positions = new List<string>();

            // Positions are turned into strings so they can serve as button content, which
            // MoveToPosition parses back into a number.
            foreach(int pos in _robot.Positions)
            {
                Positions.Add(pos.ToString());
            }

            // A DispatcherTimer ticks on the dispatcher of the thread that created it, so the
            // notifications below are raised on that thread.
            DispatcherTimer timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromMilliseconds(200);

            // Set the event to run on every tick of the timer.
            timer.Tick += new System.EventHandler(Timer_Tick);

            // Start the timer.
            timer.Start();
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            NotifyOfPropertyChange(() => Position);
            NotifyOfPropertyChange(() => ActualPosition);
        }

        public int Position
        {
            get
            {
                return _robot.DesiredPosition;
            }
            set
            {
                _robot.DesiredPosition = value;
            }
        }

        public List<bool> Outputs
        {
            get; set;
        }

        public void MoveToPosition(Button source)
        {
            try
            {
                // Content that is not an integer throws here, and the empty catch leaves the
                // desired position as it was. For example, a label "12" sets position 12, while
                // "abc" does nothing.
                int pos = int.Parse(source.Content.ToString());
                _robot.DesiredPosition = pos;
            }
            catch(Exception)
            {

            }
        }

        private readonly Robot _robot;
    }
}
