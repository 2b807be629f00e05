/*
 * Finds a field's allowed values by asking TFS for that field's definition on each relevant work
 * item type. The types are the TFS values of the profile's type mappings plus an optional default
 * type. The per-type results are merged and duplicates removed, and values already listed in the
 * field metadata are left out. The field is reported missing when there is no type to query.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Sources.AllowedValuesSources
{
    public class FieldInstanceAllowedValuesSource : IAllowedValuesSource
    {
        private readonly IEnumerable<ValueMapping> mappedTypes;
        /// <summary>
        /// Allowed values already known from the field metadata, used only as an exclusion list.
        /// Null metadata values become an empty array.
        /// </summary>
        private readonly IList<ValueWithLabel> metaAllowevedValues;
        private readonly TfsCredentials tfsCredentials;
        private readonly string defaultWorkItemType;
        private readonly ITfsRestConnectionFactory tfsRestConnectionFactory;

        public FieldInstanceAllowedValuesSource(TfsFieldMeta meta, IEnumerable<ValueMapping> mappedTypes, string defaultWorkItemType, TfsCredentials tfsCredentials, ITfsRestConnectionFactory tfsRestConnectionFactory)
        {
            if (meta == null)
            {
                throw new ArgumentNullException("meta");
            }

            if (mappedTypes == null)
            {
                throw new ArgumentNullException("mappedTypes");
            }

            this.mappedTypes = mappedTypes;
            this.tfsCredentials = tfsCredentials ?? throw new ArgumentNullException("tfsCredentials");
            this.tfsRestConnectionFactory = tfsRestConnectionFactory ?? throw new ArgumentNullException("tfsRestConnectionFactory");
            this.defaultWorkItemType = defaultWorkItemType;
            metaAllowevedValues = meta.AllowedValues ?? Array.Empty<ValueWithLabel>();
        }

        /// <summary>
        /// The list is empty only when there are no type names to query. A failing TFS request
        /// throws out of GetFieldInstances instead.
        /// </summary>
        public IEnumerable<ValueWithLabel> GetAllowedValues(string projectId, string fieldName, Domain.SynchronizationProfile synchronizationProfile, CancellationToken cancellationToken)
        {
            var fieldInstances = GetFieldInstances(projectId, fieldName, cancellationToken).ToList();
            if (!fieldInstances.Any())
            {
                throw new FieldDefinitionNotExistException("Field definition for field " + fieldName + " was not found");
            }

            return GetAllowedValuesFromFieldInstances(fieldInstances);
        }
        private IEnumerable<WorkItemTypeFieldInstance> GetFieldInstances(string projectId, string fieldName, CancellationToken cancellationToken)
        {
            var tfsClient = tfsRestConnectionFactory.Create(tfsCredentials).GetClient<WorkItemTrackingHttpClient>();
            var result = new List<WorkItemTypeFieldInstance>();

            // Takes the TFS-side value of each mapped type. The default type is appended only when
            // it is neither null nor "", so the marker values from the factory add nothing.
            var mappedTypeStrings = mappedTypes.Map(type => type.TfsValue).ToList();
            if (!string.IsNullOrEmpty(defaultWorkItemType))
            {
                mappedTypeStrings.Add(defaultWorkItemType);
            }

            // Distinct keeps a type that is both mapped and the default from being queried twice.
            // For example, mapped Bug and Task with default Bug query Bug and Task only. The
            // comparison is case-sensitive.
            foreach (var mappedTypeString in mappedTypeStrings.Distinct())
            {
                // Blocks on each request, one request per type in sequence, and expands the
                // allowed values so they come back with the field.
                var fieldInstance = tfsClient.GetWorkItemTypeFieldAsync(projectId, mappedTypeString, fieldName, expand: WorkItemTypeFieldsExpandLevel.AllowedValues, null, cancellationToken).ConfigureAwait(false).GetAwaiter().GetResult();
                result.Add(fieldInstance);
            }
            return result;
        }

        
        private IEnumerable<ValueWithLabel> GetAllowedValuesFromFieldInstances(IEnumerable<WorkItemTypeFieldInstance> workItemTypeFieldInstances)
        {
            var result = new List<ValueWithLabel>();

            foreach (var workItemTypeFieldInstance in workItemTypeFieldInstances)
            {
                // Skips types whose field instance carries no allowed values.
                if (workItemTypeFieldInstance.AllowedValues != null && workItemTypeFieldInstance.AllowedValues.Any())
                {
                    // Turns each raw value into a string and then into a ValueWithLabel. Values
                    // already in the metadata list are dropped, compared as ValueWithLabel.
                    result.AddRange(workItemTypeFieldInstance.AllowedValues
                                                             .Cast<object>()
                                                             .Select(value => value.ToString())
                                                             .Where(value => !metaAllowevedValues.Contains((ValueWithLabel) value))
                                                             .Select(allowedValue => (ValueWithLabel) allowedValue));
                }
            }
            // Removes values shared between types. For example, Bug allowing High and Low plus
            // Task allowing High gives High and Low.
            return result.Distinct();
        }
    }
}
