/*
 * Finds base64 data-URI images in a quoted string and gives each one a file name derived from a
 * hash of its content. CacheBase64Files decodes the images and writes them to temporary files.
 * UploadBase64Files posts each image from a temp cache folder to the Jira issue, unless the issue
 * already has an attachment with that name. After each upload it adds a Jira-to-TFS pair to the
 * stored attachment pairing for the issue.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using LanguageExt;
using LanguageExt.UnsafeValueAccess;
using log4net;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Connectors.Generic.Models.Attachments;
using ZaldaLor.Synchronizer.Connectors.Jira.Models;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Extensions;
using ZaldaLor.Synchronizer.Services.ElementPairing;
using ZaldaLor.Synchronizer.Tfs4jira2.Services.Attachments.Jira;
using ZaldaLor.Synchronizer.Tfs4jira2.Services.Attachments.Tfs;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.EmbeddedImages.Handlers
{
    public class TfsBase64ImageHandler
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(TfsBase64ImageHandler));

        private readonly IJiraAttachmentUploader jiraAttachmentUploader;
        private readonly IPairingService<AttachmentPair, long, long> attachmentPairingService;

        public TfsBase64ImageHandler(IJiraAttachmentUploader jiraAttachmentUploader,
            IPairingService<AttachmentPair, long, long> attachmentPairingService)
        {
            this.jiraAttachmentUploader = jiraAttachmentUploader ?? throw new ArgumentNullException(nameof(jiraAttachmentUploader));
            this.attachmentPairingService = attachmentPairingService;
        }

        /// <summary>
        /// The pattern used here has three capture groups, so a match from it has four groups: the
        /// whole match plus the three captures. For "data:image/png;base64,AAA", group 2 is "png"
        /// and group 3 is "AAA".
        /// </summary>
        public static Option<Base64FileInfo> GetBase64SingleFileInfo(Match match)
        {
            if (match.Groups.Count != 4) return Option<Base64FileInfo>.None;
            var extension = match.Groups[2];
            var content = match.Groups[3];

            // The name comes from the content hash, so identical image data gets the same name
            // in every run and a second upload is skipped by the name check below.
            var fileName = $"{StableHash(content.ToString()):X}.{extension}";

            return Option<Base64FileInfo>.Some(new Base64FileInfo
            {
                Content = content.ToString(),
                Extension = extension.ToString(),
                FileName = fileName
            });
        }

        /// <summary>
        /// Takes the first four bytes of the SHA-256 digest of the UTF-8 text as an int. The X
        /// format prints that int as hex without leading zeros, so names can differ in length.
        /// </summary>
        private static int StableHash(string value)
        {
            using (var sha = SHA256.Create())
            {
                return BitConverter.ToInt32(sha.ComputeHash(Encoding.UTF8.GetBytes(value)), 0);
            }
        }

        public static IEnumerable<Option<Base64FileInfo>> GetBase64FilesInfo(string value)
        {
            // The pattern must start with a double quote, so only quoted values such as a src
            // attribute match, and the content runs up to the next quote. Matches are yielded
            // lazily in document order.
            var descriptionImages =
                Regex.Matches(value, "\"data:([a-zA-Z]*)/([a-zA-Z]*);base64,([^\"]*)", RegexOptions.IgnoreCase);
            foreach (Match match in descriptionImages)
            {
                yield return GetBase64SingleFileInfo(match);
            }
        }

        /// <summary>
        /// Writes each decoded image to the path that
        /// AttachmentDownloader.CreateTemporaryDirectoryForAttachment returns for its file name.
        /// Convert.FromBase64String throws FormatException on content that is not valid base64.
        /// </summary>
        public void CacheBase64Files(string value)
        {
            GetBase64FilesInfo(value).ToList().ForEach(fileInfo =>
            {
                if (fileInfo.IsNone) return;

                File.WriteAllBytes(AttachmentDownloader.CreateTemporaryDirectoryForAttachment(fileInfo.ValueUnsafe().FileName), Convert.FromBase64String(fileInfo.ValueUnsafe().Content));
            });
        }


        public void UploadBase64Files(string val, IJiraIssue jiraIssue, SynchronizationProfile profile, IItem wi)
        {
            GetBase64FilesInfo(val).ToList().ForEach(fileInfo =>
            {
                if (fileInfo.IsNone) return;

                // Path.GetTempPath ends with a directory separator, so the folder name can be
                // appended directly to it. CreateDirectory does nothing if the folder already
                // exists.
                var destFolderPath = Path.GetTempPath() + "tfs4jira-tfsattachmentscache";
                Directory.CreateDirectory(destFolderPath);
                var filePath = $"{destFolderPath}{Path.DirectorySeparatorChar}{fileInfo.ValueUnsafe().FileName}";


                // Because the name is a hash of the content, an image already on the issue is
                // matched by name and is not uploaded again.
                if (jiraIssue.Attachments.FirstOrDefault(x => x.Name == fileInfo.ValueUnsafe().FileName) != null) return;

                // The upload reads the file from the cache path built above, so the file has to
                // exist there before this method runs.
                jiraAttachmentUploader.PostAttachmentToJira(jiraIssue.Key, filePath, profile, out var attachmentResult);

                // The stored pairing is read, one pair is appended, and the list is saved back,
                // blocking on each asynchronous call.
                var pairing = attachmentPairingService.GetPairing(jiraIssue.Key, profile, System.Threading.CancellationToken.None).SynchronouslyGetResult().ToList();
                // First requires the work item to hold an attachment with the same hash-based
                // name, and it throws if there is none.
                pairing.Add(new AttachmentPair(attachmentResult.Id, wi.AttachmentCollection.First(x => x.Name == fileInfo.ValueUnsafe().FileName).Id));
                attachmentPairingService.SavePairing(jiraIssue.Key, pairing, profile, System.Threading.CancellationToken.None).SynchronouslyGetResult();
            });
        }
    }
}
