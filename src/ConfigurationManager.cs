/*
 * Passes the service's appSettings and connectionStrings sections straight through from
 * System.Configuration.ConfigurationManager, so callers reach the configuration file under this
 * class's name.
 */
using System.Collections.Specialized;
using System.Configuration;

namespace Minotia.Configuration
{
    /// <summary>The service's settings: hands on to the application's configuration file.</summary>
    public static class ConfigurationManager
    {
        public static NameValueCollection ServiceAppSettings
        {
            get { return System.Configuration.ConfigurationManager.AppSettings; }
        }

        public static ConnectionStringSettingsCollection ConnectionStrings
        {
            get { return System.Configuration.ConfigurationManager.ConnectionStrings; }
        }
    }
}
