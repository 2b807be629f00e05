/*
 * Reports to the cloud deployment whether a profile's migration succeeded or failed by sending a
 * PUT with a success flag to an acknowledge endpoint for this synchronizer and profile. Both
 * public methods share one call through the retryable wrapper, which is given a count of 3. When
 * that call ends in HttpRetryableException, the error is logged and swallowed, so the caller
 * carries on either way.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Common.Http;
using ZaldaLor.Synchronizer.Tfs4jira2.Services.Http;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Services.JiraMigration
{
    public class ProfileMigrationAcknowledgeService : IProfileMigrationAcknowledgeService
    {
        private readonly Guid synchronizerId;
        private readonly IJsonRetryableServiceWrapper jsonService;
        private static readonly ILog Log = LogManager.GetLogger(typeof(ProfileMigrationAcknowledgeService));
        
        public ProfileMigrationAcknowledgeService(Guid synchronizerId, IJsonRetryableServiceWrapper jsonService)
        {
            this.synchronizerId = synchronizerId;
            this.jsonService = jsonService;
        }

        public async Task AcknowledgeProfileMigration(string migrationId, string profileId, IAuthentication auth, CancellationToken cancelToken)
        {
            try
            {
                // Only HttpRetryableException is caught here, so any other exception type reaches
                // the caller.
                await CallAcknowledgeEndpoint(migrationId, profileId, auth, cancelToken, true).ConfigureAwait(false);
                Log.Debug($"Profile {profileId} migration ({migrationId}) acknowledged as succeeded.");
            }
            catch (HttpRetryableException exception)
            {
                Log.Error("Unable to acknowledge profile as succeeded! Migration status will be marked as failed.", exception);
            }
        }
        
        public async Task AcknowledgeAsFailProfileMigration(string migrationId, string profileId, IAuthentication auth, CancellationToken cancelToken)
        {
            try
            {
                await CallAcknowledgeEndpoint(migrationId, profileId, auth, cancelToken, false).ConfigureAwait(false);
                // A failed-migration acknowledgement is logged at info, while a success
                // acknowledgement is logged only at debug.
                Log.Info($"Profile {profileId} migration ({migrationId}) acknowledged as failed.");
            }
            catch (HttpRetryableException exception)
            {
                Log.Error("Unable to acknowledge profile as failed! Migration status will be marked as failed.", exception);
            }
        }

        private Task CallAcknowledgeEndpoint(string migrationId, string profileId, IAuthentication auth, CancellationToken cancelToken, bool success)
        {
            // The anonymous object is sent as JSON with a single success property, and the
            // migration headers match those sent by the command services.
            return jsonService.RetryablePutJson(
                $"{BuildInfo.OnDemandDeploymentUrl}/rest/selfhosted/migration/{synchronizerId}/profile/{profileId}/acknowledge",
                auth,
                new { success },
                HttpStatusCode.OK,
                cancelToken,
                new Dictionary<string, string>
                {
                    {"X-MIGRATION-ID", migrationId},
                    {"X-MIGRATION-SYNCHRONIZER-ID", synchronizerId.ToString()},
                }, 
                3);
        }
    }
}
