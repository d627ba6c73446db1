/*
 * Backs the help screen with a fixed title and a version line read from the running assembly's
 * metadata. Both properties raise change notification when set.
 */
using Caliburn.Micro;
using System;
using System.Reflection;

namespace GALLANIX.DalleNix.ViewModel
{
    public class HelpViewModel : Screen
    {
        private string _name;
        public string Name
        {
            get => _name;
            set
            {
                _name = value;
                NotifyOfPropertyChange(() => Name);
            }
        }

        private string _version;
        public string Version
        {
            get => _version;
            set
            {
                _version = value;
                NotifyOfPropertyChange("Version");
            }
        }

        public HelpViewModel()
        {
            Name = "Help";
            DisplayName = "Help";

            // GetExecutingAssembly returns the assembly that holds this class, so the text shows
            // its four-part assembly version after "Version: ".
            Version = $"Version: {Assembly.GetExecutingAssembly().GetName().Version}";
        }
    }
}
