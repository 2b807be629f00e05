/*
 * Reads and saves migration settings and tests a Jira connection through IMigrationService. GET
 * settings never sends back token values, only whether each token is non-empty, together with the
 * email and the migrated-profiles flag. Both POST actions trim the submitted email and tokens
 * before passing them on. If anything throws, they set ActionContext.Response to a JSON body with
 * success false and the exception message: status 500 for save, 401 for the connection test. On
 * success they return an object with success true.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using ZaldaLor.Synchronizer.Tfs4jira2.Models;
using ZaldaLor.Synchronizer.Tfs4jira2.Models.Migration;
using ZaldaLor.Synchronizer.Tfs4jira2.Services;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api
{
    [RoutePrefix("api/migration")]
    [ExceptionLoggingFilter]
    public class MigrationController : ApiController
    {
        private readonly IMigrationService migrationService;

        public MigrationController(IMigrationService migrationService)
        {
            this.migrationService = migrationService;
        }

        [HttpGet]
        [Route("settings")]
        public object GetMigrationSettings()
        {
            // JiraToken.Length and MigrationToken.Length are read with no null check, so the
            // service must return non-null tokens here; a null token would throw.
            MigrationSettings settingsNeverNull = migrationService.GetMigrationSettings();

            return new
            {
                jiraEmail = settingsNeverNull.JiraEmail,
                jiraTokenSet = settingsNeverNull.JiraToken.Length > 0,
                migrationTokenSet = settingsNeverNull.MigrationToken.Length > 0,
                enableMigratedProfiles = settingsNeverNull.EnableMigratedProfiles,
                showEnableMigratedProfiles = true,
            };
        }

        [HttpPost]
        [Route("settings")]
        public object SaveMigrationSettings(
            MigrationSettings migrationSettingsWithNullableTokens
        )
        {
            try
            {
                // JiraEmail is trimmed without a null check, so a request with no email throws
                // here, and the catch turns that into a 500 response. The tokens use ?. instead,
                // so a null token stays null on its way to the service.
                migrationSettingsWithNullableTokens.JiraEmail = migrationSettingsWithNullableTokens.JiraEmail.Trim();
                migrationSettingsWithNullableTokens.JiraToken = migrationSettingsWithNullableTokens.JiraToken?.Trim();
                migrationSettingsWithNullableTokens.MigrationToken = migrationSettingsWithNullableTokens.MigrationToken?.Trim();

                migrationService.SaveMigrationSettings(migrationSettingsWithNullableTokens);
            }
            catch (Exception e)
            {
                // The JSON formatter is passed in explicitly, so the error body is serialized as
                // JSON whatever the request's Accept header says.
                ActionContext.Response =
                    Request.CreateResponse(
                        HttpStatusCode.InternalServerError, new
                        {
                            success = false,
                            message = e.Message,
                        }, ActionContext.ControllerContext.Configuration.Formatters.JsonFormatter
                    );

                return ActionContext.Response;
            }
            return new
            {
                success = true,
            };
        }

        [HttpPost]
        [Route("jira-connection")]
        public object TestJiraConnection(MigrationSettings migrationSettingsWithNullableTokens)
        {
            try
            {
                migrationSettingsWithNullableTokens.JiraEmail = migrationSettingsWithNullableTokens.JiraEmail.Trim();
                migrationSettingsWithNullableTokens.JiraToken = migrationSettingsWithNullableTokens.JiraToken?.Trim();
                migrationSettingsWithNullableTokens.MigrationToken = migrationSettingsWithNullableTokens.MigrationToken?.Trim();

                migrationService.TestJiraConnection(migrationSettingsWithNullableTokens);
            }
            catch (Exception e)
            {
                // Any exception from the test, including the one thrown when the email is missing,
                // is reported as 401 Unauthorized with the exception's message.
                ActionContext.Response =
                    Request.CreateResponse(
                        HttpStatusCode.Unauthorized, new
                        {
                            success = false,
                            message = e.Message,
                        }, ActionContext.ControllerContext.Configuration.Formatters.JsonFormatter
                    );

                return ActionContext.Response;
            }

            return new
            {
                success = true,
            };
        }
    }
}
