/*
 * Wraps one TFS client Field behind IField, passing the reference name and value straight through
 * and answering Allows by whether the field's AllowedValues contain the given string.
 */
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Soap.Models
{
    public class TfsSoapField : IField
    {
        private Field field;

        public TfsSoapField(Field field)
        {
            this.field = field;
        }

        public string ReferenceName => field.ReferenceName;

        public object Value => field.Value;

        public bool Allows(string value)
        {
            return field.AllowedValues.Contains(value);
        }
    }
}
