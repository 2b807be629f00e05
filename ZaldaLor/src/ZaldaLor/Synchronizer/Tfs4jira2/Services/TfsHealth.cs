/*
 * Runs a staged health check of a TFS connection and classifies a TFS URL as "server" or "cloud".
 * Both come from one HEAD request whose response headers are inspected. Check runs the connection
 * stage first and the credentials stage only if the first has not failed, returning every group
 * gathered so far. The connection stage and GetTfsDeploymentType share the request, response and
 * header helpers, so an HTTP error status still yields headers to judge. The credentials stage
 * logs in over SOAP, then counts the projects of every collection through the injected factories.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using LanguageExt;
using log4net;
using ZaldaLor.Synchronizer.Connectors.Tfs;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models;
using ZaldaLor.Synchronizer.Connectors.Tfs.Soap;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Tfs4jira2.Models;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Services
{
    public class TfsHealth
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(TfsHealth));

        /// <summary>
        /// Applied as HttpWebRequest.Timeout, so each probe waits at most five seconds for a
        /// response.
        /// </summary>
        private const int ConnectionsTimeoutInMiliseconds = 5000;

        /// <summary>
        /// Used by both CheckConnection and GetTfsDeploymentType whenever the response lacks the
        /// TFS process header.
        /// </summary>
        private const string NOT_TFS_SERVER_ERROR_MESSAGE =
            "It looks that the URL doesn't lead to TFS (Azure DevOps) server. Make sure you set URL to TFS (Azure DevOps) root path";

        private readonly TfsProjectsSourceFactory tfsProjectsSourceFactory;

        private readonly TfsProjectCollectionSourceFactory tfsProjectCollectionSourceFactory;

        private readonly ITfsSoapConnectionFactory tfsSoapConnectionFactory;

        /// <summary>
        /// Each factory is required; a null one fails construction with ArgumentNullException
        /// instead of failing later inside a health check.
        /// </summary>
        public TfsHealth(TfsProjectsSourceFactory tfsProjectsSourceFactory, TfsProjectCollectionSourceFactory tfsProjectCollectionSourceFactory,
            ITfsSoapConnectionFactory tfsSoapConnectionFactory)
        {
            this.tfsProjectsSourceFactory = tfsProjectsSourceFactory ?? throw new ArgumentNullException(nameof(tfsProjectsSourceFactory));
            this.tfsProjectCollectionSourceFactory = tfsProjectCollectionSourceFactory ?? throw new ArgumentNullException(nameof(tfsProjectCollectionSourceFactory));
            this.tfsSoapConnectionFactory = tfsSoapConnectionFactory ?? throw new ArgumentNullException(nameof(tfsSoapConnectionFactory));
        }

        /// <summary>
        /// Returns one group per stage that ran. A failed connection group yields a one-element
        /// list and the credentials are never tried, so a broken URL does not also produce a login
        /// error. An empty TfsUrl or credentials Url yields a group with no results for that stage.
        /// </summary>
        public List<HealthCheckResultGroup> Check(SynchronizationProfile synchronizationProfile, TfsCredentials tfsCredentials)
        {
            List<HealthCheckResultGroup> resultGroups = new List<HealthCheckResultGroup>();

            HealthCheckResultGroup connectionTest = CheckConnection(synchronizationProfile);
            resultGroups.Add(connectionTest);
            if (connectionTest.HasFailed())
            {
                return resultGroups;
            }

            HealthCheckResultGroup credentialsTest = CheckUserCredentials(tfsCredentials);
            resultGroups.Add(credentialsTest);
            if (credentialsTest.HasFailed())
            {
                return resultGroups;
            }

            return resultGroups;
        }

        /// <summary>
        /// Right holds "server" when the response offers NTLM and "cloud" otherwise. Left holds a
        /// DeploymentTypeError whose code separates a malformed URL, an unreachable host, a non-TFS
        /// server and any other exception. For example, a 401 response with the TFS process header
        /// and a WWW-Authenticate value of "Negotiate,NTLM" gives "server", while the same without
        /// NTLM gives "cloud".
        /// </summary>
        public Either<DeploymentTypeError, string> GetTfsDeploymentType(string tfsUrl)
        {
            try
            {
                HttpWebResponse httpWebResponse = (HttpWebResponse) GetResponseWhateverItIs(PrepareHttpWebRequest(tfsUrl));
                if (!IsTfsServer(httpWebResponse))
                {
                    Log.Warn("Could not find representative http header in server response while checking TFS URL.");
                    return new DeploymentTypeError(DeploymentTypeError.ErrorCodes.WrongServer, NOT_TFS_SERVER_ERROR_MESSAGE);
                }

                return IsNtlmAuthenticationAvailable(httpWebResponse) ? "server" : "cloud";
            }
            catch (UriFormatException uriFormatException)
            {
                // WebRequest.CreateHttp throws UriFormatException when the text is not a
                // well-formed absolute URI.
                return new DeploymentTypeError(DeploymentTypeError.ErrorCodes.InvalidUri,
                    "Url '" + tfsUrl + "' is incorrect. Error details: " + uriFormatException.Message);
            }
            catch (WebException webException)
            {
                // A WebException reaches here only when no HTTP response came back at all, such as
                // on a timeout. Responses with an error status are returned by
                // GetResponseWhateverItIs instead.
                Log.Warn("Could not reach server while checking TFS URL", webException);
                return new DeploymentTypeError(DeploymentTypeError.ErrorCodes.NotReachableUrl,
                    "TFS (Azure DevOps) server could not be reached. Error details: " + webException.Message);
            }
            catch (Exception e)
            {
                Log.Warn("Unexpected error occured while checking TFS URL", e);
                return new DeploymentTypeError(DeploymentTypeError.ErrorCodes.UnexpectedError,
                    "Unknown error occured when reaching '" + tfsUrl + "'. Error details: " + e.Message);
            }
        }

        /// <summary>
        /// Builds the "TFS connection" group. It always starts with a "Server response" result and
        /// adds an "Authentication" result only when the NTLM offer disagrees with the profile's
        /// cloud flag. Any exception, including one from a malformed URL or a missing response,
        /// becomes a single "Server response" error instead of escaping.
        /// </summary>
        private HealthCheckResultGroup CheckConnection(SynchronizationProfile synchronizationProfile)
        {
            HealthCheckResultGroup connectionGroup = new HealthCheckResultGroup("TFS connection");

            string tfsUrl = synchronizationProfile.TfsUrl;
            if (string.IsNullOrEmpty(tfsUrl))
            {
                return connectionGroup;
            }

            try
            {
                HttpWebRequest httpWebRequest = PrepareHttpWebRequest(tfsUrl);

                // The stopwatch spans only the request round trip. Its time is stored on the group
                // as well as logged.
                Stopwatch stopwatch = Stopwatch.StartNew();
                WebResponse webResponse = GetResponseWhateverItIs(httpWebRequest);
                stopwatch.Stop();
                connectionGroup.Miliseconds = stopwatch.ElapsedMilliseconds;
                Log.InfoFormat("TFS connection took {0}ms.", stopwatch.ElapsedMilliseconds);

                HttpWebResponse httpWebResponse = (HttpWebResponse) webResponse;
                // A non-TFS server ends the stage here, so the authentication checks below never
                // judge an unrelated server's headers.
                if (!IsTfsServer(httpWebResponse))
                {
                    connectionGroup.Add(new HealthCheckResult("Server response",
                        HealthCheckStatus.Error, NOT_TFS_SERVER_ERROR_MESSAGE));
                    return connectionGroup;
                }
                else
                {   
                    connectionGroup.Add(new HealthCheckResult("Server response",
                        HealthCheckStatus.Ok, ""));
                }

                // NTLM missing on a profile not flagged as cloud is an error, and NTLM offered on
                // a cloud-flagged profile is a warning. The two matching combinations add no
                // "Authentication" result at all.
                if (!IsNtlmAuthenticationAvailable(httpWebResponse) && !synchronizationProfile.TfsIsCloud)
                {
                    connectionGroup.Add(new HealthCheckResult("Authentication",
                        HealthCheckStatus.Error,
                        "NTLM authentication method is not available for that URL. If you're trying connect to Microsoft hosted instance (eg. https://dev.azure.com/...) please check the \"Azure DevOps Services\" checkbox"));
                    return connectionGroup;
                }
                if (IsNtlmAuthenticationAvailable(httpWebResponse) && synchronizationProfile.TfsIsCloud)
                {
                    connectionGroup.Add(new HealthCheckResult("Authentication",
                        HealthCheckStatus.Warn,
                        "NTLM authentication method is available for that URL. If you're trying connect to on-premises TFS instance (aka. Azure DevOps Server) you should uncheck the \"Azure DevOps Services\" checkbox"));
                    return connectionGroup;
                }
            }
            catch (Exception e)
            {
                // Because the request is created inside the try, a malformed URL also lands here
                // and is reported with the exception's message.
                connectionGroup.Add(new HealthCheckResult("Server response", HealthCheckStatus.Error,
                    "Connection test results with error: " + e.Message + " "));
            }

            return connectionGroup;
        }

        /// <summary>
        /// HEAD asks for headers only, which is all the checks read. Redirects are not followed, so
        /// the headers judged belong to the given URL itself. A redirect reply without the TFS
        /// process header therefore counts as not TFS.
        /// </summary>
        private HttpWebRequest PrepareHttpWebRequest(string url)
        {
            HttpWebRequest httpWebRequest = WebRequest.CreateHttp(url);
            httpWebRequest.Method = "HEAD";
            httpWebRequest.Timeout = ConnectionsTimeoutInMiliseconds;
            httpWebRequest.AllowAutoRedirect = false;

            return httpWebRequest;
        }

        /// <summary>
        /// Turns a WebException that carries an HTTP response, such as a 401 challenge or a 404,
        /// into an ordinary return value, since only the headers matter here. When the exception
        /// holds no HTTP response, as with a timeout or a refused connection, it is rethrown
        /// unchanged.
        /// </summary>
        private static WebResponse GetResponseWhateverItIs(HttpWebRequest httpWebRequest)
        {
            try
            {
                return httpWebRequest.GetResponse();
            }
            catch (WebException webException)
            {
                if (webException.Response is HttpWebResponse)
                {
                    return webException.Response;
                }

                throw;
            }
        }

        public static bool IsTfsServer(HttpWebResponse webResponse)
        {
            //actually TFS server sends as significantly more headers than that. 
            //But just in case it may be especially the name of TFS/VSTS internal process that annotates if its TFS or not 
            return !string.IsNullOrEmpty(webResponse.Headers["X-TFS-ProcessId"]);
        }

        /// <summary>
        /// Splits the WWW-Authenticate value on commas and looks for an element equal to "NTLM",
        /// case-sensitively and without trimming. For "Negotiate,NTLM" the parts are "Negotiate"
        /// and "NTLM", so the result is true. A missing or empty header gives false.
        /// </summary>
        public static bool IsNtlmAuthenticationAvailable(HttpWebResponse webResponse)
        {
            if (string.IsNullOrEmpty(webResponse.Headers["WWW-Authenticate"]))
            {
                return false;
            }

            return webResponse.Headers["WWW-Authenticate"].Split(',').Contains("NTLM");
        }

        /// <summary>
        /// WebAccess does not provide any sensible api to validate if user's credentials are valid,
        /// therefore we need to use SOAP to get the authorized identity.
        /// <br/>
        /// When the login succeeds, the collections are queried first and then the projects
        /// available in each of them.
        /// </summary>
        private HealthCheckResultGroup CheckUserCredentials(TfsCredentials tfsCredentials)
        {
            HealthCheckResultGroup credentialsGroup = new HealthCheckResultGroup("TFS user credentials");

            if (string.IsNullOrEmpty(tfsCredentials.Url))
            {
                return credentialsGroup;
            }

            try
            {
                var identity = TfsAuthorizedIdentitySourceFactory.CreateTfsAuthorizedIdentitySource(tfsCredentials, this.tfsSoapConnectionFactory)
                    .GetAuthorizedTfsIdentity();
                // UniqueName is preferred, and Email is used only when UniqueName is null or
                // empty.
                string email = string.IsNullOrEmpty(identity.UniqueName) ? identity.Email : identity.UniqueName;
                string name = identity.DisplayName;

                credentialsGroup.Add(new HealthCheckResult("Login test", HealthCheckStatus.Ok, "You're logged in as " + name + " (" + email + ")"));
            }
            catch (Exception ex)
            {
                string exMessage = ex.Message;
                // Only the inner exception is tested, so an authorization failure thrown directly,
                // not wrapped, gets the plain message without the token hint.
                if (ex.InnerException is UnauthorizedAccessException || ex.InnerException is Microsoft.VisualStudio.Services.Common.VssUnauthorizedException)
                {
                    exMessage += "\nIf you're trying connect to Microsoft hosted instance (eg. https://dev.azure.com/...) make sure you're using Personal Access Token instead of password and the \"Azure DevOps Services\" checkbox is checked";
                }

                credentialsGroup.Add(new HealthCheckResult("Login test", HealthCheckStatus.Error, exMessage));
                return credentialsGroup;
            }

            // The projects check runs outside the try and only after a successful login. Any
            // exception it raises is therefore not turned into a result and propagates out of
            // Check.
            HealthCheckResult projectsResult = CheckTfsProjectsList(tfsCredentials);
            credentialsGroup.Add(projectsResult);

            return credentialsGroup;
        }

        /// <summary>
        /// Reports a single result: an error when all collections together hold no project,
        /// including when no collection is returned, and otherwise the totals. For collections
        /// holding 3, 0 and 2 projects the message reads 5 projects in 2 collections, because a
        /// collection with no project is not counted.
        /// </summary>
        private HealthCheckResult CheckTfsProjectsList(TfsCredentials tfsCredentials)
        {
            var tfsCollections = this.tfsProjectCollectionSourceFactory
                .CreateProjectCollectionSource(tfsCredentials)
                .GetTfsCollections();

            int numberOfProjectsCollectionWithExistingProject = 0;
            int numberOfExistingProjects = 0;
            foreach (var collection in tfsCollections)
            {
                // A copy of the credentials that differs only in the last argument, the
                // collection's Key, so the projects source queries that one collection.
                var tfsCredentialsWithTfsCollection = new TfsCredentials(tfsCredentials.IsHostedTfs, 
                    tfsCredentials.Url, tfsCredentials.User, tfsCredentials.Domain, tfsCredentials.Password, 
                    collection.Key);
                var projects = this.tfsProjectsSourceFactory.CreateProjectsSource(tfsCredentialsWithTfsCollection)
                    .GetProjects().Select(project => new KeyValuePair<string, string>(project.Id, project.Name));

                int tfsProjectCounter = projects.Count();
                if (tfsProjectCounter > 0)
                {
                    numberOfProjectsCollectionWithExistingProject++;
                    numberOfExistingProjects += tfsProjectCounter;
                }
            }

            if (numberOfExistingProjects == 0)
            {
                return new HealthCheckResult("Get projects list", HealthCheckStatus.Error, "Projects list is empty. Make sure you have permissions to access at least one project");
            }
            else
            {
                return new HealthCheckResult("Get projects list", HealthCheckStatus.Ok, $"Found {numberOfExistingProjects} project(s) in {numberOfProjectsCollectionWithExistingProject} collection(s)");
            }
        }
    }
}
