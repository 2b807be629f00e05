/*
 * Pairs a reference name with an untyped value, and tests whether a given string value is allowed.
 */
namespace ZaldaLor.Synchronizer.Connectors.Generic.Models
{
    public interface IField
    {
        string ReferenceName { get; }
        object Value { get; }

        bool Allows(string value);
    }
}
