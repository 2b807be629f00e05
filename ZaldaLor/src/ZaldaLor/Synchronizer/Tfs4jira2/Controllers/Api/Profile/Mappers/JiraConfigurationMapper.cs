/*
 * Copies the profile's Jira connection settings into the API section. IsCloud is true only for an
 * exact, case-sensitive "CLOUD" version, so "cloud" or null gives false.
 */
using ZaldaLor.Synchronizer.Domain.Entity;
using Synchronizer.WebApi.Contracts;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Mappers
{
    public class JiraConfigurationMapper : IJiraConfigurationMapper
    {
        public JiraConfiguration Map(SyncProfile syncProfile)
        {
            return new JiraConfiguration
            {
                Url = syncProfile.JiraUrl,
                User = syncProfile.JiraUser,
                Project = syncProfile.JiraProject,
                IsCloud = syncProfile.JiraVersion == "CLOUD"
            };
        }
    }
}
