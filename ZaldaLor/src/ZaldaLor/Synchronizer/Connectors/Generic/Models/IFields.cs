/*
 * Looks up fields by field name. The object indexer reads and writes values, and the other members
 * give a named field's reference name, default value, allowed-value checks or IField wrapper.
 */
namespace ZaldaLor.Synchronizer.Connectors.Generic.Models
{
    public interface IFields
    {
        object this[string fieldName] { get; set; }

        bool AllowedValuesContain(string fieldName, string fieldValue);

        bool Contains(string fieldName);

        string ReferenceName(string fieldName);

        object DefaultValue(string fieldName);

        bool HasAllowedValues(string fieldName);
        IField GetField(string fieldName);
    }
}
