/*
 * Exposes the application's default settings object for editing and writes it back on Save. Name
 * and DisplayName are fixed labels set in the constructor.
 */
using Caliburn.Micro;

namespace GALLANIX.DalleNix.ViewModel
{
    public class SettingsViewModel : Screen
    {
        public string _name;

        public string Name
        {
            get => _name;
            set
            {
                _name = value;
                NotifyOfPropertyChange(() => Name);
            }
        }

        private Properties.Settings _settings;
        public Properties.Settings Settings
        {
            get => _settings;
            set
            {
                _settings = value;
                NotifyOfPropertyChange(()=>Settings);
            }
        }

        public SettingsViewModel()
        {
            Name = "Settings";
            DisplayName = "Setting";

            // Properties.Settings.Default is the shared instance, so edits made through bindings
            // change the live settings before Save persists them.
            Settings = Properties.Settings.Default;
        }

        /// <summary>
        /// Persists the current values of the settings instance; without this, edits last only for
        /// the running process.
        /// </summary>
        public void Save()
        {
            Settings.Save();
        }
    }
}
