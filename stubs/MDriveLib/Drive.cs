// Stand-in for MDriveLib, the vendor driver of an MDrive stepper drive (reached over a serial
// port or Ethernet). There is no device behind it: the drive keeps its position and settings in
// memory, moves at once by the steps it is asked to, and while slewing advances its position by
// its maximum velocity (steps per second) over the time that passed.
using System;
using System.Collections.Generic;

namespace MDriveLib.Drive
{
    public class Drive
    {
        private readonly Dictionary<string, int> _settings = new Dictionary<string, int>();
        private int _position;
        private int _slewDirection;
        private DateTime _slewStart;

        public Drive(string connection)
        {
            Connection = connection;
        }

        public string Connection { get; private set; }

        public int StepsPerRotation { get; } = 200;

        public int GetSetting(string name)
        {
            int value;
            return _settings.TryGetValue(name, out value) ? value : 0;
        }

        public void SetSetting(string name, int value)
        {
            _settings[name] = value;
        }

        public int Position
        {
            get
            {
                if (_slewDirection != 0)
                {
                    return _position + (int)(_slewDirection * GetSetting("MaximumVelocity") * (DateTime.Now - _slewStart).TotalSeconds);
                }
                return _position;
            }
            set
            {
                Stop();
                _position = value;
            }
        }

        public bool IsMoving => _slewDirection != 0;

        public void MoveRelative(int steps)
        {
            Stop();
            _position += steps;
        }

        public void MoveAbsolute(int position)
        {
            Stop();
            _position = position;
        }

        /// <summary>Runs on in the given direction (sign) until Stop or a move.</summary>
        public void Slew(int direction)
        {
            Stop();
            _slewDirection = Math.Sign(direction);
            _slewStart = DateTime.Now;
        }

        public void Stop()
        {
            if (_slewDirection != 0)
            {
                _position = Position;
                _slewDirection = 0;
            }
        }
    }
}
