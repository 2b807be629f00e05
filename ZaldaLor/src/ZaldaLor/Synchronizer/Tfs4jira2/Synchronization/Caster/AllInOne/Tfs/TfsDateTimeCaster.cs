/*
 * Converts TFS date fields to and from a single string in the intermediate value. Reading treats
 * null or an empty string as empty. Otherwise it casts to DateTime, converts to UTC and formats
 * with the universal sortable "u" pattern. Writing parses the first string and converts it to UTC;
 * an empty value gives null.
 */
using System;
using System.Threading;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Tfs
{
    public class TfsDateTimeCaster : TfsCaster
    {
        public IntermediateFieldValue TfsValueToIntermediateValue(object tfsValue)
        {
            if (tfsValue == null || string.Empty.Equals(tfsValue))
            {
                return new IntermediateFieldValue();
            }
            // Any boxed value other than a DateTime fails this cast with InvalidCastException.
            var tfsDateTime = (DateTime)tfsValue;
            tfsDateTime = tfsDateTime.ToUniversalTime();
            return new IntermediateFieldValue(tfsDateTime.ToString("u"));
        }

        public object IntermediateValueToTfsValue(IntermediateFieldValue value, CancellationToken cancellationToken)
        {
            if (value.Value.Count == 0)
            {
                return null;
            }
            // DateTime.Parse follows the current culture for formats other than "u".
            return DateTime.Parse(value.Value[0]).ToUniversalTime();
        }
    }
}
