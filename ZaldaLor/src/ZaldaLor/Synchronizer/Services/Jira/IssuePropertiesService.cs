/*
 * Wraps the Jira REST endpoints that save, read, delete and list the properties of one issue,
 * authenticating each call from the synchronization profile. Responses are parsed with Newtonsoft
 * into JContainer values, and callers such as the pairing service pick fields out of them. The
 * expected status codes are fixed per HTTP method. URLs for a single property carry a clock-based
 * _ query parameter, while the listing URL does not.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reactive.PlatformServices;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Client;
using ZaldaLor.Synchronizer.Common.Http;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Extensions;
using JsonSerializer = Newtonsoft.Json.JsonSerializer;

namespace ZaldaLor.Synchronizer.Services.Jira
{
    public class IssuePropertiesService : IIssuePropertiesService
    {
        private const string Api = "/rest/api/latest/";

        private static readonly ILog Log = LogManager.GetLogger(typeof(IssuePropertiesService));
        private readonly IAuthenticationFactory basicAuthenticationFactory;
        private readonly ISystemClock systemClock;

        private static readonly JsonSerializer serializer = new JsonSerializer
            {DateParseHandling = DateParseHandling.None};

        private static readonly HttpStatusCode[] getExpectedCodes = {HttpStatusCode.OK};
        /// <summary>
        /// A PUT counts as successful with either 201 Created or 200 OK.
        /// </summary>
        private static readonly HttpStatusCode[] putExpectedCodes = {HttpStatusCode.Created, HttpStatusCode.OK};
        /// <summary>
        /// A DELETE succeeds only with 204 No Content.
        /// </summary>
        private static readonly HttpStatusCode[] deleteExpectedCodes = {HttpStatusCode.NoContent};

        public IssuePropertiesService(IAuthenticationFactory basicAuthenticationFactory, ISystemClock systemClock)
        {
            this.basicAuthenticationFactory =
                basicAuthenticationFactory ?? throw new ArgumentNullException(nameof(basicAuthenticationFactory));
            this.systemClock = systemClock ?? throw new ArgumentNullException(nameof(systemClock));
        }

        public async Task SaveProperty(string issueKey, object payload, string propName,
            SynchronizationProfile syncProfile, CancellationToken cancelToken = default)
        {
            var auth = basicAuthenticationFactory.CreateAuthenticationForJira(syncProfile);
            try
            {
                string url =
                    $"{syncProfile.JiraUrl}{Api}issue/{issueKey}/properties/{propName}?_={systemClock.UtcNow.Ticks}";
                // The payload is passed to RestClient as the request body; the response is read
                // only for the debug log below.
                using (Stream responseStream = await RestClient.RequestAsync(HttpMethod.Put, url, payload,
                    putExpectedCodes, auth, cancelToken))
                using (StreamReader sr = new StreamReader(responseStream))
                using (JsonTextReader jsonTextReader = new JsonTextReader(sr))
                {
                    // ReadAsString reads just the first JSON token of the response as a string,
                    // and gives null when there is no content.
                    Log.Debug($"Sucessfully saved property {propName} for {issueKey}: {jsonTextReader.ReadAsString()}");
                }
            }
            catch (HttpRequestException ex)
            {
                // HTTP failures are logged as warnings and swallowed, so the method completes
                // normally after a failed save; other exceptions still propagate.
                Log.Warn(
                    $"Failed to save property {propName} in Jira issue '{issueKey}' properties. Please check if tfs4jira user has the 'Edit issues' permission",
                    ex);
            }
        }

        /// <summary>
        /// Returns the whole property document. IssuePropElementPairingService reads its "value"
        /// field and treats an HttpRequestException from here as the property being absent.
        /// </summary>
        public async Task<JContainer> GetProperty(string issueKey, string propName,
            SynchronizationProfile syncProfile, CancellationToken cancelToken = default)
        {
            var auth = basicAuthenticationFactory.CreateAuthenticationForJira(syncProfile);
            string url =
                $"{syncProfile.JiraUrl}{Api}issue/{issueKey}/properties/{propName}?_={systemClock.UtcNow.Ticks}";
            // ConfigureAwait(false) lets the rest of the method run without returning to the
            // caller's synchronization context.
            using (Stream responseStream =
                await RestClient.RequestAsync(HttpMethod.Get, url, null, getExpectedCodes, auth, cancelToken)
                    .ConfigureAwait(false))
            using (StreamReader sr = new StreamReader(responseStream))
            using (JsonTextReader jsonTextReader = new JsonTextReader(sr))
            {
                return serializer.Deserialize<JContainer>(jsonTextReader);
            }
        }

        public async Task DeleteProperty(string issueKey, string propName, SynchronizationProfile syncProfile,
            CancellationToken cancelToken = default)
        {
            var auth = basicAuthenticationFactory.CreateAuthenticationForJira(syncProfile);
            // Only the status code is checked; the response body is never read.
            await RestClient.RequestAsync(HttpMethod.Delete,
                $"{syncProfile.JiraUrl}{Api}issue/{issueKey}/properties/{propName}?_={systemClock.UtcNow.Ticks}", null,
                deleteExpectedCodes, auth, cancelToken);
        }

        public async Task<JContainer> GetAllProperties(string issueKey, SynchronizationProfile syncProfile,
            CancellationToken cancelToken = default)
        {
            var auth = basicAuthenticationFactory.CreateAuthenticationForJira(syncProfile);
            // This URL has no _ query parameter and ends with a slash to address the property
            // list, whose "keys" array CheckIfPairingPropertyExists searches.
            string url = syncProfile.JiraUrl + "/rest/api/latest/issue/" + issueKey + "/properties/";
            using (Stream responseStream =
                await RestClient.RequestAsync(HttpMethod.Get, url, null, getExpectedCodes, auth, cancelToken)
                    .ConfigureAwait(false))
            using (StreamReader sr = new StreamReader(responseStream))
            using (JsonTextReader jsonTextReader = new JsonTextReader(sr))
            {
                return serializer.Deserialize<JContainer>(jsonTextReader);
            }
        }
    }
}
