/*
 * Declares storage of pairs that link TFS-side ids to Jira-side ids, kept per Jira issue key and
 * synchronization profile. Save, read, delete and the existence check are all asynchronous and
 * cancellable.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Services.Jira;
using SynchronizationProfile = ZaldaLor.Synchronizer.Domain.SynchronizationProfile;

namespace ZaldaLor.Synchronizer.Services.ElementPairing
{
    /// <summary>
    /// TPair is constrained to IPair over the two id types, so the same four operations serve any
    /// pair type that meets that constraint.
    /// </summary>
    public interface IPairingService<TPair, TTfsIdType, TJiraIdType> where TPair : IPair<TTfsIdType, TJiraIdType>
    {
        Task SavePairing(
            string issueKey,
            IEnumerable<TPair> pairs,
            SynchronizationProfile syncProfile,
            CancellationToken cancellationToken);

        Task<IEnumerable<TPair>> GetPairing(
            string issueKey,
            SynchronizationProfile syncProfile,
            CancellationToken cancellationToken);

        Task DeletePairing(
            string issueKey,
            SynchronizationProfile syncProfile,
            CancellationToken cancellationToken);

        Task<bool> CheckIfPairingPropertyExists(
            string issueKey,
            SynchronizationProfile syncProfile,
            CancellationToken cancellationToken);
    }
}
