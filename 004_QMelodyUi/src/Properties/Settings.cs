using System.Collections.Specialized;
using System.Configuration;

namespace QMelody.Ui.Properties
{
    /// <summary>
    /// The user settings of the editor, kept by the .NET settings store between runs.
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
        /// The recently opened project files, newest first; null until one is added.
        /// </summary>
        [UserScopedSetting]
        public StringCollection RecentProjects
        {
            get
            {
                return (StringCollection)this["RecentProjects"];
            }

            set
            {
                this["RecentProjects"] = value;
            }
        }
    }
}
