/*
 * Treats a boolean setting as on when a file with that name exists in the configured directory,
 * and switches the setting by creating or deleting that file. A single-entry cache remembers the
 * last file name read or changed, so repeated reads of the same name skip the disk.
 */
using System;
using System.IO;

namespace ZaldaLor.Synchronizer.Services
{
    [Obsolete("To be removed")]
    public class FileBasedConfigurationService : IFileBasedConfigurationService {
        private readonly string webConfigLocation;

        /// <summary>
        /// One cached answer for the instance, held for the file name last read or
        /// changed.
        /// </summary>
        private bool? cachedValue;

        private string cachedFileName;

        public FileBasedConfigurationService(string webConfigLocation) {
            this.webConfigLocation = webConfigLocation ?? throw new ArgumentNullException(nameof(webConfigLocation));
        }

        public bool IsSettingOn(string fileName) {
            // A cache hit needs both a stored value and the same name; any other name falls
            // through, and the new result replaces the cached entry.
            if (cachedValue != null && cachedFileName == fileName) return cachedValue.GetValueOrDefault();

            bool value = File.Exists(webConfigLocation + "\\" + fileName);
            cachedFileName = fileName;
            cachedValue = value;
            return value;
        }

        public void ChangeSetting(string fileName, bool value) {
            // The cache is set before the file operation runs, so if Create or Delete throws, the
            // cache already holds the requested value.
            cachedFileName = fileName;
            cachedValue = value;
            if (value)
                File.Create(webConfigLocation + "\\" + fileName).Dispose();
            else
                File.Delete(webConfigLocation + "\\" + fileName);
        }
    }
}
