using System;

namespace ZaldaLor.Synchronizer.Services
{
    /// <remarks>
    ///     To be remove with TFS-2809
    /// </remarks>
    [Obsolete("To be remove with TFS-2809")]
    public interface IFileBasedConfigurationService
    {
        /// <summary>
        /// True when the marker file for the setting exists.
        /// </summary>
        bool IsSettingOn(string fileName);
        /// <summary>
        /// On creates an empty marker file, off deletes it.
        /// </summary>
        void ChangeSetting(string fileName, bool value);
    }
}
