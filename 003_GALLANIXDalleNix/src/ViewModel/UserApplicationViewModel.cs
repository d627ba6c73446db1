/*
 * Presents the user application of a DaltavexSensor and lets the user switch it on or off, erase
 * it, or download a new one. Name and version text are read from the UserApplication object taken
 * from the sensor at construction. State changes, erasing and downloading go through the sensor
 * itself. A download asks for a file in a dialog, parses it with HexFileLoader and hands the
 * resulting data to the sensor.
 */
using System;
using System.IO;
using Caliburn.Micro;
using GALLANIX.DalleNix.Model;
using Microsoft.Win32;

namespace GALLANIX.DalleNix.ViewModel
{
    /// <summary>
    /// This viewmodel contains actions and properties for administratiors only.
    /// </summary>
    public class UserApplicationViewModel : Screen
    {
        private readonly UserApplication _userApplication;
        readonly DaltavexSensor _sensor;

        public UserApplicationViewModel(DaltavexSensor sensor)
        {
            DisplayName = "Sensor";
            _sensor = sensor;
            // The application object is read once here, and the properties below all read this
            // same instance.
            _userApplication = _sensor.UserApplication;
        }

        public bool Active
        {
            get
            {
                // Active reads true for any of these four states. Inactive, or any other state,
                // reads false.
                return _sensor.UserApplicationState == UserApplicationState.WaitForTrigger ||
                       _sensor.UserApplicationState == UserApplicationState.Finished ||
                       _sensor.UserApplicationState == UserApplicationState.Running ||
                       _sensor.UserApplicationState == UserApplicationState.Init;
            }
            set
            {
                // Setting true writes Init whatever the current state is, and setting false writes
                // Inactive.
                if (value)
                {
                    _sensor.UserApplicationState = UserApplicationState.Init;
                }
                else
                {
                    _sensor.UserApplicationState = UserApplicationState.Inactive;
                }
            }
        }

        public string Name
        {
            get
            {
                if (_userApplication.Installed)
                {
                    return _userApplication.Name;
                }
                // This fallback text is shown instead of a name when nothing is installed.
                return "No user application installed";
            }
        }

        public string Version
        {
            get
            {
                if (_userApplication.Installed)
                {
                    return _userApplication.ApplicationVersion.ToString();
                }
                return "-";
            }
        }

        public string InterfaceVersion
        {
            // Unlike Name and Version, this does not check Installed before reading the version.
            get { return _userApplication.InterfaceVersion.ToString(); }
        }

        /// <summary>
        /// Deletes the user application. 
        /// </summary>
        public void EraseUserApplication()
        {
            _sensor.EraseUserApplication();
        }

        /// <summary>
        /// Downloads the user application.
        /// </summary>
        public void DownloadUserApplication()
        {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Multiselect = false;
            // ShowDialog returns a nullable bool, and only true goes on to load. False or null
            // leaves the sensor untouched.
            var result = ofd.ShowDialog();

            if (result == true)
            {
                var loader = new HexFileLoader();
                var data = loader.Load(new FileInfo(ofd.FileName));
                _sensor.DownloadUserApplication(data);
            }
        }
    }
}
