/*
 * Copies the profile's TFS connection settings into the TfsConfiguration contract.
 */
using Synchronizer.WebApi.Contracts;
using ZaldaLor.Synchronizer.Domain.Entity;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Mappers
{
    public class TfsConfigurationMapper : ITfsConfigurationMapper
    {
        public TfsConfiguration Map(SyncProfile syncProfile)
        {
            // IsCloud uses an exact, case-sensitive comparison: "CLOUD" gives true, while "cloud"
            // or null gives false.
            return new TfsConfiguration
            {
                IsCloud = syncProfile.TfsVersion == "CLOUD",
                Url = syncProfile.TfsUrl,
                Domain = syncProfile.TfsDomain,
                User = syncProfile.TfsUser,
                Project = syncProfile.TfsProject,
                CollectionId = syncProfile.TfsCollection
            };
        }
    }
}
