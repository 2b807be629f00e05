/*
 * Reads app settings from the application configuration file and converts them to string,
 * TimeSpan, bool or int. Each overload falls back to the caller's default when the key is missing
 * or the value does not parse. Values are read again on every call, with no caching.
 */
using System;
using System.Configuration;

namespace ZaldaLor.Synchronizer.Services
{
    public class ConfigService : IConfigService
    {
        public const string Logsize = "logSize";

        public string Get(string key, string defaultValue = null)
        {
            // Only a missing key falls back to the default; an empty value is returned as it is.
            return ConfigurationManager.AppSettings[key] ?? defaultValue;
        }

        public TimeSpan Get(string key, TimeSpan defaultValue)
        {
            string appSettingForKey = ConfigurationManager.AppSettings[key];

            if (appSettingForKey == null)
            {
                return defaultValue;
            }

            // TimeSpan.TryParse uses the current culture; for example, "00:01:30" gives 90 seconds
            // and a bare "90" gives 90 days.
            if (!TimeSpan.TryParse(appSettingForKey, out var parsed))
            {
                return defaultValue;
            }

            return parsed;
        }

        public bool Get(string key, bool defaultValue)
        {
            string appSettingForKey = ConfigurationManager.AppSettings[key];

            if (appSettingForKey == null)
            {
                return defaultValue;
            }

            // bool.TryParse accepts only true or false, ignoring case, so "1" or "yes" return the
            // default.
            if (!bool.TryParse(appSettingForKey, out var parsed))
            {
                return defaultValue;
            }

            return parsed;
        }

        public int Get(string key, int defaultValue)
        {
            // Goes through the string overload with a null default, so a missing key stays null
            // here.
            string appSettingForKey = Get(key, null);
            if (appSettingForKey == null)
            {
                return defaultValue;
            }

            if (!int.TryParse(appSettingForKey, out var parsed))
            {
                return defaultValue;
            }

            return parsed;
        }        
    }
}
