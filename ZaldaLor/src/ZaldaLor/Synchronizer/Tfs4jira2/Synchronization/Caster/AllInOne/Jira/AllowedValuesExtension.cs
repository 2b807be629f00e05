using System.Linq;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Tfs4jira2.Exceptions;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Jira
{
    /// <summary>
    /// The allowed values of a Jira field as a check. A field without a list allows anything, and
    /// an empty value always passes so a field can be cleared.
    /// </summary>
    public static class AllowedValuesExtension
    {
        public static IAllowedValues AllowedValueConstraint(this JiraFieldMeta fieldMeta)
        {
            return new AllowedValuesConstraint(fieldMeta);
        }

        private class AllowedValuesConstraint : IAllowedValues
        {
            private readonly JiraFieldMeta fieldMeta;

            public AllowedValuesConstraint(JiraFieldMeta fieldMeta)
            {
                this.fieldMeta = fieldMeta;
            }

            public void Check(string value)
            {
                if (string.IsNullOrEmpty(value) || fieldMeta.AllowedValues == null)
                {
                    return;
                }

                if (!fieldMeta.AllowedValues.Any(allowed => allowed.Equals(value)))
                {
                    throw new ValidationException($"Value '{value}' is not allowed in Jira field {fieldMeta.Name}");
                }
            }
        }
    }
}
