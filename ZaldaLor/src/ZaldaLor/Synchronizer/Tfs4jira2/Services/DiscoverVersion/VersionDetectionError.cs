/*
 * Signals that a version string could not be read from a server response.
 */
using System;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Services.DiscoverVersion
{
    public class VersionDetectionError : Exception
    {
        public VersionDetectionError(string message)
            : base(message) { }
    }
}
