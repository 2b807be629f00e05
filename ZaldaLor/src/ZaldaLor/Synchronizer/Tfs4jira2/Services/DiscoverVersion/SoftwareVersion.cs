using System;
using System.Text.RegularExpressions;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Services.DiscoverVersion
{
    /// <summary>
    /// Holds a version string as reported by a server; "CLOUD" marks hosted services that report no
    /// version number.
    /// </summary>
    public readonly struct SoftwareVersion
    {
        public readonly string Version;
        private const string CLOUD_VERSION = "CLOUD";
        private const string UNKNOWN_VERSION = "UNKNOWN";
        
        public SoftwareVersion(string version)
        {
            Version = version;
        }

        /// <summary>
        /// CLOUD counts as valid even though it has no numeric form; UNKNOWN, null and empty do
        /// not.
        /// </summary>
        public bool IsValid()
        {
            if (Version == CLOUD_VERSION)
            {
                return true;
            }

            if (string.IsNullOrEmpty(Version))
            {
                return false;
            }
            
            // Modern Jira and TFS versions are displayed as major.minor.patch 
            var validVersionRegex = new Regex(@"\d+\.\d+\.\d+");
            // The match is not anchored, so "8.5.3 (DataCenter)" is valid too.
            return validVersionRegex.IsMatch(Version);
        }

        // Modern systems always share a major.minor.patch .NET convention - we leverage it to return
        // valid version, by extracking first occurence of such version
        public Version ToSystemVersion()
        {
            var validVersionRegex = new Regex(@"\d+\.\d+\.\d+");
            return new Version(validVersionRegex.Match(Version).Value);
        }
        
        public static SoftwareVersion InvalidVersion => new SoftwareVersion(UNKNOWN_VERSION);

        public static SoftwareVersion CloudVersion => new SoftwareVersion(CLOUD_VERSION);
    }
}
