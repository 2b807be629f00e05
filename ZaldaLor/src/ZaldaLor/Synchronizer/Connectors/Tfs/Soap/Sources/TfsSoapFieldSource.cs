/*
 * Lists field reference names with their display names for a TFS project over the SOAP client. The
 * constructor connects through the factory, picks the project collection by the GUID in the
 * credentials and takes its WorkItemStore. Both public queries then run one shared lookup that
 * differs only in the filter applied to each field definition.
 */
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models;
using ZaldaLor.Synchronizer.Connectors.Tfs.Sources;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Soap.Sources
{
    public class TfsSoapFieldSource : ITfsFieldsSource
    {
        private readonly WorkItemStore workItemStore;
        public TfsSoapFieldSource(TfsCredentials tfsCredentials)
        {
            if (tfsCredentials == null)
            {
                throw new ArgumentNullException(nameof(tfsCredentials));
            }

            TfsSoapConnectionFactory factory = new TfsSoapConnectionFactory();

            // Guid.Parse throws a FormatException when CollectionGuid is not a valid GUID.
            var teamProjectCollection = factory.Create(tfsCredentials)
                                               .GetTeamProjectCollection(Guid.Parse(tfsCredentials.CollectionGuid));

            this.workItemStore = (WorkItemStore)teamProjectCollection.GetService(typeof(WorkItemStore));
        }

        public IEnumerable<KeyValuePair<string, string>> GetAllFields(string projectId, CancellationToken cancellationToken)
        {
            return GetFields(projectId, IsAnyAvailableField);
        }

        public IEnumerable<KeyValuePair<string, string>> GetCustomFields(string projectId, CancellationToken cancellationToken)
        {
            return GetFields(projectId, IsCustomField);
        }

        private IEnumerable<KeyValuePair<string, string>> GetFields(string projectId, Func<FieldDefinition, bool> predicate)
        {
            // Finds the project by a case-insensitive suffix match on the URI path; when no
            // project matches, the result is empty rather than an exception.
            var project = workItemStore.Projects.Cast<Project>()
                                    .FirstOrDefault(p => p.Uri.AbsolutePath.ToUpperInvariant().EndsWith("/" + projectId.ToUpperInvariant()));

            if (project == null)
            {
                return Enumerable.Empty<KeyValuePair<string, string>>();
            }

            var result = new List<KeyValuePair<string, string>>();
            var fields = new Dictionary<string, string>();
            var fieldDefinitions = project.WorkItemTypes.Cast<WorkItemType>().SelectMany(type => type.FieldDefinitions.Cast<FieldDefinition>(), (type, fieldDefinition) => new { type, fieldDefinition })
                                        .Where(type => predicate(type.fieldDefinition))
                                        .Select(t => t.fieldDefinition);
            foreach (var fieldDefinition in fieldDefinitions)
            {
                // Keyed by reference name, so a field defined on several work item types appears
                // once, with the display name from the last type visited.
                fields[fieldDefinition.ReferenceName] = fieldDefinition.Name;
            }
            result.AddRange(fields);

            return result.Select(field => new KeyValuePair<string, string>(field.Key, field.Value));
        }

        private static bool IsAnyAvailableField(FieldDefinition field) => true;

        /// <summary>
        /// A custom field is string-typed and outside the System. and Microsoft. prefixes:
        /// Custom.Team of type string is kept, while System.Title and an integer Custom.Points are
        /// not.
        /// </summary>
        private static bool IsCustomField(FieldDefinition fieldDefinition) =>
        !fieldDefinition.ReferenceName.StartsWith("System.")
         && !fieldDefinition.ReferenceName.StartsWith("Microsoft.")
         && fieldDefinition.SystemType == typeof(string);
    }
}
