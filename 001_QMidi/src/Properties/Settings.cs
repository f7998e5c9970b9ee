using System.Configuration;

namespace Q_Midi.Properties
{
    /// <summary>
    /// The user settings of the program, kept by the .NET settings store between runs.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get
            {
                return defaultInstance;
            }
        }

        /// <summary>
        /// The culture name of the chosen language ("en-US", "zh-CN" or "zh-TW"); empty until one is chosen.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string Language
        {
            get
            {
                return (string)this["Language"];
            }

            set
            {
                this["Language"] = value;
            }
        }
    }
}
