/*
 * Puts the library's Drive behind IMDrive so slide code can read and write each named drive
 * setting, read and zero the step position, and start or stop moves. Each named setting goes
 * through GetSetting/SetSetting as an int; the boolean ones write true as 1 and false as 0, and
 * read any non-zero value as true. MDriveModbus reuses all of this and changes only what string
 * reaches the Drive constructor.
 */
using MDriveLib.Drive;

namespace LinearSlideController.MDrive
{
    /// <summary>
    /// An MDrive stepper drive as the slide view models use it: settings read and written one by
    /// one, positions in steps.
    /// </summary>
    public interface IMDrive
    {
        /// <summary>
        /// The port or address the drive was opened on; LinearSlide builds its Name from it.
        /// </summary>
        string Connection { get; }
        /// <summary>
        /// The number of steps in one rotation; LinearSlide multiplies and divides by it to convert
        /// between millimetres and steps.
        /// </summary>
        int StepsPerRotation { get; }
        int GetAcceleration();
        void SetAcceleration(int value);
        int GetDeceleration();
        void SetDeceleration(int value);
        int GetHoldCurrent();
        void SetHoldCurrent(int value);
        int GetRunCurrent();
        void SetRunCurrent(int value);
        int GetInitialVelocity();
        void SetInitialVelocity(int value);
        int GetMaximumVelocity();
        void SetMaximumVelocity(int value);
        bool GetEncoderMode();
        /// <summary>
        /// Defaults to true, so a call with no argument turns encoder mode on.
        /// </summary>
        void SetEncoderMode(bool value = true);
        bool GetPostionMaintanance();
        void SetPostionMaintanance(bool value);
        bool GetStallMode();
        void SetStallMode(bool value);
        int GetStallFactor();
        void SetStallFactor(int value);
        int GetErrorNumber();
        void SetErrorNumber(int value);
        /// <summary>
        /// Position in steps, the same unit that MoveAbsolute takes.
        /// </summary>
        int GetCurrentPostion();
        void SetZeroPosition();
        bool IsMoving();
        void MoveRelative(int steps);
        void MoveAbsolute(int position);
        /// <summary>
        /// Only the sign is given meaning by the callers shown: LinearSlide passes -1 and 1.
        /// </summary>
        void Slew(int direction);
        void Stop();
    }

    /// <summary>
    /// The drive on a serial port.
    /// </summary>
    public class MDrive : IMDrive
    {
        private readonly Drive _drive;

        public MDrive(string connection)
        {
            // The connection string goes to Drive unchanged; MDriveModbus passes its IP address
            // through here the same way.
            _drive = new Drive(connection);
        }

        public string Connection => _drive.Connection;
        public int StepsPerRotation => _drive.StepsPerRotation;
        public int GetAcceleration() => _drive.GetSetting("Acceleration");
        public void SetAcceleration(int value) => _drive.SetSetting("Acceleration", value);
        public int GetDeceleration() => _drive.GetSetting("Deceleration");
        public void SetDeceleration(int value) => _drive.SetSetting("Deceleration", value);
        public int GetHoldCurrent() => _drive.GetSetting("HoldCurrent");
        public void SetHoldCurrent(int value) => _drive.SetSetting("HoldCurrent", value);
        public int GetRunCurrent() => _drive.GetSetting("RunCurrent");
        public void SetRunCurrent(int value) => _drive.SetSetting("RunCurrent", value);
        public int GetInitialVelocity() => _drive.GetSetting("InitialVelocity");
        public void SetInitialVelocity(int value) => _drive.SetSetting("InitialVelocity", value);
        public int GetMaximumVelocity() => _drive.GetSetting("MaximumVelocity");
        public void SetMaximumVelocity(int value) => _drive.SetSetting("MaximumVelocity", value);
        /// <summary>
        /// Any non-zero stored value reads as true, while writes store only 0 or 1.
        /// </summary>
        public bool GetEncoderMode() => _drive.GetSetting("EncoderMode") != 0;
        public void SetEncoderMode(bool value = true) => _drive.SetSetting("EncoderMode", value ? 1 : 0);
        public bool GetPostionMaintanance() => _drive.GetSetting("PositionMaintenance") != 0;
        public void SetPostionMaintanance(bool value) => _drive.SetSetting("PositionMaintenance", value ? 1 : 0);
        public bool GetStallMode() => _drive.GetSetting("StallMode") != 0;
        public void SetStallMode(bool value) => _drive.SetSetting("StallMode", value ? 1 : 0);
        public int GetStallFactor() => _drive.GetSetting("StallFactor");
        public void SetStallFactor(int value) => _drive.SetSetting("StallFactor", value);
        public int GetErrorNumber() => _drive.GetSetting("ErrorNumber");
        public void SetErrorNumber(int value) => _drive.SetSetting("ErrorNumber", value);
        public int GetCurrentPostion() => _drive.Position;
        /// <summary>
        /// Zeroing writes the drive's Position, so later readings and absolute moves count from the
        /// place where the drive stood when this was called.
        /// </summary>
        public void SetZeroPosition() => _drive.Position = 0;
        public bool IsMoving() => _drive.IsMoving;
        public void MoveRelative(int steps) => _drive.MoveRelative(steps);
        public void MoveAbsolute(int position) => _drive.MoveAbsolute(position);
        public void Slew(int direction) => _drive.Slew(direction);
        public void Stop() => _drive.Stop();
    }

    /// <summary>
    /// The drive on Ethernet, reached by its IP address.
    /// </summary>
    public class MDriveModbus : MDrive
    {
        /// <summary>
        /// Adds nothing to MDrive: the address reaches the same Drive constructor that a serial
        /// port name would.
        /// </summary>
        public MDriveModbus(string address) : base(address)
        {
        }
    }
}
