/*
 * Resolves the JQL clause names for Jira fields. It prefers the live field list from the
 * instance's rest/api/latest/field endpoint and falls back to locally configured clauses. HTTP and
 * JSON failures on the remote call are logged and turned into null, and GetJqlFieldClauses treats
 * that null as the signal to use the configuration provider. Any other exception propagates to the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using log4net;
using Microsoft.VisualStudio.Services.Common;
using ZaldaLor.Synchronizer.Client;

namespace ZaldaLor.Synchronizer.Services.Selectors.Meta
{
    public class JiraFieldClauseNameProvider : IJiraFieldClauseNameProvider
    {
        /// <summary>
        /// Case-insensitive matching lets lower-case JSON keys such as id bind to the Id and
        /// ClauseNames properties.
        /// </summary>
        private static readonly JsonSerializerOptions jsonSerializerOptions = new JsonSerializerOptions
            { PropertyNameCaseInsensitive = true };

        private readonly IRestClient restClient;
        private readonly IJqlClauseConfigurationProvider jqlClauseConfigurationProvider;
        private static readonly ILog Log = LogManager.GetLogger(typeof(JiraFieldClauseNameProvider));

        public JiraFieldClauseNameProvider(IRestClient restClient, IJqlClauseConfigurationProvider jqlClauseConfigurationProvider)
        {
            this.restClient = restClient ?? throw new ArgumentNullException(nameof(restClient));
            this.jqlClauseConfigurationProvider = jqlClauseConfigurationProvider ?? throw new ArgumentNullException(nameof(jqlClauseConfigurationProvider));
        }

        public async Task<IReadOnlyCollection<JqlFieldClause>> GetJqlFieldClauses(Uri uri, ZaldaLor.Synchronizer.Common.Http.IAuthentication authentication)
        {
            if (uri == null) throw new ArgumentNullException(nameof(uri));
            if (authentication == null) throw new ArgumentNullException(nameof(authentication));

            // A null from the remote path, whether it comes from a logged failure or from a JSON
            // null body, selects the local configuration instead.
            return await GetJqlFieldNamesFromExternalSource(uri, authentication).ConfigureAwait(false)
                   ?? GetJqlFieldNamesFromLocalConfig();
        }

        private IReadOnlyCollection<JqlFieldClause> GetJqlFieldNamesFromLocalConfig()
        {
            return jqlClauseConfigurationProvider.GetJqlFieldClauses();
        }

        private async Task<IReadOnlyCollection<JqlFieldClause>> GetJqlFieldNamesFromExternalSource(Uri baseUri,
            ZaldaLor.Synchronizer.Common.Http.IAuthentication authentication)
        {
            var jiraEndpoint = GetFullUri(baseUri);

            try
            {
                return await GetJqlClauses(jiraEndpoint, authentication).ConfigureAwait(false);
            }
            catch (HttpRequestException ex)
            {
                Log.Error($"Failed to get field metadata from Jira endpoint {jiraEndpoint}", ex);
            }
            catch (JsonException ex)
            {
                Log.Error($"Invalid json returned by from Jira field metadata endpoint {jiraEndpoint}", ex);
            }

            // Reached only after one of the caught failures has been logged.
            return null;
        }

        private async Task<IReadOnlyCollection<JqlFieldClause>> GetJqlClauses(Uri uri, ZaldaLor.Synchronizer.Common.Http.IAuthentication authentication)
        {
            // The response stream is disposed once deserialization completes or throws.
            using var stream = await restClient.Get(uri.ToString(), authentication).ConfigureAwait(false);

            return await JsonSerializer.DeserializeAsync<JqlFieldClause[]>(stream, jsonSerializerOptions)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// UriBuilder keeps the scheme, host and port of baseUri, and the field endpoint path is
        /// appended to its existing path.
        /// </summary>
        private Uri GetFullUri(Uri baseUri)
        {
            var uriBuilder = new UriBuilder(baseUri);
            uriBuilder.AppendPathSegments("rest/api/latest/field");
            return uriBuilder.Uri;
        }
    }
}
