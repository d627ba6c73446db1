/*
 * Controls one linear slide through an MDrive motor on the configured COM port. The constructor
 * sets encoder mode, currents, acceleration and speed, then starts a 100 ms timer. Outside
 * calibration, that timer keeps sending the slide toward DesiredPosition and refreshes the
 * displayed positions. Displayed positions are multiplied by a ±1 polarity taken from
 * IsDirectionLeftPositive, and values sent to the slide are multiplied by it again, which undoes
 * the flip.
 */
using System;
using Caliburn.Micro;
using GALLANIX.DalleNix.Model;
using LinearSlideController.LinearSlide;
using LinearSlideController.MDrive;
using MDriveLib.Drive;
using System.Windows.Threading;

namespace GALLANIX.DalleNix.ViewModel
{
	public class SingleSlideViewModel : Screen
	{
		DispatcherTimer     _dispatcherTimer;
        readonly MDrive      _mDrive;
        readonly LinearSlide _linearSlide;
        double               _desiredPosition;
        bool                 _isCalibrationActive;
        double               _startPosition;
        double               _endPosition;
        bool                 _desiredPositionInitialized;
        readonly SlideConfiguration _configuration;
        /// <summary>
        /// It is -1 when IsDirectionLeftPositive is set and 1 otherwise. Because it is its own
        /// inverse, the same factor converts positions both to and from display form. With -1, a
        /// slide at 20 reads as -20, and a desired -30 is sent to the slide as 30.
        /// </summary>
        readonly double      _endpositionPolarity=1.0;

        public SingleSlideViewModel(SlideConfiguration configuration)
		{
            DisplayName = "Device";
			_configuration = configuration;
			_dispatcherTimer = new DispatcherTimer();
			_dispatcherTimer.Interval = TimeSpan.FromMilliseconds(100);

			_dispatcherTimer.Tick += _dispatcherTimer_Tick;

			_mDrive = new MDrive(configuration.ComPort);
			_mDrive.SetEncoderMode();
			_mDrive.SetRunCurrent(configuration.RunCurrent);
			_mDrive.SetHoldCurrent(configuration.HoldCurrent);

			_mDrive.SetAcceleration(configuration.Acceleration);
			// The acceleration setting is used for deceleration too.
			_mDrive.SetDeceleration(configuration.Acceleration);

			_mDrive.SetMaximumVelocity(configuration.MaximumVelocity);

			_linearSlide = new LinearSlide(_mDrive, configuration.DistancePerRotationInMm);

            if (configuration.IsDirectionLeftPositive)
            {
                _endpositionPolarity = -1.0;
            }
            EndPosition = configuration.EndPosition * _endpositionPolarity;
            StartPosition = configuration.StartPosition;
            _dispatcherTimer.Start();
		}

		public double TickFrequency { get; set; } = 100D;

        public string Title => _configuration.Title;
        
        public bool IsCalibrationActive
        {
            get { return _isCalibrationActive; }
            set
            {
                _isCalibrationActive = value;
                // Runs on every assignment, even when the value is unchanged, switching between
                // the calibration and normal current and speed.
                PrepareCalibration();
                NotifyOfPropertyChange("IsCalibrationActive");
            }
        }

        void PrepareCalibration()
        {
            if (_isCalibrationActive)
            {
                _mDrive.SetRunCurrent(_configuration.CalibrationRunCurrent);
                _mDrive.SetMaximumVelocity(_configuration.CalibrationVelocity);
            }
            else
            {
                _mDrive.SetRunCurrent(_configuration.RunCurrent);
                _mDrive.SetMaximumVelocity(_configuration.MaximumVelocity);
            }
        }

        public double ActualPosition => _linearSlide.GetCurrentPosition()*_endpositionPolarity;

        public double DesiredPosition
        {
            get { return _desiredPosition; }
            set
            {
                _desiredPosition = value;
                NotifyOfPropertyChange("DesiredPosition");
            }
        }

        void _dispatcherTimer_Tick(object sender, EventArgs e)
        {
			// On the first tick the desired position is seeded from the current one, so the slide
			// does not move at startup.
			if(!_desiredPositionInitialized)
			{
				_desiredPositionInitialized = true;
				DesiredPosition = ActualPosition;
			}
            // During calibration the tick issues no moves, so only MoveLeft, MoveRight and Stop
            // drive the slide.
            if (!IsCalibrationActive)
            {
                if (!_linearSlide.GetCurrentPosition().Equals(_desiredPosition*_endpositionPolarity))
                {
                    _linearSlide.MoveToPostion(_desiredPosition*_endpositionPolarity);
                }
            }
            NotifyOfPropertyChange("ActualPosition");
            NotifyOfPropertyChange("RawPosition");
        }

        public void MoveLeft()
        {
			// The direction flag decides which slide method this button calls: when the flag is
			// false, left and right are swapped, and MoveRight mirrors this.
			if(_configuration.IsDirectionLeftPositive)
			{
				_linearSlide.MoveLeft();
			}
			else
			{
				_linearSlide.MoveRight();
			}
        }

        public void MoveRight()
        {
			if(_configuration.IsDirectionLeftPositive)
			{
				_linearSlide.MoveRight();
			}
			else
			{
				_linearSlide.MoveLeft();
			}
        }

        public void Stop()
        {
            _linearSlide.Stop();
        }

        public void SetStartPosition()
        {
            // The current spot becomes the slide's zero, and the position read back afterwards
            // becomes StartPosition.
            _linearSlide.SetZeroPosition();
            StartPosition = _linearSlide.GetCurrentPosition();
        }

        public void SetEndPosition()
        {
            // Stored in display coordinates, with the polarity applied.
            EndPosition = _linearSlide.GetCurrentPosition()*_endpositionPolarity;
        }

        public int RawPosition
        {
            get { return _linearSlide.RawPosition; }
        }

        public double StartPosition
        {
            get { return _startPosition; }
            private set
            {
                _startPosition = value;
                NotifyOfPropertyChange("StartPosition");
            }
        }

        public double EndPosition
        {
            get { return _endPosition; }
            set
            {
                _endPosition = value;
                NotifyOfPropertyChange("EndPosition");
            }
        }
    }
}
