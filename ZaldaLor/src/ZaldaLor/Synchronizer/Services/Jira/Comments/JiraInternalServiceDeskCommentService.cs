/*
 * Posts a comment to a Jira Service Management request through the service desk API, marks it
 * non-public, and returns the new comment's id.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reactive.PlatformServices;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Client;
using ZaldaLor.Synchronizer.Common.Http;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Extensions;
using JsonSerializer = Newtonsoft.Json.JsonSerializer;

namespace ZaldaLor.Synchronizer.Services.Jira.Comments
{
    public class JiraInternalServiceDeskCommentService : IJiraCommentService
    {
        private const string API_PREFIX = "/rest/servicedeskapi/";

        /// <summary>
        /// The POST is accepted only with 201 Created.
        /// </summary>
        private static readonly HttpStatusCode[] addCommentExpectedHttpStatusCodes =
        {
            HttpStatusCode.Created
        };

        /// <summary>
        /// DateParseHandling.None keeps date-like strings in the response as plain strings instead
        /// of converting them to DateTime.
        /// </summary>
        private static readonly JsonSerializer serializer = new JsonSerializer
            {DateParseHandling = DateParseHandling.None};

        private readonly IAuthenticationFactory basicAuthenticationFactory;
        private readonly ISystemClock systemClock;

        public JiraInternalServiceDeskCommentService(IAuthenticationFactory basicAuthenticationFactory,
            ISystemClock systemClock)
        {
            this.basicAuthenticationFactory = basicAuthenticationFactory;
            this.systemClock = systemClock;
        }

        public async Task<int> AddComment(string issueKey, string commentHtml, string suffix,
            SynchronizationProfile syncProfile, CancellationToken cancellationToken)
        {
            // The footer is joined to the body here, after the caller has truncated the body, and
            // "public": false makes the comment internal.
            var request = new Dictionary<string, object>
            {
                {"body", commentHtml + suffix},
                {"public", false}
            };

            var auth = basicAuthenticationFactory.CreateAuthenticationForJira(syncProfile);
            // The ticks of the current UTC time go into the _ query parameter, so the URL carries
            // a value that changes with the clock.
            var url = $"{syncProfile.JiraUrl}" + API_PREFIX + $"request/{issueKey}/comment" + $"?_={systemClock.UtcNow.Ticks}";

            try
            {
                using var responseStream = await RestClient.RequestAsync(HttpMethod.Post, url, request,
                    addCommentExpectedHttpStatusCodes, auth, cancellationToken);
                using var sr = new StreamReader(responseStream);
                using var jsonTextReader = new JsonTextReader(sr);
                // The response's "id" is read as a string and parsed to int; a non-numeric id
                // throws a FormatException.
                return int.Parse(serializer.Deserialize<JContainer>(jsonTextReader)["id"].Value<string>());
            }
            catch (HttpRequestException)
            {
                // Every HTTP failure is reported as this InvalidOperationException pointing to the
                // Request Type field, whatever the status was.
                throw new System.InvalidOperationException(
                    "Cannot synchronize comment using JSM API, please check if issue has non-empty \"Request Type\" field.");
            }
        }
    }
}
