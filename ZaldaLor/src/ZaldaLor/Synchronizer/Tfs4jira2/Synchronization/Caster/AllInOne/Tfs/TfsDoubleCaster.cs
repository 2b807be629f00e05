/*
 * Converts TFS double fields to and from invariant-culture strings, so the decimal point is always
 * '.' whatever the machine locale. Reading maps null or empty text to an empty value. Writing
 * parses the first string, and an empty value gives null.
 */
using System;
using System.Globalization;
using System.Threading;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Tfs
{
    public class TfsDoubleCaster : TfsCaster
    {
        public IntermediateFieldValue TfsValueToIntermediateValue(object tfsValue)
        {
            if (tfsValue == null)
            {
                return new IntermediateFieldValue();
            }
            // Unboxing needs an exact double here; a boxed int or float throws
            // InvalidCastException.
            return tfsValue.ToString().Length == 0 ? new IntermediateFieldValue() : new IntermediateFieldValue(((double)tfsValue).ToString((IFormatProvider)CultureInfo.InvariantCulture));
        }

        public object IntermediateValueToTfsValue(IntermediateFieldValue value, CancellationToken cancellationToken)
        {
            return value.Value.Count == 0 ? null : (object)double.Parse(value.Value[0], (IFormatProvider)CultureInfo.InvariantCulture);
        }
    }
}
