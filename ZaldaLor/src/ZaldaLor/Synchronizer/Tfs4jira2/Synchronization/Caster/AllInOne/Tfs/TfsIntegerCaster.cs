/*
 * Reads int or long TFS values as invariant-culture strings. Any other type, null included, yields
 * IntermediateFieldValue.Empty. Writing parses the first string back as an int, and an empty value
 * gives null.
 */
using System;
using System.Globalization;
using System.Threading;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Tfs
{
    public class TfsIntegerCaster : TfsCaster
    {
        public IntermediateFieldValue TfsValueToIntermediateValue(object tfsValue)
        {
            if (tfsValue is int intValue)
            {
                return new IntermediateFieldValue(intValue.ToString((IFormatProvider)CultureInfo.InvariantCulture));
            }
            if (tfsValue is long longValue)
            {
                return new IntermediateFieldValue(longValue.ToString((IFormatProvider)CultureInfo.InvariantCulture));
            }
            return IntermediateFieldValue.Empty;
        }

        public object IntermediateValueToTfsValue(IntermediateFieldValue value, CancellationToken cancellationToken)
        {
            // int.Parse uses the current culture. A long read from TFS that lies outside the int
            // range throws OverflowException on the way back.
            return value.Value.Count == 0 ? null : (object)int.Parse(value.Value[0]);
        }
    }
}
