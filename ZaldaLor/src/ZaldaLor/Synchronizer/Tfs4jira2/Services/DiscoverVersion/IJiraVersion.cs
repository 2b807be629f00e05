/*
 * Declares discovery of a Jira instance's software version from its address, an on-demand flag and
 * authentication, with no saved profile needed.
 */
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Common.Http;
using ZaldaLor.Synchronizer.Exceptions;
using ZaldaLor.Synchronizer.Extensions;
using ZaldaLor.Synchronizer.Services.Selectors.Meta;
using ZaldaLor.Synchronizer.Tfs4jira2.Exceptions;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Services.DiscoverVersion
{
    public interface IJiraVersion
    {
        SoftwareVersion Version(string jiraUrl, bool onDemand, IAuthentication auth);
    }
}
