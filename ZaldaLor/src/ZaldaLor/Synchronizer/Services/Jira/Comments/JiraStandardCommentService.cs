/*
 * Adds a plain comment to a Jira issue through the core REST API and returns the id Jira assigns
 * to it. Unlike the service desk variant, it sets no visibility and catches nothing, so HTTP and
 * parsing failures reach the caller.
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
    public class JiraStandardCommentService : IJiraCommentService
    {
        private const string API_PREFIX = "/rest/api/latest/";

        private static readonly JsonSerializer serializer = new JsonSerializer
            {DateParseHandling = DateParseHandling.None};

        /// <summary>
        /// The comment POST expects only 201 Created.
        /// </summary>
        private static readonly HttpStatusCode[] addCommentExpectedHttpStatusCodes =
        {
            HttpStatusCode.Created
        };

        private readonly IAuthenticationFactory basicAuthenticationFactory;
        private readonly ISystemClock systemClock;

        public JiraStandardCommentService(IAuthenticationFactory basicAuthenticationFactory, ISystemClock systemClock)
        {
            this.basicAuthenticationFactory = basicAuthenticationFactory;
            this.systemClock = systemClock;
        }

        public async Task<int> AddComment(string issueKey, string commentHtml, string suffix,
            SynchronizationProfile syncProfile, CancellationToken cancellationToken)
        {
            // Body and footer are joined here; the caller truncates only the body before this
            // point.
            var request = new Dictionary<string, object>
            {
                {"body", commentHtml + suffix}
            };

            var auth = basicAuthenticationFactory.CreateAuthenticationForJira(syncProfile);
            // The current UTC ticks go into the _ query parameter, giving the URL a value that
            // changes with the clock.
            var url =
                $"{syncProfile.JiraUrl}" + API_PREFIX + $"issue/{issueKey}/comment" + $"?_={systemClock.UtcNow.Ticks}";

            using Stream responseStream = await RestClient.RequestAsync(HttpMethod.Post, url, request,
                addCommentExpectedHttpStatusCodes, auth, cancellationToken);
            using StreamReader sr = new StreamReader(responseStream);
            using JsonTextReader jsonTextReader = new JsonTextReader(sr);
            // The id is read from the response JSON as a string and parsed to int; a non-numeric
            // value throws a FormatException.
            return int.Parse(serializer.Deserialize<JContainer>(jsonTextReader)["id"].Value<string>());
        }
    }
}
