/*
 * One past revision: a status string, plus untyped field values looked up by field name.
 */
namespace ZaldaLor.Synchronizer.Connectors.Generic.Models
{
    public interface IRevision
    {
        string Status { get; }

        object GetFieldValue(string fieldName);
    }
}
