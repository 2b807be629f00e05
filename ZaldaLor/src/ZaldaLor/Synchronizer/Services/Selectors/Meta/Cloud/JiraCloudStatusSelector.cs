/*
 * Builds the Status field meta from Cloud raw data, which is an array of entries that each carry
 * their own statuses list.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Services.Selectors.RawData;

namespace ZaldaLor.Synchronizer.Services.Selectors.Meta.Cloud
{
    public class JiraCloudStatusSelector : 
            JiraStatusSelector
    {
        public JiraCloudStatusSelector(IFetchRawJiraData fetchRawJiraData) : base(fetchRawJiraData)
        {
        }

        protected override JiraFieldMeta ExtractFromRawData(JContainer rawData)
        {
            // A status name can appear under several entries, so Distinct merges repeats before
            // the alphabetical sort; for example, two entries that both list Open yield one Open
            // value.
            var statuses = rawData
                .SelectTokens("$.[*].statuses[*].name")
                .Values<string>()
                .Distinct()
                .OrderBy(name => name)
                .Select(name => new ValueWithLabel(name));
            return CreateResult(statuses);
        }
         
    }
}
