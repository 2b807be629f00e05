/*
 * Probes the Jira instance set in a synchronization profile and reports the outcome as named
 * groups of health-check results. Check runs the connection probe first, and runs the user probe
 * only when that group has not failed. The connection probe requests the serverInfo REST endpoint
 * without following redirects, classifies the HTTP status and then reads the version from the JSON
 * body. CheckUser calls the myself endpoint with credentials from the injected factory and
 * inspects the account's time zone. GetJiraDeploymentType sends the same serverInfo request to
 * turn a URL into either a deployment type string or a DeploymentTypeError.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using LanguageExt;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Client;
using ZaldaLor.Synchronizer.Common.Http;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Extensions;
using ZaldaLor.Synchronizer.Helpers;
using ZaldaLor.Synchronizer.Services;
using ZaldaLor.Synchronizer.Tfs4jira2.Models;
using HealthCheckResult = ZaldaLor.Synchronizer.Tfs4jira2.Models.HealthCheckResult;
using HealthCheckResultGroup = ZaldaLor.Synchronizer.Tfs4jira2.Models.HealthCheckResultGroup;
using HealthCheckStatus = ZaldaLor.Synchronizer.Tfs4jira2.Models.HealthCheckStatus;
using log4net;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Services
{
    public class JiraHealth
    {
        /// <summary>
        /// Applied to every serverInfo request, both in the connection check and in
        /// GetJiraDeploymentType.
        /// </summary>
        private const int CONNECTIONS_TIMEOUT_IN_MILLISECONDS = 5000;
        /// <summary>
        /// Appended to the Jira base URL; GetRedirectUrlWithoutEndingSuffix also strips it back off
        /// a redirect target.
        /// </summary>
        private const string SERVER_INFO_REST_POINT = "/rest/api/2/serverInfo";
        private const string MYSELF_REST_POINT = "/rest/api/2/myself";
        private const string NOT_JIRA_SERVER_ERROR_MESSAGE = "It looks that the URL doesn't lead to Jira server. Make sure you set URL to Jira root path";

        private readonly IAuthenticationFactory authenticationFactory;
        private static readonly ILog Log = LogManager.GetLogger(typeof(JiraHealth));

        public JiraHealth(IAuthenticationFactory authenticationFactory)
        {
            this.authenticationFactory = authenticationFactory ?? throw new ArgumentNullException(nameof(authenticationFactory));
        }

        public JiraHealth()
        {
        }

        /// <summary>
        /// Returns one group when the connection check fails and two otherwise, connection first
        /// and user second, so the user request is never sent after a failed connection probe.
        /// </summary>
        public List<HealthCheckResultGroup> Check(SynchronizationProfile synchronizationProfile)
        {
            var checkResultGroups = new List<HealthCheckResultGroup>();

            checkResultGroups.Add(CheckConnection(synchronizationProfile));
            var connectionCheck = checkResultGroups.Last();
            if (connectionCheck.HasFailed())
            {
                return checkResultGroups;
            } 

            checkResultGroups.Add(CheckUser(synchronizationProfile));
            return checkResultGroups;
        }

        /// <summary>
        /// With an empty JiraUrl the group comes back with no results added. Cloud profiles probe
        /// anonymously through NullAuth, while other profiles send basic credentials built from the
        /// profile user and password.
        /// </summary>
        public virtual HealthCheckResultGroup CheckConnection(SynchronizationProfile synchronizationProfile)
        {
            var result = new HealthCheckResultGroup("Jira connection");
            var url = synchronizationProfile.JiraUrl;
            if (string.IsNullOrEmpty(url))
                return result;

            WebResponse webResponse;

            var auth = !synchronizationProfile.JiraIsCloud
                    ? BasicAuth.Create(synchronizationProfile.JiraUser, synchronizationProfile.JiraPassword)
                    : new NullAuth();

            // webResponse is null exactly when connectionResult holds the error, so it is touched
            // only after this failure check.
            var connectionResult = MakeConnectionAndGetResponse(url, auth, out webResponse);
            result.AddRange(connectionResult);
            result.Miliseconds = connectionResult.Miliseconds;
            if(connectionResult.HasFailed())
            {
                return result;
            }

            // The using disposes the response on every return path below, including after the
            // version check has read its body.
            using (webResponse)
            {
                var statusCodeResult = CheckResponseStatusCode((HttpWebResponse)webResponse);
                result.AddRange(statusCodeResult);
                if(statusCodeResult.HasFailed())
                {
                    return result;
                }

                // The body is parsed only when the status check has not failed, so redirects and
                // unexpected status codes never reach the JSON parsing.
                var jiraVersionResult = CheckJiraVersion(webResponse);
                result.AddRange(jiraVersionResult);

                return result;
            }
        }

        /// <summary>
        /// Works without a profile and puts a lowercased deployment type on the right or a
        /// DeploymentTypeError on the left. For example, a body with deploymentType "Cloud" yields
        /// "cloud", a body with only a version yields "server", and a JSON object with neither
        /// field yields WrongServer.
        /// </summary>
        public virtual Either<DeploymentTypeError, string> GetJiraDeploymentType(string jiraUrl, IAuthentication auth)
        {
            // Normalised with TrimEndingSlash before PrepareServerInfoRequest appends the REST
            // path.
            jiraUrl = jiraUrl.TrimEndingSlash();

            try
            {

                var webResponse = PrepareServerInfoRequest(jiraUrl, auth).GetResponse();
                JObject responseBodyAsJson = GetResponseBodyAsJson(webResponse);

                // The null-conditional chain handles a body that is not a JSON object, for which
                // GetResponseBodyAsJson returns null; that case ends in WrongServer.
                var deploymentType = responseBodyAsJson?["deploymentType"]?.Value<string>();
                if(!string.IsNullOrEmpty(deploymentType))
                {
                    Log.Debug($"Checking Jira URL succeeded with deploymentType: {deploymentType}");
                    return deploymentType.ToLower();
                }

                // Without deploymentType, a version field alone is still treated as a server
                // deployment.
                var version = responseBodyAsJson?["version"]?.Value<string>();
                if(!string.IsNullOrEmpty(version))
                {
                    Log.Debug($"Checking Jira URL succeeded with version: {version}");
                    return "server";
                }

                Log.Warn("Could not get deployment-type from server response while checking Jira URL");

                return new DeploymentTypeError(DeploymentTypeError.ErrorCodes.WrongServer, NOT_JIRA_SERVER_ERROR_MESSAGE);
            }
            catch (UriFormatException e)
            {
                return new DeploymentTypeError(DeploymentTypeError.ErrorCodes.InvalidUri, $"Url '{jiraUrl}' is incorrect. Error details: {e.Message}");
            }
            catch (WebException webException)
            {
                // This path calls GetResponse directly, so any error status arrives here as a
                // WebException. A 401 to an anonymous NullAuth request is read as a server
                // deployment; a 401 to a request with credentials, any other status, or a
                // transport failure becomes NotReachableUrl.
                if(auth is NullAuth)
                {
                    if(webException.Response is HttpWebResponse httpResponse && httpResponse.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        Log.Debug("Checking Jira URL failed with 401 status code, returning 'server' deployment type");
                        return "server";
                    }
                }

                Log.Warn("Could not reach server while checking Jira URL", webException);

                return new DeploymentTypeError(DeploymentTypeError.ErrorCodes.NotReachableUrl, $"Jira server could not be reached. Error details: {webException.Message}");
            }
            catch (JsonReaderException e)
            {
                // A body that is not valid JSON maps to the same WrongServer error as a JSON
                // object that lacks both fields.
                Log.Warn("Could not parse server response while checking Jira URL", e);
                return new DeploymentTypeError(DeploymentTypeError.ErrorCodes.WrongServer, NOT_JIRA_SERVER_ERROR_MESSAGE);
            }
            catch (Exception e)
            {
                // Any remaining exception becomes UnexpectedError carrying its message.
                Log.Warn("Unexpected error occured while checking Jira URL", e);
                return new DeploymentTypeError(DeploymentTypeError.ErrorCodes.UnexpectedError, $"Unknown error occured when reaching '{jiraUrl}'. Error details: {e.Message}");
            }
        }

        /// <summary>
        /// Shared by both probes. Redirects are disabled so that in the connection check a 301
        /// comes back as a status, and CheckResponseStatusCode can report its target instead of the
        /// request following it.
        /// </summary>
        private static HttpWebRequest PrepareServerInfoRequest(string jiraUrl, IAuthentication auth)
        {
            var httpWebRequest = WebRequest.CreateHttp(jiraUrl + SERVER_INFO_REST_POINT);
            httpWebRequest.Timeout = CONNECTIONS_TIMEOUT_IN_MILLISECONDS;
            httpWebRequest.AllowAutoRedirect = false;
            auth.AddTo(httpWebRequest);
            return httpWebRequest;
        }

        /// <summary>
        /// Times only the request round trip, not the building of the request. On any exception the
        /// out parameter is set to null and a single Server connection error is recorded;
        /// Miliseconds keeps its default in that case.
        /// </summary>
        static HealthCheckResultGroup MakeConnectionAndGetResponse(string url, IAuthentication auth, out WebResponse webResponse)
        {
            var result = new HealthCheckResultGroup("");
            try
            {
                var httpWebRequest = PrepareServerInfoRequest(url, auth);
                var sw = Stopwatch.StartNew();
                webResponse = GetResponseWhateverItIs(httpWebRequest);
                sw.Stop();
                result.Miliseconds = sw.ElapsedMilliseconds;
                Log.Info(string.Format("Jira connection took {0}ms.", sw.ElapsedMilliseconds));
            }
            catch (Exception e)
            {
                result.Add(new HealthCheckResult("Server connection", HealthCheckStatus.Error, "Connection test results with error: " + e.Message + " "));
                webResponse = null;
            }
            return result;
        }

        /// <summary>
        /// GetResponse throws WebException for error statuses; returning the attached
        /// HttpWebResponse lets 401, 301 and other codes reach CheckResponseStatusCode. Failures
        /// with no HTTP response, such as name resolution errors or timeouts, are rethrown and
        /// become the Server connection error.
        /// </summary>
        private static WebResponse GetResponseWhateverItIs(HttpWebRequest httpWebRequest)
        {
            try
            {
                return httpWebRequest.GetResponse();
            }
            catch (WebException e)
            {
                if (e.Response is HttpWebResponse)
                    return e.Response;
                else
                    throw;
            }
        }

        private static HealthCheckResultGroup CheckResponseStatusCode(HttpWebResponse webResponse)
        {
            var result = new HealthCheckResultGroup("");

            var statusCode = webResponse.StatusCode;
            var description = webResponse.StatusDescription;

            // 200 passes, 301 is an error naming the redirect target, and 401 is marked NotTested.
            // Any other code is an error quoting the numeric code and description; for example, a
            // 404 with description Not Found reads "HTTP status code 404 (Not Found)".
            switch (statusCode)
            {
                case HttpStatusCode.OK:
                    result.Add(new HealthCheckResult("Server response", HealthCheckStatus.Ok, ""));
                    break;
                case HttpStatusCode.MovedPermanently:
                    var redirectUrl = GetRedirectUrlWithoutEndingSuffix(webResponse, SERVER_INFO_REST_POINT);
                    result.Add(new HealthCheckResult("Server response", HealthCheckStatus.Error,
                        "Connection redirected to " + redirectUrl + " Please use direct URL to your Jira"));
                    break;
                case HttpStatusCode.Unauthorized:
                    result.Add(new HealthCheckResult("Server response", HealthCheckStatus.NotTested, "", true));
                    break;
                default:
                    result.Add(new HealthCheckResult("Server response", HealthCheckStatus.Error,
                        string.Format("Connection test results with HTTP status code {0} ({1}). Make sure the URL leads to your Jira root path", (int)statusCode, description)));
                    break;
            }
            return result;
        }

        /// <summary>
        /// Example: a Location of X/rest/api/2/serverInfo loses its 22-character suffix and becomes
        /// X, so the message shows the base URL to configure. A Location without that suffix is
        /// returned unchanged.
        /// </summary>
        private static string GetRedirectUrlWithoutEndingSuffix(WebResponse webResponse, string suffixToTrim)
        {
            var redirectUrl = webResponse.Headers["Location"];
            if (redirectUrl.EndsWith(suffixToTrim))
            {
                redirectUrl = redirectUrl.Remove(redirectUrl.Length - suffixToTrim.Length);
            }

            return redirectUrl;
        }

        static HealthCheckResultGroup CheckJiraVersion(WebResponse webResponse)
        {
            var result = new HealthCheckResultGroup("");

            var resultAsJson = GetResponseBodyAsJson(webResponse);
            // A missing or empty version, or a body that is not a JSON object, produces the error
            // result.
            var jiraVersion = resultAsJson?["version"]?.Value<string>();

            if (!string.IsNullOrEmpty(jiraVersion))
            {
                result.Add(new HealthCheckResult("Jira version", HealthCheckStatus.Ok, $"Your Jira version is {jiraVersion}"));
            }
            else
            {
                result.Add(new HealthCheckResult("Jira version", HealthCheckStatus.Error,
                    "Server responded but this is not Jira's root URL! Make sure you've set URL to Jira root path"));
            }

            return result;
        }

        /// <summary>
        /// Returns null when the body parses to something other than a JSON object, such as an
        /// array or a scalar.
        /// </summary>
        static JObject GetResponseBodyAsJson(WebResponse webResponse)
        {
            return JsonConvert.DeserializeObject(GetResponseBodyAsString(webResponse)) as JObject;
        }

        static string GetResponseBodyAsString(WebResponse webResponse)
        {
            // A null stream is treated as an empty body.
            var stream = webResponse.GetResponseStream();
            if (stream == null)
                return "";

            // Disposing the reader also closes the response stream, so the body can be read only
            // once per response.
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Returns an empty group when the URL or user is unset. Credentials come from the injected
        /// factory, whereas CheckConnection builds them from the profile fields. Any exception,
        /// whether from building credentials, the request or the time zone check, is reported as a
        /// single User profile error.
        /// </summary>
        public virtual HealthCheckResultGroup CheckUser(SynchronizationProfile synchronizationProfile)
        {
            var result = new HealthCheckResultGroup("Jira user account");
            var url = synchronizationProfile.JiraUrl;
            var user = synchronizationProfile.JiraUser;
            if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(user))
                return result;

            try
            {
                var auth = authenticationFactory.CreateAuthenticationForJira(synchronizationProfile);
                var userJson = JsonService.GetJson(url + MYSELF_REST_POINT, auth);
                result.Add(CheckJiraUserTimezone(userJson));
            }
            catch (Exception)
            {
                result.Add(new HealthCheckResult("User profile", HealthCheckStatus.Error,
                    "Could not get user details from Jira. Make sure you set proper credentials"));
            }

            return result;
        }

        private static HealthCheckResult CheckJiraUserTimezone(JContainer userJson)
        {
            // Only zone IDs starting with Etc/GMT pass. For example, Etc/GMT-2 is Ok, while a
            // region zone such as Europe/Berlin gets the Warn result.
            var timezone = userJson["timeZone"]?.Value<string>();
            if (!timezone.StartsWith("Etc/GMT"))
            {
                return new HealthCheckResult("User timezone", HealthCheckStatus.Warn, "To avoid possible problems with summer/winter time change, Jira user timezone should be set to GMT Offset, not country/city timezone. You can correct it in Jira in user profile");
            }
            else
            {
                return new HealthCheckResult("User timezone", HealthCheckStatus.Ok, "");
            }
        }
    }
}
