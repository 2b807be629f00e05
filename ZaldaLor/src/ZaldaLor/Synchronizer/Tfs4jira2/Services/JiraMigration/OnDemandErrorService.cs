/*
 * Reports a migration failure to the OnDemand service by posting a JSON body holding the message,
 * with the migration id and this synchronizer's id sent as request headers.
 */
using System;
using System.Collections.Generic;
using System.Net;
using ZaldaLor.Synchronizer.Client;
using ZaldaLor.Synchronizer.Common.Http;
using ZaldaLor.Synchronizer.Services;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Services.JiraMigration
{
    public class OnDemandErrorService : IOnDemandErrorService
    {
        private readonly Guid synchronizerId;

        public OnDemandErrorService(Guid synchronizerId)
        {
            this.synchronizerId = synchronizerId;
        }

        public void SendError(string migrationId, IAuthentication auth, string message)
        {
            var headers = new Dictionary<string, string>
            {
                { "X-MIGRATION-ID", migrationId },
                { "X-MIGRATION-SYNCHRONIZER-ID", synchronizerId.ToString() }
            };

            // The anonymous object serializes to a single "message" property, and
            // HttpStatusCode.OK is passed as the status the post expects back.
            JsonService.PostJson(BuildInfo.OnDemandDeploymentUrl + "/rest/selfhosted/migration/error", auth, new { message }, HttpStatusCode.OK, headers);
        }
    }
}
