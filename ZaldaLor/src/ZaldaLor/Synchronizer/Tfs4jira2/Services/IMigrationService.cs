/*
 * Declares reading and saving migration settings, plus a Jira connection test that uses the same
 * settings type.
 */
using Microsoft.IdentityModel.Tokens;
using System.Net.Http;
using System.Web.Http.Results;
using Newtonsoft.Json;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Tfs4jira2.Models.Migration;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Services
{
    public interface IMigrationService
    {
        MigrationSettings GetMigrationSettings();
        /// <summary>
        /// Saving and testing both take the whole settings object, and neither returns a result.
        /// </summary>
        void SaveMigrationSettings(MigrationSettings migrationSettingsWithNullableTokens);
        void TestJiraConnection(MigrationSettings migrationSettingsWithNullableTokens);
    }
}
