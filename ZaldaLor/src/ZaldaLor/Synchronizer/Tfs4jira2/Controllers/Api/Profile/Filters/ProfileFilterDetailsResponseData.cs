/*
 * Flattens a synchronization filter into a read-only response object. It copies the filter's id
 * and field values, and renders the operator and type as strings.
 */
using ZaldaLor.Synchronizer.Domain.Entity;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Filters
{
    public class ProfileFilterDetailsResponseData
    {
        public ProfileFilterDetailsResponseData(SynchronizationFilter synchronizationFilter)
        {
            FilterId = synchronizationFilter.Id;
            FieldId = synchronizationFilter.FieldId;
            FieldName = synchronizationFilter.FieldName;
            FieldValue = synchronizationFilter.FieldValue;
            // The operator appears twice in the response: its ToString result serves as the id,
            // and the result of GetView serves as the display name.
            FilterOperatorId = synchronizationFilter.Operator.ToString();

            FilterOperatorName = synchronizationFilter.Operator.GetView();
            FilterType = synchronizationFilter.Type.ToString();
        }

        public int FilterId { get; }

        public string FieldId { get; }

        public string FieldName { get; }

        public string FieldValue { get; }

        public string FilterOperatorId { get; }

        public string FilterOperatorName { get; }

        public string FilterType { get; }
    }
}
