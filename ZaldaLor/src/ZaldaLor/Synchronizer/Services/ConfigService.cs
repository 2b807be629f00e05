/*
 * Reads string and integer settings from the application's appSettings section, falling back to a
 * caller-supplied default, and builds a footer line from build information. The integer getter
 * reuses the string getter, so both share the same lookup and missing-key behaviour.
 */
using System;
using System.Configuration;

namespace ZaldaLor.Synchronizer.Services
{
    public interface IConfigService
    {
        string Get(string key, string defaultValue);
        int Get(string key, int defaultValue);
    }

    public class ConfigService : IConfigService
    {
        public const string Logsize = "logSize";

        public const string MAX_NUMBER_OF_USERS_TO_FETCH_FROM_JIRA = "maxNumberOfUsersToFetchFromJira";
        public const string MAX_NUMBER_OF_USER_PAGES_TO_FETCH_FROM_AZURE = "maxNumberOfUserPagesToFetchFromAzure";

        public static string FooterMessage()
        {
            return "Version: " + BuildInfo.Version + " (" + BuildInfo.BuildNumber + ")";
        }

        public string Get(string key, string defaultValue)
        {
            return ConfigurationManager.AppSettings[key] ?? defaultValue;
        }

        public int Get(string key, int defaultValue)
        {
            // A null default lets a missing key be told apart from a present one; a present but
            // unparsable value such as "abc" also yields the default.
            var value = Get(key, null);
            if (value == null) return defaultValue;

            int intValue;
            if (!int.TryParse(value, out intValue)) return defaultValue;
            return intValue;
        }
    }
}
