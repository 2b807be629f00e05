using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using SynchronizationProfile = ZaldaLor.Synchronizer.Domain.SynchronizationProfile;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Services.Attachments.Jira
{
    /// <summary>
    /// Uploads files to Jira issues.
    /// </summary>
    public interface IJiraAttachmentUploader
    {
        /// <summary>
        /// Post attachment to Jira issue and returns its id.
        /// <see cref="https://confluence.atlassian.com/jira/add-attachment-149342513.html">Jira REST API</see>
        /// </summary>
        /// <param name="issueKey">Jira issue containing attachment</param>
        /// <param name="filePath">Path to Attachment file in Local file system</param>
        /// <param name="syncProfile">Synchronization profile</param>
        /// <param name="id">JSON response with attachment data</param>
        /// <exception cref="JiraConnectionException">Thrown when Jira thrown an exception</exception>
        void PostAttachmentToJira(string issueKey, string filePath, SynchronizationProfile syncProfile, out JiraAttUploadResult id);
    }
}
