// Stands in for Microsoft.TeamFoundation.Build.Client (TFS client object model, not served here): the build service
// of a project collection, as far as the project uses it (the version of the collection's build server). The version
// enum itself is the project's own Microsoft.TeamFoundation.Build.Client.BuildServerVersion; this assembly cannot
// reference it, so the value is handed out as that enum, found by name at run time.
using System;
using System.Linq;
using Microsoft.TeamFoundation.Client;

namespace Microsoft.TeamFoundation.Build.Client
{
    public interface IBuildServer
    {
        /// <summary>A BuildServerVersion value (the project's enum).</summary>
        dynamic BuildServerVersion { get; }
    }

    /// <summary>Reads the build server version of the collection (GET {collection}/_apis/build/serverVersion).</summary>
    internal class BuildServer : IBuildServer
    {
        private const string VersionEnumName = "Microsoft.TeamFoundation.Build.Client.BuildServerVersion";

        private readonly TfsHttp http;

        public BuildServer(TfsHttp http)
        {
            this.http = http;
        }

        public dynamic BuildServerVersion
        {
            get
            {
                var version = (string)http.Get("_apis/build/serverVersion")?["buildServerVersion"];
                var enumType = AppDomain.CurrentDomain.GetAssemblies()
                    .Select(assembly => assembly.GetType(VersionEnumName, false))
                    .FirstOrDefault(type => type != null && type.IsEnum);
                if (enumType == null || string.IsNullOrEmpty(version))
                {
                    throw new TeamFoundationServerException("The build server version of " + http.BaseUri + " is not known.");
                }

                return Enum.Parse(enumType, version, true);
            }
        }
    }
}
