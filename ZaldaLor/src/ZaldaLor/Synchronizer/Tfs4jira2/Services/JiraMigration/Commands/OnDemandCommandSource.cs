/*
 * Asks the cloud deployment for the next migration command for this synchronizer and turns the
 * HTTP reply into a MigrationCommand. No content and a forbidden token both give NOTHING. An OK
 * body is read for migrationId and commandType. Any other status, a missing id or an unknown type
 * throws.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Common.Http;
using ZaldaLor.Synchronizer.Services;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Services.JiraMigration.Commands
{
    public class OnDemandCommandSource : IOnDemandCommandSource
    {
        private readonly Guid synchronizerId;
        private readonly IJsonServiceWrapper jsonService;
        private static readonly ILog Log = LogManager.GetLogger(typeof(OnDemandCommandSource));

        public OnDemandCommandSource(Guid synchronizerId, IJsonServiceWrapper jsonService)
        {
            this.synchronizerId = synchronizerId;
            this.jsonService = jsonService;
        }

        public async Task<MigrationCommand> GetCommandForSynchronizer(
            IAuthentication auth,
            CancellationToken cancellationToken)
        {
            // The synchronizer id is placed in the path, so the request is specific to this
            // synchronizer.
            var commandUrl =
                $"{BuildInfo.OnDemandDeploymentUrl}/rest/selfhosted/migration/{synchronizerId}/command";

            var jsonResponse = await jsonService.GetJsonResponse(commandUrl, auth, cancellationToken).ConfigureAwait(false);

            switch (jsonResponse.StatusCode)
            {
                case HttpStatusCode.NoContent:
                    return new MigrationCommand(MigrationCommandType.NOTHING, null);
                case HttpStatusCode.OK:
                    var content = await jsonResponse.ContentAsJson().ConfigureAwait(false);

                    // A missing migrationId throws before commandType is checked. A missing
                    // commandType becomes null, which TryParse rejects, giving "Unknown
                    // commandType: !".
                    var migrationId = content["migrationId"]?.Value<string>() ?? throw new Exception("No migrationId in command!");
                    var commandType = content["commandType"]?.Value<string>();

                    // Parsing is case-sensitive and also accepts numeric strings, so "99" parses
                    // even if no member has that value.
                    if (!Enum.TryParse(commandType, out MigrationCommandType type))
                    {
                        throw new Exception($"Unknown commandType: {commandType}!");
                    }
                
                    return new MigrationCommand(type, migrationId);
                case HttpStatusCode.Forbidden:
                    // A rejected token is logged instead of thrown and handled like an empty
                    // reply.
                    Log.Error("Your migration token is invalid. Please provide new token in migration tab");
                    return new MigrationCommand(MigrationCommandType.NOTHING, null);
                default:
                    // The response body is read as text and included in the exception message.
                    var text = await jsonResponse.ContentAsString().ConfigureAwait(false);
                    throw new Exception($"Unknown problem when fetching migration command. '{text}'");
            }
        }
    }
}
