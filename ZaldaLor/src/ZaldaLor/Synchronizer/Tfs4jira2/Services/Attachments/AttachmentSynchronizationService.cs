/*
 * Copies file attachments between a Jira issue and its paired TFS work item, in whichever
 * directions the sync profile's AttachmentMappingMode flags enable. Each direction loads the
 * stored Jira-to-TFS attachment id pairs and picks source attachments that are neither paired nor
 * matched by name and size on the other side. Each picked attachment is downloaded to a file in a
 * shared temp cache folder, uploaded to the other side, and the file is deleted. Attachments
 * already present on both sides with equal name and size are paired without copying, and the union
 * of old and new pairs is saved so later runs skip them. The public entry points time the work,
 * log when anything was copied, and wrap any failure in an exception naming both items.
 */
using System;
using log4net;
using ZaldaLor.Synchronizer.Client;
using ZaldaLor.Synchronizer.Common;
using ZaldaLor.Synchronizer.Common.PerformanceMetrics;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Connectors.Generic.Models.Attachments;
using ZaldaLor.Synchronizer.Connectors.Jira.Models;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Services;
using ZaldaLor.Synchronizer.Services.ElementPairing;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;
using ZaldaLor.Synchronizer.Tfs4jira2.Utils;
using ZaldaLor.Synchronizer.Extensions;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SynchronizationContext = ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SynchronizationContext;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Services.Attachments
{
    public partial class AttachmentSynchronizationService : IAttachmentSynchronizationService
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(AttachmentSynchronizationService));
        /// <summary>
        /// Path.GetInvalidFileNameChars includes the directory separators, so rejecting these
        /// characters also rejects names that contain a path.
        /// </summary>
        private static readonly char[] ForbiddenFileNameChars = Path.GetInvalidFileNameChars();

        /// <summary>
        /// The attachment name becomes a file name in the cache directory, so a name with path or
        /// other forbidden characters is refused before anything is written.
        /// </summary>
        private static void ValidateFileName(string fileName)
        {
            // A null or empty name is refused as well, since it would make the cache path point at
            // the folder itself.
            if (string.IsNullOrEmpty(fileName) || fileName.IndexOfAny(ForbiddenFileNameChars) >= 0)
            {
                throw new ArgumentException($"Attachment file name '{fileName}' is not a valid file name");
            }
        }

        /// <summary>
        /// Used for every Jira download, and for TFS downloads when the profile says TFS is in the
        /// cloud.
        /// </summary>
        private readonly IAuthenticationFactory basicAuthenticationFactory;
        /// <summary>
        /// Used for TFS downloads when the profile's TfsIsCloud flag is false.
        /// </summary>
        private readonly IAuthenticationFactory ntlmAuthenticationFactory;
        /// <summary>
        /// Stores, per Jira issue key, the pairs that map a Jira attachment id (IssueFieldId) to a
        /// TFS attachment id (WorkItemFieldId).
        /// </summary>
        private readonly IPairingService<AttachmentPair, long, long> attachmentsPairingService;

        /// <summary>
        /// DateParseHandling.None keeps date values in the upload response as plain strings; only
        /// the id field is read from it.
        /// </summary>
        private static readonly JsonSerializer jsonSerializer = new JsonSerializer {DateParseHandling = DateParseHandling.None};

        public AttachmentSynchronizationService(IAuthenticationFactory basicAuthenticationFactory, IAuthenticationFactory ntlmAuthenticationFactory, IPairingService<AttachmentPair, long, long> attachmentsPairingService)
        {
            if (basicAuthenticationFactory == null) throw new ArgumentNullException(nameof(basicAuthenticationFactory));
            if (ntlmAuthenticationFactory == null) throw new ArgumentNullException(nameof(ntlmAuthenticationFactory));
            if (attachmentsPairingService == null) throw new ArgumentNullException(nameof(attachmentsPairingService));

            this.basicAuthenticationFactory = basicAuthenticationFactory;
            this.ntlmAuthenticationFactory = ntlmAuthenticationFactory;
            this.attachmentsPairingService = attachmentsPairingService;
        }

        /// <summary>
        /// attachmentSizeLimit is in bytes; larger Jira attachments are skipped with a warning. Any
        /// failure is rethrown wrapped, with the work item id and issue key in the message.
        /// </summary>
        public async Task SynchronizeAttachmentsToTfs(IJiraIssue issue, IItem workItem, SynchronizationContext context, long attachmentSizeLimit, CancellationToken cancellationToken)
        {
            var issueKey = issue.Key;
            try
            {
                // RunWithDurationMeasure records the duration under the given event name and
                // passes through the sync result, whose Count decides whether the info line is
                // written.
                if ((await FunctionalityTimingWrapper.RunWithDurationMeasure(async () => await SyncAttachmentsFromJiraToTfs(workItem, issue, context, attachmentSizeLimit, cancellationToken), PerformanceEventsNames.AttachmentsJiraToTfs)).Count > 0)
                {
                    Log.Info($"Synchronized TFS work item #{workItem.Id} attachments with data from Jira issue {issueKey}");
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Error synchronizing TFS work item #{workItem.Id} attachments with data from Jira issue {issueKey}", ex);
            }
        }

        /// <summary>
        /// No size limit applies in this direction; only the profile from the context is passed on.
        /// </summary>
        public async Task SynchronizeAttachmentsToJira(IJiraIssue issue, IItem workItem, SynchronizationContext context, CancellationToken cancellationToken)
        {
            var issueKey = issue.Key;
            try
            {
                if ((await FunctionalityTimingWrapper.RunWithDurationMeasure(async () => await SyncAttachmentsFromTfsToJira(issue, workItem, context.SynchronizationProfile, cancellationToken), PerformanceEventsNames.AttachmentsTfsToJira)).Count > 0)
                {
                    Log.Info($"Synchronized Jira issue {issueKey} attachments with data from TFS work item #{workItem.Id}");
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Error synchronizing Jira issue {issueKey} attachments with data from TFS work item #{workItem.Id} " +
                    "of " + workItem.TypeName + " type which is in " + workItem.State + " state.", ex);
            }
        }

        private async Task<AttachmentSyncResult> SyncAttachmentsFromJiraToTfs(IItem workItem, IJiraIssue issue, SynchronizationContext context, long attachmentSizeLimit, CancellationToken cancellationToken)
        {
            var count = 0;
            var attachmentsSizes = new List<long>();

            // The mapping mode is a flag set, so both directions can be on at once; with the
            // JiraToTfs bit clear nothing is read or written and an empty result is returned.
            if ((context.SyncProfile.AttachmentMappingMode & ZaldaLor.Synchronizer.Services.SyncDirection.JiraToTfs) == 0)
            {
                Log.Debug($"Not syncing attachments for pair #{workItem.Id} - {issue.Key} - not configured");
                return new AttachmentSyncResult(count, attachmentsSizes);
            }

            Log.Debug($"Syncing attachments for pair #{workItem.Id} - {issue.Key}");

            var jiraAttachments = issue.Attachments;

            LogJiraAttachments(jiraAttachments);
            LogTfsAttachments(workItem.AttachmentCollection);

            // Pairs saved by earlier runs; a Jira attachment whose id appears here is never copied
            // again, even if its TFS copy was renamed.
            var attachmentPairs = await attachmentsPairingService.GetPairing(issue.Key, context.SynchronizationProfile, cancellationToken);

            foreach (var attachment in FindAttachmentsMissingInTfs(jiraAttachments, workItem.AttachmentCollection, attachmentPairs, attachmentSizeLimit))
            {
                Log.Debug("        syncing attachment " + attachment.Name);
                // PostAttachmentToTfs logs and swallows its own errors, so one failing attachment
                // does not stop the rest of the loop.
                PostAttachmentToTfs(workItem, attachment, context, cancellationToken);
                count++;
                attachmentsSizes.Add(attachment.Size);
            }

            // Called once per work item after the loop rather than once per attachment.
            await context.TfsConnector.GetItemsSink().CreateAttachmentsAsync(workItem, cancellationToken);

            // Runs after the TFS collection has been updated, so TFS attachments with the same
            // exact name and size as a Jira attachment are paired by file properties.
            var pairsMatchedByFileProps = FindAttachmentsInTfsToPair(jiraAttachments, workItem.AttachmentCollection, attachmentPairs);

            // Union drops duplicates according to AttachmentPair equality; the merged set replaces
            // what is stored for this issue key.
            await attachmentsPairingService.SavePairing(issue.Key, attachmentPairs.Union(pairsMatchedByFileProps), context.SynchronizationProfile, cancellationToken);
            Log.Debug("    synced " + count + " attachments");

            return new AttachmentSyncResult(count, attachmentsSizes);
        }

        /// <summary>
        /// Joining on an anonymous type compares Name and Size by value, so names must match
        /// exactly, case included, unlike the trimmed case-insensitive checks below. Duplicates
        /// multiply: two TFS "a.png" files of 10 bytes and one Jira "a.png" of 10 bytes give two
        /// pairs. Pairs whose TFS id is already stored are dropped.
        /// </summary>
        private IEnumerable<AttachmentPair> FindAttachmentsInTfsToPair(IEnumerable<JiraAttachment> jiraAttachments, IAttachmentCollection tfsAttachments, IEnumerable<AttachmentPair> alreadyPaired)
        {
            return tfsAttachments.Join(jiraAttachments, tfsAttachment => new {Name = tfsAttachment.Name, Size = tfsAttachment.SizeInBytes}, jiraAttachment => new {Name = jiraAttachment.Name, Size = Convert.ToInt64(jiraAttachment.Size)}, (tfsAtt, jiraAtt) => new AttachmentPair(jiraAtt.Id, tfsAtt.Id))
                .Where(att => alreadyPaired.None(pair => pair.WorkItemFieldId == att.WorkItemFieldId));
        }

        /// <summary>
        /// Mirror of FindAttachmentsInTfsToPair, but pairs are dropped when their Jira id is
        /// already stored.
        /// </summary>
        private IEnumerable<AttachmentPair> FindAttachmentsInJiraToPair(IEnumerable<JiraAttachment> jiraAttachments, IAttachmentCollection tfsAttachments, IEnumerable<AttachmentPair> alreadyPaired)
        {
            return jiraAttachments.Join(tfsAttachments, jiraAttachment => new {Name = jiraAttachment.Name, Size = Convert.ToInt64(jiraAttachment.Size)}, tfsAttachment => new {Name = tfsAttachment.Name, Size = tfsAttachment.SizeInBytes}, (jiraAtt, tfsAtt) => new AttachmentPair(jiraAtt.Id, tfsAtt.Id))
                .Where(att => alreadyPaired.None(pair => pair.IssueFieldId == att.IssueFieldId));
        }

        /// <summary>
        /// A TFS attachment is uploaded only when no stored pair holds its id and no Jira
        /// attachment has the same size and name.
        /// </summary>
        private IEnumerable<IAttachment> FindAttachmentsMissingInJira(IEnumerable<JiraAttachment> jiraAttachments, IAttachmentCollection tfsAttachments, IEnumerable<AttachmentPair> pairs)
        {
            var attachmentsMissingBySizeAndName = FindAttachmentsMissingInJiraBySizeAndName(tfsAttachments, jiraAttachments);
            return tfsAttachments.Where(att => pairs.None(pair => pair.WorkItemFieldId == att.Id) && attachmentsMissingBySizeAndName.Any(missingAttachment => missingAttachment.Id == att.Id));
        }

        /// <summary>
        /// A Jira attachment is copied only when it is within the size limit, no stored pair holds
        /// its id, and no TFS attachment has the same size and name.
        /// </summary>
        private IEnumerable<JiraAttachment> FindAttachmentsMissingInTfs(IEnumerable<JiraAttachment> jiraAttachments, IAttachmentCollection attachmentCollection, IEnumerable<AttachmentPair> pairs, long attachmentSizeLimit)
        {
            var attachmentsMissingBySizeAndName = FindAttachmentsMissingInTfsBySizeAndName(attachmentCollection, attachmentSizeLimit, jiraAttachments);
            return jiraAttachments
                .Where(att => AttachmentSizeDoesNotExceedLimit(att, attachmentSizeLimit) && pairs.None(pair => pair.IssueFieldId == att.Id) && attachmentsMissingBySizeAndName.Any(missingAttachment => missingAttachment.Id == att.Id));
        }

        /// <summary>
        /// Names are trimmed and compared ignoring case: a Jira "Report.PDF " of 2048 bytes matches
        /// a TFS "report.pdf" of 2048 bytes, so that TFS file is not treated as missing.
        /// </summary>
        private IEnumerable<IAttachment> FindAttachmentsMissingInJiraBySizeAndName(IAttachmentCollection tfsAttachments, IEnumerable<JiraAttachment> jiraAttachments)
        {
            return tfsAttachments.Where(tfsAttachment => jiraAttachments.None(jiraAttachment => jiraAttachment.Size == tfsAttachment.SizeInBytes && jiraAttachment.Name.Trim().Equals(tfsAttachment.Name.Trim(), StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Lazy query: both Where filters run again each time the result is enumerated.
        /// </summary>
        private IEnumerable<JiraAttachment> FindAttachmentsMissingInTfsBySizeAndName(IAttachmentCollection tfsAttachments, long attachmentSizeLimit, IEnumerable<JiraAttachment> jiraAttachments)
        {
            return jiraAttachments
                .Where(jiraAttachment => AttachmentSizeDoesNotExceedLimit(jiraAttachment, attachmentSizeLimit))
                .Where(jiraAttachment => tfsAttachments.None(tfsAttachment => tfsAttachment.SizeInBytes == jiraAttachment.Size && tfsAttachment.Name.Trim().Equals(jiraAttachment.Name.Trim(), StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Writes each attachment through its ToString, one debug line apiece.
        /// </summary>
        private static void LogAttachments(string source, IReadOnlyCollection<object> attachments)
        {
            Log.Debug("    attachments found in " + source + ":");
            foreach (var attachment in attachments)
            {
                Log.Debug($"        {attachment}");
            }
        }

        private static void LogJiraAttachments(IReadOnlyCollection<JiraAttachment> jiraAttachments)
        {
            LogAttachments("Jira issue", jiraAttachments);
        }

        private static void LogTfsAttachments(IAttachmentCollection attachmentCollection)
        {
            LogAttachments("TFS work item", attachmentCollection);
        }


        /// <summary>
        /// Uses ConfigureAwait(false), so the code after each await may continue on a thread-pool
        /// thread.
        /// </summary>
        private async Task<AttachmentSyncResult> SyncAttachmentsFromTfsToJira(IJiraIssue issue, IItem workItem, SynchronizationProfile syncProfile, CancellationToken cancellationToken)
        {
            var attachmentsSizes = new List<long>();
            var attachmentsCount = 0;
            if ((syncProfile.AttachmentMappingMode & ZaldaLor.Synchronizer.Services.SyncDirection.TfsToJira) == 0)
            {
                return new AttachmentSyncResult(attachmentsCount, attachmentsSizes);
            }

            LogTfsAttachments(workItem.AttachmentCollection);
            LogJiraAttachments(issue.Attachments.ToList());

            var attachmentPairs = await attachmentsPairingService.GetPairing(issue.Key, syncProfile, cancellationToken).ConfigureAwait(false);

            // Matches are computed before any upload, so new uploads never pair with these. The
            // list form lets the loop below append the new pairs.
            var pairsMatchedByFileProps = FindAttachmentsInJiraToPair(issue.Attachments, workItem.AttachmentCollection, attachmentPairs).ToList();

            foreach (var attachment in FindAttachmentsMissingInJira(issue.Attachments, workItem.AttachmentCollection, attachmentPairs))
            {
                var jiraAttachmentId = 0;
                // Only successful uploads are paired and counted; a failed one is left for the
                // next run because no pair is stored for it.
                if (TryPostAttachmentToJira(issue.Key, attachment, syncProfile, out jiraAttachmentId))
                {
                    pairsMatchedByFileProps.Add(new AttachmentPair(jiraAttachmentId, attachment.Id));
                    attachmentsCount += 1;
                    attachmentsSizes.Add(attachment.SizeInBytes);
                }
            }

            await attachmentsPairingService.SavePairing(issue.Key, attachmentPairs.Union(pairsMatchedByFileProps), syncProfile, cancellationToken).ConfigureAwait(false);
            return new AttachmentSyncResult(attachmentsCount, attachmentsSizes);
        }

        /// <summary>
        /// The limit is inclusive: with a limit of 4194304, an attachment of exactly 4194304 bytes
        /// passes and one of 4194305 is warned about and skipped.
        /// </summary>
        private static bool AttachmentSizeDoesNotExceedLimit(JiraAttachment attachment, long tfsFileSizeLimit)
        {
            if (attachment.Size <= tfsFileSizeLimit)
            {
                return true;
            }

            Log.Warn($"Attachment {attachment.Name} of size {attachment.Size} exceeds TFS file size limit of {tfsFileSizeLimit} bytes. Attachment will not be synchronized.");
            return false;
        }

        /// <summary>
        /// Any failure in creating the path, downloading from Jira or posting to TFS is logged as a
        /// warning and the attachment is skipped. The cached file is removed in every case.
        /// </summary>
        private void PostAttachmentToTfs(IItem workItem, JiraAttachment attachment, SynchronizationContext context, CancellationToken cancellationToken)
        {
            Log.Debug($"Posting attachment: {attachment.Name} ({attachment.Size}) to TFS work item #{workItem.Id}");

            string filePath = null;
            try
            {
                // The containment check here runs before the name is validated in
                // SaveJiraAttachmentContents.
                filePath = CreateTemporaryDirectoryForAttachment(attachment.Name);

                SaveJiraAttachmentContents(attachment, filePath, context.SynchronizationProfile);
                context.TfsConnector.GetAttachmentSource().PostAttachment(filePath, workItem, context, cancellationToken);
            }
            catch (Exception ex)
            {
                Log.Warn($"Error saving attachment. {ex.Message}. {nameof(attachment)}.{nameof(attachment.Name)}: '{attachment.Name}', {nameof(workItem)}.{nameof(workItem.Id)}: {workItem.Id}'. This attachment will be skipped.");
            }
            finally
            {
                try
                {
                    SafeDelete(filePath);
                }
                catch (Exception ex)
                {
                    Log.Debug("There was an error during deletion of file in cache after uploading it. Known issue.", ex);
                }
            }
        }

        /// <summary>
        /// Returns true after a 200 response, with the new Jira attachment id in id. Any exception
        /// is logged and gives false with id 0, and the cached file is always removed.
        /// </summary>
        private bool TryPostAttachmentToJira(string issueKey, IAttachment attachment, SynchronizationProfile syncProfile, out int id)
        {
            Log.Debug($"Posting attachment: {attachment.Name} ({attachment.SizeInBytes}) to Jira issue {issueKey}");

            string filePath = null;

            id = default(int);
            try
            {
                filePath = CreateTemporaryDirectoryForAttachment(attachment.Name);

                SaveTfsAttachmentContents(attachment, filePath, syncProfile);

                // JiraUrl is joined as-is, so it is expected without a trailing slash.
                string url = syncProfile.JiraUrl + "/rest/api/latest/issue/" + issueKey + "/attachments";

                Action<HttpWebRequest> configureRequest = r =>
                {
                    BasicAuth.Create(syncProfile.JiraUser, syncProfile.JiraPassword, null).AddTo(r);
                    // Jira's REST API rejects multipart attachment uploads unless this header
                    // disables its XSRF token check.
                    r.Headers["X-Atlassian-Token"] = "nocheck";
                };

                Dictionary<string, string> parameters = new Dictionary<string, string>();
                // Jira's attachment endpoint expects the upload in a form field named "file"; here
                // the cached file is referenced by its path.
                parameters.Add("file", "file://" + filePath);

                using (var response = FormUpload.multipartFormDataPost(url, configureRequest, parameters))
                {
                    // Any status other than 200, including other 2xx codes, becomes an exception
                    // and is handled by the catch below.
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        throw new WebException($"Failed to upload attachment, error code: {response.StatusCode}");
                    }

                    using (var responseStream = response.GetResponseStream())
                    {
                        if (responseStream != null)
                        {
                            id = GetIdFromJiraUploadAttachmentResponse(responseStream);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Error saving attachment." + ex.GetType().Name + ": " + ex.Message
                    + ". attachment.Name: '" + attachment.Name + "', issueKey: " + issueKey + "'.");
                return false;
            }
            finally
            {
                SafeDelete(filePath);
            }

            return true;
        }

        /// <summary>
        /// Jira answers with a JSON array of created attachments, and only the first element's id
        /// is read. Value&lt;int&gt; converts the token, so a numeric string such as "10001" yields
        /// 10001.
        /// </summary>
        private int GetIdFromJiraUploadAttachmentResponse(Stream responseStream)
        {
            using (var streamReader = new StreamReader(responseStream))
            using (var jsonReader = new JsonTextReader(streamReader))
            {
                try
                {
                    // result is list, because we can upload multiple attachments at once
                    var result = jsonSerializer.Deserialize<JContainer>(jsonReader);

                    return result[0]["id"].Value<int>();
                }
                catch (Exception ex)
                {
                    // Parse failures surface as HttpRequestException, which the caller's catch
                    // turns into a false result.
                    throw new HttpRequestException("Retrieving Jira att id from HTTP response failed", ex);
                }
            }
        }

        private void SaveTfsAttachmentContents(IAttachment attachment, string filePath, SynchronizationProfile syncProfile)
        {
            ValidateFileName(attachment.Name);

            // Cloud TFS gets basic authentication and on-premises TFS gets NTLM.
            var authenticationFactory = syncProfile.TfsIsCloud ? this.basicAuthenticationFactory : this.ntlmAuthenticationFactory;
            var authentication = authenticationFactory.CreateAuthenticationForTfs(syncProfile);

            using (var client = new System.Net.WebClient())
            {
                authentication.AddTo(client);
                Log.DebugFormat("Download file '" + filePath + "' from url '" + attachment.Url + "'");
                // DownloadFile writes to filePath, whose folder
                // CreateTemporaryDirectoryForAttachment has already created.
                client.DownloadFile(attachment.Url, filePath);
            }
        }

        private void SaveJiraAttachmentContents(JiraAttachment attachment, string filePath, SynchronizationProfile syncProfile)
        {
            ValidateFileName(attachment.Name);

            var authentication = this.basicAuthenticationFactory.CreateAuthenticationForJira(syncProfile);

            using (var client = new System.Net.WebClient())
            {
                authentication.AddTo(client);
                Log.DebugFormat("Download file '" + filePath + "' from url '" + attachment.ContentUrl + "'");
                // Downloads from ContentUrl, the file body, not from an attachment metadata URL.
                client.DownloadFile(attachment.ContentUrl, filePath);
            }
        }

        private static string CreateTemporaryDirectoryForAttachment(string attachmentName)
        {
            // One folder is shared by every attachment in both directions. GetTempPath ends with a
            // separator, so plain concatenation gives a valid path.
            var tempDirectory = Path.GetTempPath() + @"tfs4jira-tfsattachmentscache";
            Directory.CreateDirectory(tempDirectory);

            var filePath = $"{tempDirectory}{Path.DirectorySeparatorChar}{attachmentName}";
            // Exactly one trailing separator is kept, so a path in a sibling folder such as
            // "...attachmentscache2" fails the prefix test.
            var baseDirectory = Path.GetFullPath(tempDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Resolving the full path catches names like "..\x" that would land outside the cache
            // folder.
            if (!Path.GetFullPath(filePath).StartsWith(baseDirectory, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException($"Attachment name '{attachmentName}' does not denote a file inside the attachments cache folder.", nameof(attachmentName));
            }

            // File.Delete does not throw for a missing file; it removes any leftover with the same
            // name before the new download.
            File.Delete(filePath);
            return filePath;
        }

        /// <summary>
        /// Never throws: a null or empty path and a missing file are ignored, and delete errors are
        /// logged so cleanup cannot replace the caller's result.
        /// </summary>
        private static void SafeDelete(string filePath)
        {
            try
            {
                if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error deleting '" + filePath + "'. This file will have to be cleaned up manually.", ex);
            }
        }
    }
}
