/*
 * String settings stored by key, with a single setter and a params-array setter. It also has a
 * settable analytics flag and a read-only synchronizer Guid and crypto key.
 */
using System;
using System.Collections.Generic;

namespace ZaldaLor.Synchronizer.Services
{
    public interface IApplicationSettingsService
    {
        bool IsAnalyticsOn { get; set; }
        Guid SynchronizerGuid { get; }
        string SynchronizerCryptoKey { get; }

        string GetSetting(string key);

        void SetSetting(string key, string value);

        void SetSettings(params KeyValuePair<string, string>[] settings);
    }
}
