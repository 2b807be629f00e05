/*
 * Exposes a work item's TFS FieldCollection by field name through IFields. Every name-based member
 * except Contains goes through ProvideFieldByName, which turns a null lookup into a
 * FieldDefinitionNotExistException, so callers should check Contains first when a name may be
 * absent. The indexer reads and writes Field.Value directly on the wrapped field.
 */
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Soap.Models
{
    public class TfsSoapFields : IFields
    {
        private readonly FieldCollection fieldCollection;

        public object this[string fieldName]
        {
            get { return ProvideFieldByName(fieldName).Value; }
            set { ProvideFieldByName(fieldName).Value = value; }
        }

        public TfsSoapFields(FieldCollection fieldCollection)
        {
            this.fieldCollection = fieldCollection;
        }

        public bool AllowedValuesContain(string fieldName, string fieldValue)
        {
            return ProvideFieldByName(fieldName).AllowedValues.Contains(fieldValue);
        }

        public bool Contains(string fieldName)
        {
            return fieldCollection.Contains(fieldName);
        }

        public string ReferenceName(string fieldName)
        {
            return ProvideFieldByName(fieldName).ReferenceName;
        }

        public object DefaultValue(string fieldName)
        {
            return ProvideFieldByName(fieldName).ValueWithServerDefault;
        }

        public bool HasAllowedValues(string fieldName)
        {
            // An empty allowed-values list gives false, and one or more entries give true.
            return ProvideFieldByName(fieldName).AllowedValues.Count > 0;
        }

        private Field ProvideFieldByName(string fieldName)
        {
            var field = fieldCollection[fieldName];

            if (field == null)
            {
                throw new FieldDefinitionNotExistException(string.Format("Field named '{0}' does not exist.", fieldName));
            }

            return field;
        }

        public IField GetField(string fieldName)
        {
            // Each call builds a new wrapper around the same Field, so separate wrappers share
            // state only through that Field.
            return new TfsSoapField(ProvideFieldByName(fieldName));
        }

    }
}
