/*
 * Prepares and removes cached attachment files under a fixed folder in the system temp directory.
 * CreateTemporaryDirectoryForAttachment returns a file path inside that folder, not a directory,
 * with any previous file at that path removed; SafeDelete removes such a file later without
 * throwing.
 */
using System;
using System.IO;
using log4net;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Services.Attachments
{
    public class AttachmentPathUtils
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(AttachmentPathUtils));
        
        public static string CreateTemporaryDirectoryForAttachment(string attachmentName)
        {
            var tempDirForAttachment = Path.GetTempPath() + "tfs4jira-tfsattachmentscache";
            Directory.CreateDirectory(tempDirForAttachment);

            var filePath = $"{tempDirForAttachment}{Path.DirectorySeparatorChar}{attachmentName}";
            // The trailing separator makes a sibling folder such as "...attachmentscache2" fail
            // the prefix test, and a name like "..\x.txt" resolves outside the folder and throws.
            var baseFullPath = Path.GetFullPath(tempDirForAttachment) + Path.DirectorySeparatorChar;
            if (!Path.GetFullPath(filePath).StartsWith(baseFullPath, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Attachment name must not point outside the attachments cache directory.", nameof(attachmentName));
            }

            // Removes a leftover file of the same name so the caller starts from an empty path;
            // nothing fails if no file exists yet.
            File.Delete(filePath);

            return filePath;
        }

        public static void SafeDelete(string filePath)
        {
            try
            {
                if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            }
            catch (Exception e)
            {
                Log.Error("Error deleting '" + filePath + "'. This file will have to be cleaned up manually.", e);
            }
        }
    }
}
