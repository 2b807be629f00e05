/*
 * Detects an on-premises TFS server's major version by scraping HTML. Hosted TFS gets the cloud
 * marker straight away. Otherwise the authenticated About page is searched first, and if no
 * version is found there, the unauthenticated root page is searched for the product name. Both
 * fetch helpers catch their own errors and return empty text, so a failed request shows up as a
 * VersionDetectionError during parsing; that error leads to the fallback page or, in the end, to
 * the unknown version.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using log4net;
using ZaldaLor.Synchronizer.Client;
using ZaldaLor.Synchronizer.Common.Http;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Extensions;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Services.DiscoverVersion
{
    public class TfsVersion : ITfsVersion
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(TfsVersion));
        
        private readonly IHttpClientFactory httpClientFactory;
        private readonly IAuthenticationFactory authenticationFactory;

        public TfsVersion(
            IHttpClientFactory httpClientFactory, 
            IAuthenticationFactory authenticationFactory)
        {
            this.httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
            this.authenticationFactory = authenticationFactory ?? throw new ArgumentNullException(nameof(authenticationFactory));
        }

        /// <summary>
        /// Gives synchronous callers the result of VersionAsync through SynchronouslyGetResult.
        /// </summary>
        public SoftwareVersion Version(SyncProfile profile)
        {
            return VersionAsync(profile)
                .SynchronouslyGetResult();
        }

        private async Task<SoftwareVersion> VersionAsync(SyncProfile profile)
        {
            if (profile.HostedTfs)
            {
                return SoftwareVersion.CloudVersion;
            }

            try
            {
                var aboutUsContent = await GetContentOfAboutPage(profile).ConfigureAwait(false);
                try
                {
                    return ExtractVersionFromAboutUsPage(aboutUsContent);
                }
                catch (VersionDetectionError)
                {
                    // Only a parse failure on the About page leads here; if the error page also
                    // fails to parse, that error goes to the outer catch.
                    var errorPageContent = await GetErrorPageContent(profile.TfsUrl)
                        .ConfigureAwait(false);
                    return ExtractVersionFromErrorPage(errorPageContent);
                }
            }
            catch (Exception e)
            {
                Log.Debug("Error occured when getting TFS version.", e);
                return SoftwareVersion.InvalidVersion;
            }
        }
        
        public SoftwareVersion ExtractVersionFromAboutUsPage(string aboutUsContent)
        {
            // Captures only the digits before the first dot: "Version 16.131.28507.4" gives "16".
            var matches = Regex.Match(aboutUsContent, @"Version ([0-9]*)\.+");
            return ExtractVersionUsingRegex(matches);
        }

        public SoftwareVersion ExtractVersionFromErrorPage(string textContainingFilePath)
        {
            // Same extraction keyed on the product name, e.g. "Microsoft Team Foundation Server
            // 2018.2" yields "2018".
            var matches = Regex.Match(textContainingFilePath, @"Microsoft Team Foundation Server ([0-9]*)\.+");
            return ExtractVersionUsingRegex(matches);
        }

        private static SoftwareVersion ExtractVersionUsingRegex(Match match)
        {
            if (!match.Success || match.Groups.Count != 2)
            {
                throw new VersionDetectionError("TFS version could not be extracted (from error page)");
            }

            // The group can match zero digits, as in "Version .1", so an empty capture throws
            // here, as does a number too large for int.
            if (!int.TryParse(match.Groups[1].Value, out var version))
            {
                throw new VersionDetectionError("TFS version could not be extracted (from error page)");
            }
            
            // Parsing to int and back drops leading zeros, e.g. "016" becomes "16".
            return new SoftwareVersion(version.ToString());
        }

        private async Task<string> GetErrorPageContent(string tfsUrl)
        {
            var content = string.Empty;
            // The root is requested without credentials, and the body is read whatever the status
            // code, so a non-success page is still searched.
            var client = httpClientFactory.Create(tfsUrl, NullAuth.None);
            try
            {
                var response = await client.GetAsync(string.Empty).ConfigureAwait(false);
                content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Log.Debug(e);
            }

            return content;
        }

        private async Task<string> GetContentOfAboutPage(SyncProfile profile)
        {
            var url = new Uri(profile.TfsUrl + "/_home/About");

            var authentication =
                authenticationFactory.Create(profile.TfsUser, profile.TfsPassword, profile.TfsDomain);

            var client = httpClientFactory.Create(url, authentication);

            try
            {
                var response = await client.GetAsync(string.Empty).ConfigureAwait(false);
                // A non-success status throws here and, like any other failure, is logged and
                // turned into empty text.
                response.EnsureSuccessStatusCode();

                return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Log.Debug(e);
            }

            return string.Empty;
        }
    }
}
