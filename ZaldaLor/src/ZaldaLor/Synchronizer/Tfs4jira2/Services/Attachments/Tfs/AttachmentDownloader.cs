/*
 * Downloads an attachment from a URL into a file in a shared cache directory under the system temp
 * path, and returns that file's path. The name is checked first. Any older file with the same name
 * is then removed. Authentication is chosen by platform: basic for Jira and for cloud TFS, NTLM
 * for on-premises TFS. Downloads request gzip and deflate decompression. The caller is left with
 * the downloaded file.
 */
using System;
using System.IO;
using System.Net;
using log4net;
using ZaldaLor.Synchronizer.Client;
using ZaldaLor.Synchronizer.Common.Http;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Extensions;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Services.Attachments.Tfs
{
    public partial class AttachmentDownloader : IAttachmentDownloader
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(AttachmentDownloader));

        private readonly IAuthenticationFactory basicAuthenticationFactory;
        private readonly IAuthenticationFactory ntlmAuthenticationFactory;
        private static readonly char[] ForbiddenFileNameChars = Path.GetInvalidFileNameChars();

        /// <summary>
        /// The attachment name becomes a file name in the cache directory, so a name with path or
        /// other forbidden characters is refused before anything is written.
        /// </summary>
        private static void ValidateFileName(string fileName)
        {
            if (string.IsNullOrEmpty(fileName) || fileName.IndexOfAny(ForbiddenFileNameChars) >= 0)
            {
                throw new ArgumentException($"Attachment file name '{fileName}' is not a valid file name");
            }
        }

        public AttachmentDownloader(IAuthenticationFactory basicAuthenticationFactory, IAuthenticationFactory ntlmAuthenticationFactory)
        {
            // Both factories are required because GetAuthentication can pick either one, depending
            // on the profile.
            this.basicAuthenticationFactory = basicAuthenticationFactory ?? throw new ArgumentNullException(nameof(basicAuthenticationFactory));
            this.ntlmAuthenticationFactory = ntlmAuthenticationFactory ?? throw new ArgumentNullException(nameof(ntlmAuthenticationFactory));
        }

        public string SaveTfsAttachmentContents(string url, string fileName, SynchronizationProfile syncProfile, Platform platform)
        {
            // The check must come first, because CreateTemporaryDirectoryForAttachment deletes
            // whatever path the name produces.
            ValidateFileName(fileName);
            var filePath = CreateTemporaryDirectoryForAttachment(fileName);
            var authentication = GetAuthentication(platform, syncProfile);

            using var webClient = new WebClientWithGzipAndDeflateDecompression();
            authentication.AddTo(webClient);
            Log.DebugFormat("Download file '" + filePath + "' from url '" + url + "'");
            // DownloadFile writes the file, replacing any existing one. Errors from this call are
            // not caught here and reach the caller.
            webClient.DownloadFile(url, filePath);

            return filePath;
        }

        private IAuthentication GetAuthentication(Platform platform, SynchronizationProfile syncProfile)
        {
            if (platform == Platform.Jira)
            {
                return basicAuthenticationFactory.CreateAuthenticationForJira(syncProfile);
            }

            // For TFS, TfsIsCloud chooses basic authentication. Otherwise NTLM is used.
            return (syncProfile.TfsIsCloud
                    ? basicAuthenticationFactory
                    : ntlmAuthenticationFactory).CreateAuthenticationForTfs(syncProfile);
        }

        /// <summary>
        /// This method is public and does not validate the name itself. Callers are expected to
        /// pass a name that ValidateFileName accepts.
        /// </summary>
        public static string CreateTemporaryDirectoryForAttachment(string attachmentName)
        {
            // GetTempPath ends with a separator, so plain concatenation gives a path such as
            // C:\Temp\tfs4jira-tfsattachmentscache. All attachments share this directory.
            string tempDirectory = Path.GetTempPath() + "tfs4jira-tfsattachmentscache";
            Directory.CreateDirectory(tempDirectory);
            string filePath = $"{tempDirectory}{Path.DirectorySeparatorChar}{attachmentName}";
            // File.Delete does nothing when the file is missing. This clears any leftover from an
            // earlier download with the same name.
            File.Delete(filePath);

            return filePath;
        }

        private class WebClientWithGzipAndDeflateDecompression : WebClient
        {
            protected override WebRequest GetWebRequest(Uri address)
            {
                var request = base.GetWebRequest(address) as HttpWebRequest;
                // Turning on automatic decompression makes the saved file hold the decoded bytes
                // rather than the compressed stream.
                request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                return request;
            }
        }
    }
}
