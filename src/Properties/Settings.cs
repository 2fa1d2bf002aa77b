/*
 * Exposes two user-scoped string settings through one shared, synchronized instance; each property
 * reads and writes the base class's indexer under its own name.
 */
namespace MSPrint.Properties
{
    // User settings of the program: the organisation name and legal address, saved on every change.
    internal sealed class Settings : System.Configuration.ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the instance so that its settings can be read and written from
        /// several threads.
        /// </summary>
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [System.Configuration.UserScopedSetting]
        [System.Configuration.DefaultSettingValue("")]
        public string YurName
        {
            get { return (string)this["YurName"]; }
            set { this["YurName"] = value; }
        }

        [System.Configuration.UserScopedSetting]
        [System.Configuration.DefaultSettingValue("")]
        public string YurAdres
        {
            get { return (string)this["YurAdres"]; }
            set { this["YurAdres"] = value; }
        }
    }
}
