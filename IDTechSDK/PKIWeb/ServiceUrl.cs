using System;
using System.Configuration;

namespace PKIWeb
{
    /// <summary>
    /// Points a service URL at the host named by the appSettings key "ServiceHost".
    /// </summary>
    public static class ServiceUrl
    {
        /// <summary>
        /// Replaces the scheme, host and port of the URL with the "ServiceHost" setting, keeping path and query;
        /// returns the URL unchanged when the setting is absent.
        /// </summary>
        public static string Resolve(string url)
        {
            // The configuration file is opened rather than read through ConfigurationManager.AppSettings:
            // on Mono, once System.Web.Services is loaded in a secondary AppDomain, AppSettings comes back empty.
            string serviceHost = Setting("ServiceHost");
            if (string.IsNullOrEmpty(serviceHost))
            {
                return url;
            }
            return serviceHost.TrimEnd('/') + new Uri(url).PathAndQuery;
        }

        /// <summary>An appSettings value of the program's configuration file, or null.</summary>
        public static string Setting(string key)
        {
            KeyValueConfigurationElement element = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).AppSettings.Settings[key];
            return element == null ? null : element.Value;
        }
    }
}
