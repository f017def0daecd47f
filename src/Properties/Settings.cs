/*
 * Exposes one application-scoped connection string through a shared, synchronized Default
 * instance; having no setter, it can't be changed at run time and falls back to the built-in
 * default when configuration gives none.
 */
using System.Configuration;

namespace SeldeNix.Properties
{
    /// <summary>
    /// The program's settings; the connection string is read from App.config.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [ApplicationScopedSetting]
        [SpecialSetting(SpecialSetting.ConnectionString)]
        [DefaultSettingValue("Data Source=127.0.0.1,1433;Initial Catalog=seldenix;User ID=sa;Password=sa;")]
        public string ConnectionString
        {
            get { return (string)this["ConnectionString"]; }
        }
    }
}
