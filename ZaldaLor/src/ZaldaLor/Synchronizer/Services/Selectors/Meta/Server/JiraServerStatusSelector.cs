/*
 * Builds the Status field meta from Server raw data, which is a flat array of status objects, by
 * reading each name and sorting the names alphabetically.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Services.Selectors.RawData;

namespace ZaldaLor.Synchronizer.Services.Selectors.Meta.Server
{
    public class JiraServerStatusSelector : 
            JiraStatusSelector
    {
        public JiraServerStatusSelector(IFetchRawJiraData fetchRawJiraData) : base(fetchRawJiraData)
        {
        }

        protected override JiraFieldMeta ExtractFromRawData(JContainer rawData)
        {
            // Unlike the Cloud variant, no Distinct is applied here, so any repeated status name
            // would be kept.
            var statuses = rawData
                .SelectTokens("$.[*].name")
                .Values<string>()
                .OrderBy(name => name)
                .Select(name => new ValueWithLabel(name));
            return CreateResult(statuses);
        }
        
    }
}
