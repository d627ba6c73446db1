/*
 * Converts between millimetres and drive steps for one slide, using the drive's steps per rotation
 * and MMPerRotation, and passes jogging, stopping and zeroing straight to the drive.
 */
using System;
using LinearSlideController.MDrive;

namespace LinearSlideController.LinearSlide
{
    /// <summary>
    /// A linear slide on an MDrive: positions in mm, MMPerRotation mm per drive rotation.
    /// </summary>
    public class LinearSlide
    {
        private readonly IMDrive _drive;

        public LinearSlide(IMDrive drive, double mmPerRotation)
        {
            _drive = drive;
            MMPerRotation = mmPerRotation;
        }

        public double MMPerRotation { get; set; }

        public string Name => "Slide " + _drive.Connection;

        public int RawPosition => _drive.GetCurrentPostion();

        public double GetCurrentPosition()
        {
            // The cast to double comes before the division so the result isn't cut to whole
            // rotations: 1000 steps at 200 steps and 5 mm per rotation gives 1000 / 200 * 5 = 25
            // mm.
            return (double)_drive.GetCurrentPostion() / _drive.StepsPerRotation * MMPerRotation;
        }

        public void MoveToPostion(double position)
        {
            // The inverse of GetCurrentPosition, rounded to the nearest step: 25 mm at 5 mm and
            // 200 steps per rotation gives 25 / 5 * 200 = 1000 steps.
            _drive.MoveAbsolute((int)Math.Round(position / MMPerRotation * _drive.StepsPerRotation));
        }

        public void SetZeroPosition()
        {
            _drive.SetZeroPosition();
        }

        public void MoveLeft()
        {
            // Left is the negative step direction and right the positive one.
            _drive.Slew(-1);
        }

        public void MoveRight()
        {
            _drive.Slew(1);
        }

        public void Stop()
        {
            _drive.Stop();
        }
    }
}
