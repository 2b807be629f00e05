/*
 * Lists a project's work-item field definitions as pairs of reference name and display name. Both
 * public methods go through GetFields, which fetches every field in one blocking REST call and
 * filters the result with a predicate. The custom filter keeps only string fields whose reference
 * names lie outside the "System." and "Microsoft." prefixes.
 */
using System;
using System.Collections.Generic;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models;
using ZaldaLor.Synchronizer.Connectors.Tfs.Sources;
using ZaldaLor.Synchronizer.Extensions;
using System.Linq;
using System.Threading;
using ZaldaLor.Synchronizer.Services;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Sources;

public class TfsRestFieldsSource : ITfsFieldsSource
    {
        private readonly TfsCredentials tfsCredentials;
        private readonly ITfsRestConnectionFactory tfsRestConnectionFactory;

        public TfsRestFieldsSource(TfsCredentials tfsCredentials, ITfsRestConnectionFactory tfsRestConnectionFactory)
        {
            this.tfsCredentials = tfsCredentials ?? throw new ArgumentNullException(nameof(tfsCredentials));
            this.tfsRestConnectionFactory = tfsRestConnectionFactory ?? throw new ArgumentNullException(nameof(tfsRestConnectionFactory));
        }

        public IEnumerable<KeyValuePair<string, string>> GetAllFields(string projectId, CancellationToken cancellationToken)
        {
            // The predicate accepts every field, so nothing is filtered out.
            return GetFields(projectId, IsAnyAvailableField, cancellationToken);
        }

        public IEnumerable<KeyValuePair<string, string>> GetCustomFields(string projectId, CancellationToken cancellationToken)
        {
            return GetFields(projectId, IsCustomField, cancellationToken);
        }

        private IEnumerable<KeyValuePair<string, string>> GetFields(string projectId, Func<WorkItemField, bool> predicate, CancellationToken cancellationToken)
        {
            var result = tfsRestConnectionFactory.Create(tfsCredentials)
                .GetClient<WorkItemTrackingHttpClient>()
                .GetFieldsAsync(projectId, cancellationToken: cancellationToken)
                .SynchronouslyGetResult();

            // The fetch has already happened, but Where and Select run lazily, each time the
            // caller enumerates the result.
            return result.Where(predicate).Select(field => new KeyValuePair<string, string>(field.ReferenceName, field.Name));
        }

        private static bool IsAnyAvailableField(WorkItemField field)
        {
            return true;
        }

        private static bool IsCustomField(WorkItemField field)
        {
            // StartsWith is case- and culture-sensitive. Example: "Custom.Severity" of type String
            // is kept; "System.Title" is dropped by prefix; "Custom.Effort" of type Double is
            // dropped by type.
            return !field.ReferenceName.StartsWith("System.") 
                   && !field.ReferenceName.StartsWith("Microsoft.") 
                   && field.Type.Equals(FieldType.String);
        }
    }
