/*
 * Response body for a profile's field mapping list, holding the mappings and the TFS and Jira
 * fields that can be chosen.
 */
using System.Collections.Generic;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.FieldMappings
{
    public class FieldMappingListResponse
    {
        // ReSharper disable once AutoPropertyCanBeMadeGetOnly.Global
        public IReadOnlyCollection<FieldMappingResponse> Mappings { get; set; }
        /// <summary>
        /// Each pair is a field key and its display name.
        /// </summary>
        public IReadOnlyCollection<KeyValuePair<string, string>> TfsFieldsNames { get; set; }
        public IReadOnlyCollection<KeyValuePair<string, string>> JiraFieldsNames { get; set; }
    }
}
