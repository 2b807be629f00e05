// Stands in for the shared parts of the TFS client object model (Microsoft.TeamFoundation.Common and the base
// exceptions of Microsoft.TeamFoundation.Client, not served here) and for the Windows credential of
// Microsoft.VisualStudio.Services.Common that the on-premises connection is built with.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Microsoft.TeamFoundation
{
    /// <summary>The server failed a request or could not be reached.</summary>
    [Serializable]
    public class TeamFoundationServerException : Exception
    {
        public TeamFoundationServerException(string message) : base(message)
        {
        }

        public TeamFoundationServerException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>The server refused the credentials (HTTP 401).</summary>
    [Serializable]
    public class TeamFoundationServerUnauthorizedException : TeamFoundationServerException
    {
        public TeamFoundationServerUnauthorizedException(string message) : base(message)
        {
        }
    }

    /// <summary>The server has no such resource (HTTP 404).</summary>
    [Serializable]
    internal class TeamFoundationServiceNotFoundException : TeamFoundationServerException
    {
        public TeamFoundationServiceNotFoundException(string message) : base(message)
        {
        }
    }
}

namespace Microsoft.TeamFoundation.Common
{
    public static class TFCommonUtil
    {
        public static bool IsNullOrEmpty(string value) => string.IsNullOrEmpty(value);
    }

    public static class EnumerableExtensions
    {
        /// <summary>True for a null sequence or one without elements.</summary>
        public static bool IsNullOrEmpty<T>(this IEnumerable<T> collection) => collection == null || !collection.Any();
    }
}

namespace Microsoft.VisualStudio.Services.Common
{
    /// <summary>Windows (NTLM / Negotiate) credentials of an on-premises connection.</summary>
    public class WindowsCredential
    {
        public WindowsCredential(ICredentials credentials)
        {
            Credentials = credentials;
        }

        public ICredentials Credentials { get; }
    }

    /// <summary>The Windows-credential side of the connection credentials.</summary>
    public partial class VssCredentials
    {
        public VssCredentials(WindowsCredential windowsCredential)
        {
            Windows = windowsCredential ?? throw new ArgumentNullException(nameof(windowsCredential));
        }

        public WindowsCredential Windows { get; }
    }
}
