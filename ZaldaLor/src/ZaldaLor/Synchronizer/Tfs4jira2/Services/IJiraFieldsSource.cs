/*
 * Describes lookups of Jira fields, either from explicit connection details or from a
 * synchronization profile.
 */
using ZaldaLor.Synchronizer.Domain;
using System;
using System.Collections.Generic;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Services
{
    public interface IJiraFieldsSource
    {
        List<KeyValuePair<String, String>> GetFieldsWithKeyLike(String filter, String url, String project, String user, String password);
        List<KeyValuePair<String, String>> GetFieldsWithKeyLike(SynchronizationProfile syncProfile, String filter);

        /// <summary>
        /// The nullable result lets an absent field come back as null instead of a default pair.
        /// </summary>
        KeyValuePair<string, string>? GetCustomField(SynchronizationProfile syncProfile, string jiraTfsCustomFieldId);
    }
}
