/*
 * Reports to a remote tracking endpoint which license status each configured Jira instance has, or
 * how many sync profiles exist when no status can be sent. A public call starts the work on a
 * background task. The work loads the enabled profiles and asks the license service once per
 * distinct Jira URL. Each Jira URL is normalized and SHA-256 hashed before it goes into the
 * request query. All requests share one base URL that carries the analytics client id.
 */
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Common.Http;
using ZaldaLor.Synchronizer.Extensions;
using ZaldaLor.Synchronizer.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Services
{

    public class CustomerTrackingService
    {

        public const string TRACKING_ENDPOINT_URL_FOR_BACKEND = @"https://maintenance.example/backend_hi.json";
        public const string TRACKING_ENDPOINT_URL_FOR_FRONTEND = @"https://maintenance.example/hi.gif";

        private readonly ISyncProfileService syncProfileService;
        private readonly ILicenseService licenseService;

        private readonly string trackingEndpointUrl;


        public CustomerTrackingService(IApplicationSettingsService applicationSettingsService, ISyncProfileService syncProfileService, ILicenseService licenseService)
        {
            this.syncProfileService = syncProfileService;
            this.licenseService = licenseService;
            // Built once, already with a query string, so every later request appends its
            // parameters with "&".
            trackingEndpointUrl = $"{TRACKING_ENDPOINT_URL_FOR_BACKEND}?eventSource=synchronizer_backend&synchronizerId={applicationSettingsService.AnalyticsClientGuid}";
        }


        public void SendLicenseStatuses(CancellationToken cancellationToken)
        {
            // Runs without waiting, so the caller gets no result and sees no exception from the
            // collection.
            Task.Run(() => { CollectAndSendLicenseStatuses(cancellationToken); });
        }


        private void CollectAndSendLicenseStatuses(CancellationToken cancellationToken)
        {
            var listOfJiraUrlsWithLicenseRequestSent = new List<string>();
            // Keeps only enabled profiles that have a non-empty Jira URL.
            var enabledProfiles = syncProfileService.GetAll(cancellationToken).Where(profile => !string.IsNullOrEmpty(profile.JiraUrl)).Where(profile => profile.State == Domain.Entity.SyncProfileState.Enabled).ToList();
            if (!enabledProfiles.Any())
            {
                SendAnalyticsOnlyAboutSynchronizer(0);
                return;
            }


            var licenseStatusSentAtLeastOnce = false;
            foreach (var profile in enabledProfiles)
            {
                // Each URL is recorded before its request is tried, so a URL whose license lookup
                // fails is not retried for later profiles; three profiles over two URLs give two
                // lookups.
                if (!listOfJiraUrlsWithLicenseRequestSent.Contains(profile.JiraUrl))
                {
                    listOfJiraUrlsWithLicenseRequestSent.Add(profile.JiraUrl);
                    try
                    {
                        var license = licenseService.GetLicense(profile);
                        SendLicenseStatus(profile.JiraUrl, license.GetLicenseStatus());
                        // Set only after the status request returns, because a failure in the
                        // lookup or the send falls into the empty catch.
                        licenseStatusSentAtLeastOnce = true;
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            if (!licenseStatusSentAtLeastOnce)
            {
                // Counts every enabled profile, including profiles that share a URL.
                SendAnalyticsOnlyAboutSynchronizer(enabledProfiles.Count);
            }

        }


        private void SendAnalyticsOnlyAboutSynchronizer(int profilesNumber)
        {
            try
            {
                JsonService.GetString($"{trackingEndpointUrl}&profilesNumber={profilesNumber}", NullAuth.None);
            }
            catch (Exception)
            {
            }
        }


        private void SendLicenseStatus(string jiraUrl, string licenseStatus)
        {
            using (System.Security.Cryptography.SHA256 hash = System.Security.Cryptography.SHA256.Create())
            {
                var hashedJiraUrl = HashJiraUrl(hash, jiraUrl);
                JsonService.GetString(trackingEndpointUrl + "&hashedJiraUrl=" + hashedJiraUrl + "&licenseStatus=" + licenseStatus, NullAuth.None);
            }
        }


        [Obsolete("This method is public only for tests. It should be extracted to a separate class an instance of which should be injected here.")]
        public static string HashJiraUrl(System.Security.Cryptography.SHA256 sha256Hash, string jiraUrl)
        {
            string preparedJiraUrl = PrepareJiraUrl(jiraUrl);
            if (string.IsNullOrEmpty(preparedJiraUrl))
            {
                // A null or blank URL yields an empty string and is not hashed.
                return "";
            }

            byte[] data = sha256Hash.ComputeHash(Encoding.UTF8.GetBytes(preparedJiraUrl));

            StringBuilder sBuilder = new StringBuilder();

            for (int i = 0; i < data.Length; i++)
            {
                // Lowercase two-digit hex per byte, so the 32-byte digest becomes 64 characters.
                sBuilder.Append(data[i].ToString("x2"));
            }

            return sBuilder.ToString();
        }


        private static string PrepareJiraUrl(string jiraUrl) => jiraUrl?.Trim().ToLower().RegexReplace("^http(s)?:\\/\\/", "").RegexReplace(@"\/*$", "") ?? "";
    }
}
