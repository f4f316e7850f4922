/*
 * Exposes the application's read-only settings through one shared instance, with the generator
 * port defaulting to COM1.
 */
namespace GarlaVel.Properties
{
    internal sealed class Settings : System.Configuration.ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the instance so that reads from several threads are serialized.
        /// </summary>
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        // The generator's serial port; App.config (GarlaVel.exe.config) can change it
        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("COM1")]
        public string COM_PORT
        {
            get { return (string)this["COM_PORT"]; }
        }
    }
}
