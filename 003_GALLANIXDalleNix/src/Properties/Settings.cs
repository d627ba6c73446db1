/*
 * Gives typed access to the user-scoped settings kept by ApplicationSettingsBase. Each property's
 * getter casts the object stored under its own key, and its setter writes the value back under
 * that key. The DefaultSettingValue text is what a getter returns until a user value is saved.
 */
namespace GALLANIX.DalleNix.Properties
{
    using System.Configuration;

    /// <summary>
    /// The program's user settings; the defaults stand in App.config.
    /// </summary>
    public sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the single shared instance so that access from different threads goes
        /// through a synchronized store; callers reach it through Default.
        /// </summary>
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default => defaultInstance;

        [UserScopedSetting]
        [DefaultSettingValue("Configuration")]
        public string ConfigurationDirectory
        {
            // The indexer key must equal the property name, since values are stored under the
            // property's name.
            get { return (string)this["ConfigurationDirectory"]; }
            set { this["ConfigurationDirectory"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("Logging")]
        public string LoggingDirectory
        {
            get { return (string)this["LoggingDirectory"]; }
            set { this["LoggingDirectory"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool ConnectWithReset
        {
            // This is an unboxing cast: the stored value is the bool converted from the default
            // text "False" until the user saves another.
            get { return (bool)this["ConnectWithReset"]; }
            set { this["ConnectWithReset"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public double CT3_Level
        {
            // The default text "0" becomes the double 0.0 on the first read.
            get { return (double)this["CT3_Level"]; }
            set { this["CT3_Level"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0.0.0.0")]
        public string ServerAddress
        {
            get { return (string)this["ServerAddress"]; }
            set { this["ServerAddress"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("5000")]
        public int ServerPort
        {
            // The value is unboxed to int; the default text "5000" is converted when first read.
            get { return (int)this["ServerPort"]; }
            set { this["ServerPort"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("COM1")]
        public string TalraroSensorPort
        {
            get { return (string)this["TalraroSensorPort"]; }
            set { this["TalraroSensorPort"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("COM2")]
        public string GallanixSensorPort
        {
            get { return (string)this["GallanixSensorPort"]; }
            set { this["GallanixSensorPort"] = value; }
        }
    }
}
