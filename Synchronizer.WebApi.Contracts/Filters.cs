using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Synchronizer.WebApi.Contracts.Enums;

namespace Synchronizer.WebApi.Contracts
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class QueryFilter
    {
        public bool JiraFilteringEnabled { get; set; }

        public string JqlFilterText { get; set; }

        public bool AzureFilteringEnabled { get; set; }

        public string WiqlFilterText { get; set; }
    }

    /// <summary>
    /// A legacy field filter; whether it filters Jira or TFS follows from the list it is in.
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class Filter
    {
        public string FieldId { get; set; }

        public FilterOperator Operator { get; set; }

        public string FieldValue { get; set; }
    }
}
