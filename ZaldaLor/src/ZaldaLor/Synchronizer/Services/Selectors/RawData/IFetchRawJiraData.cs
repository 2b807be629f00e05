/*
 * Declares a source of raw Jira JSON returned as a JContainer, which can hold either a JSON object
 * or an array, with no typed model.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using ZaldaLor.Synchronizer.Client;
using ZaldaLor.Synchronizer.Common.Http;
using ZaldaLor.Synchronizer.Extensions;
using ZaldaLor.Synchronizer.Services.Selectors.Meta;
using ZaldaLor.Synchronizer.Tfs4jira2.Services;
using ZaldaLor.Synchronizer.Utils.Jira;
using HttpMethod = System.Net.Http.HttpMethod;

namespace ZaldaLor.Synchronizer.Services.Selectors.RawData
{
    public interface IFetchRawJiraData
    {
        Newtonsoft.Json.Linq.JContainer GetRawData();
    }
}
