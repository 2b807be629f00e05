using ZaldaLor.Synchronizer.Client;
using ZaldaLor.Synchronizer.Common.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using RestSharp;
using ZaldaLor.Synchronizer.Exceptions;
using System.Collections.Generic;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json.Linq;
using System.Net;
using Newtonsoft.Json;
using System.Net.Http;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Services
{
    /// <summary>
    /// Sends JSON requests to Jira and reads JSON replies.
    /// </summary>
    public interface IJsonServiceWrapper
    {
        /// <summary>
        /// gets <see cref="JsonHttpResponse"/> using GET and deserializes as JSON
        /// </summary>
        Task<JsonHttpResponse> GetJsonResponse(string url, IAuthentication auth, CancellationToken cancelToken);

        /// <summary>
        /// gets <see cref="JsonHttpResponse"/> using PUT and deserializes as JSON
        /// </summary>
        Task<JsonHttpResponse> PutJsonResponse(
            string url, IAuthentication auth, object json, CancellationToken cancelToken, IDictionary<string, string> headers);

        /// <summary>
        /// Uses HttpGet and returns <see cref="JToken"/>
        /// </summary>
        /// <exception cref="JiraConnectionException">Thrown when Jira response is erroneous.</exception>
        JToken GetJson(
            string url,
            IAuthentication authentication);

        /// <summary>
        /// Uses HttpGet and returns <see cref="JToken"/>
        /// </summary>
        /// <exception cref="JiraConnectionException">Thrown when Jira response is erroneous.</exception>
        JToken GetJson(
            string url,
            IAuthentication authentication,
            IDictionary<string, string> headers);

        /// <summary>
        /// Uses HttpPost and returns <see cref="JToken"/>
        /// </summary>
        /// <exception cref="JiraConnectionException">Thrown when Jira response is erroneous.</exception>
        JToken PostJson(
            string url,
            IAuthentication authentication,
            object json,
            System.Net.HttpStatusCode expectedCode);

        /// <summary>
        /// Uses HttpPost and returns <see cref="JToken"/>
        /// </summary>
        /// <exception cref="JiraConnectionException">Thrown when Jira response is erroneous.</exception>
        JToken PostJson(
            string url,
            IAuthentication authentication,
            object json,
            System.Net.HttpStatusCode expectedCode,
            IDictionary<string,string> headers);


        /// <summary>
        /// Uses HttpPut and returns <see cref="JToken"/>
        /// </summary>
        /// <exception cref="JiraConnectionException">Thrown when Jira response is erroneous.</exception>
        JToken PutJson(
            string url,
            IAuthentication authentication,
            object json,
            System.Net.HttpStatusCode expectedCode);
    }
}
