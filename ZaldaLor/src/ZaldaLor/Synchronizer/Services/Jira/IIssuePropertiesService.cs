using Newtonsoft.Json.Linq;
using System;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Newtonsoft.Json;
using ZaldaLor.Synchronizer.Exceptions;
using ZaldaLor.Synchronizer.Utils.Jira;
using SynchronizationProfile = ZaldaLor.Synchronizer.Domain.SynchronizationProfile;

namespace ZaldaLor.Synchronizer.Services.Jira
{
    /// <summary>
    /// Reads and writes Jira issue properties for one profile.
    /// </summary>
    public interface IIssuePropertiesService
    {
        /// <summary>
        /// Deleted the property with a given name
        /// on the issue.
        /// If the property doesn't exist doesn't throw.
        /// </summary>
        Task DeleteProperty(
            string issueKey,
            string propName,
            SynchronizationProfile syncProfile,
            CancellationToken cancelToken);

        /// <summary>
        /// Gets the value of the property with a given name
        /// from the issue.
        /// Returns null when property doesn't exist or it a is a primitive type.
        /// </summary>
        Task<JContainer> GetProperty(
            string issueKey,
            string propName,
            SynchronizationProfile syncProfile,
            CancellationToken cancelToken);

        /// <summary>
        /// Saves the value of the property and
        /// creates it if it doesn't exist already.
        /// Serializes the object into a dictionary
        /// (not as a primitive type like int or string).
        /// </summary>
        Task SaveProperty(
            string issueKey,
            Object payload,
            string propName,
            SynchronizationProfile syncProfile,
            CancellationToken cancelToken);


        /// <summary>
        /// Gets a list of all properties stored on the issue.
        /// </summary>
        Task<JContainer> GetAllProperties(
            string issueKey,
            SynchronizationProfile syncProfile,
            CancellationToken cancelToken);
    }
}
