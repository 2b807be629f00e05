/*
 * Wraps a work item's raw field values so that fields can be read and written by either display
 * name or reference name, using the work item type's field definitions as the index. The
 * constructor builds one lookup keyed by both names. The indexer, GetField and the definition
 * queries each resolve a name through that lookup before touching anything else. The value
 * dictionary is always keyed by reference name, and writes go into the dictionary passed to the
 * constructor, so its owner sees them.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

using Microsoft.TeamFoundation.WorkItemTracking.Client;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;

using ZaldaLor.Synchronizer.Connectors.Generic.Models;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Models
{
    public class TfsRestFields : IFields
    {
        private readonly IProject project;
        private readonly IDictionary<string, object> fields;

        /// <summary>
        /// Maps both the display name and the reference name of each definition to the same
        /// instance, so either name finds it.
        /// </summary>
        private IDictionary<string, WorkItemTypeFieldInstance> workItemTypeFields;

        public TfsRestFields(List<WorkItemTypeFieldInstance> workItemTypeFieldInstances, IProject project, IDictionary<string, object> fields)
        {
            this.workItemTypeFields = this.FillItemTypeFieldsDictionary(workItemTypeFieldInstances);
            this.fields = fields;
            this.project = project;
        }

        public object this[string fieldName]
        {
            get
            {
                return this.GetFieldValueByName(fieldName);
            }
            set
            {
                this.SetFieldValue(fieldName, value);
            }
        }

        public bool AllowedValuesContain(string fieldName, string fieldValue)
        {
            return this.ProvideWorkItemTypeFieldInstanceByName(fieldName).AllowedValues.Contains(fieldValue);
        }

        public bool Contains(string fieldName)
        {
            return this.workItemTypeFields.ContainsKey(fieldName);
        }

        public string ReferenceName(string fieldName)
        {
            return this.ProvideWorkItemTypeFieldInstanceByName(fieldName).ReferenceName;
        }

        public object DefaultValue(string fieldName)
        {
            // Iteration and area paths default to the project name instead of the definition's
            // default, so a project named "Alpha" yields "Alpha" for both.
            if (fieldName == "System.IterationPath" || fieldName == "System.AreaPath")
            {
                return this.project.Name;
            }

            return this.ProvideWorkItemTypeFieldInstanceByName(fieldName).DefaultValue;
        }

        public bool HasAllowedValues(string fieldName)
        {
            return this.ProvideWorkItemTypeFieldInstanceByName(fieldName).AllowedValues.Length > 0;
        }

        public IField GetField(string fieldName)
        {
            var workItemTypeFieldInstance = ProvideWorkItemTypeFieldInstanceByName(fieldName);
            var value = this.GetFieldValueByName(fieldName);
            return new TfsRestField(workItemTypeFieldInstance, value);
        }

        [ExcludeFromCodeCoverage]
        private WorkItemTypeFieldInstance ProvideWorkItemTypeFieldInstanceByName(string fieldName)
        {
            // An unknown name leaves the out value null, which becomes a
            // FieldDefinitionNotExistException. The indexer instead throws KeyNotFoundException
            // for the same case.
            this.workItemTypeFields.TryGetValue(fieldName, out var workItemTypeFieldInstance);

            if (workItemTypeFieldInstance == null)
            {
                throw new FieldDefinitionNotExistException("Field named '" + fieldName + "' does not exist.");
            }

            return workItemTypeFieldInstance;
        }

        private object GetFieldValueByName(string fieldName)
        {
            if (!this.workItemTypeFields.ContainsKey(fieldName))
            {
                throw new KeyNotFoundException("Field " + fieldName + " was not found among WorkItem fields");
            }

            // A field that the type defines but the fetched values lack reads as an empty string,
            // not null.
            if (!this.fields.TryGetValue(this.workItemTypeFields[fieldName].ReferenceName, out var fieldValue))
            {
                return string.Empty;
            }

            return fieldValue;
        }

        private void SetFieldValue(string fieldName, object value)
        {
            if (!this.workItemTypeFields.ContainsKey(fieldName))
            {
                throw new KeyNotFoundException($"Field {fieldName} was not found among WorkItem fields");
            }

            // Stores under the reference name whatever name was given, so writing by display name
            // and reading by reference name reach the same entry.
            this.fields[this.workItemTypeFields[fieldName].ReferenceName] = value;
        }

        private Dictionary<string, WorkItemTypeFieldInstance> FillItemTypeFieldsDictionary(List<WorkItemTypeFieldInstance> workItemTypeFieldInstances)
        {
            var dictionary = new Dictionary<string, WorkItemTypeFieldInstance>();
            foreach (var fieldInstance in workItemTypeFieldInstances)
            {
                // Both checks are needed because Dictionary.Add throws on a duplicate key. When a
                // name repeats, whether a field's display name equals its reference name or
                // clashes with another field's, the first instance seen is kept.
                if (!dictionary.ContainsKey(fieldInstance.Name))
                {
                    dictionary.Add(fieldInstance.Name, fieldInstance);
                }

                if (!dictionary.ContainsKey(fieldInstance.ReferenceName))
                {
                    dictionary.Add(fieldInstance.ReferenceName, fieldInstance);
                }
            }

            return dictionary;
        }
    }
}
