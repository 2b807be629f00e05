/*
 * Contract for reading and switching named on/off settings, marked obsolete for removal.
 */
using System;

namespace ZaldaLor.Synchronizer.Services
{
    [Obsolete("To be removed")]
    public interface IFileBasedConfigurationService
    {
        bool IsSettingOn(string fileName);
        void ChangeSetting(string fileName, bool value);
    }
}
