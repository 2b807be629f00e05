/*
 * Reads a boxed TFS bool into an intermediate value whose list and text are both "True" or
 * "False"; null gives an empty value.
 */
using System.Collections.Generic;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Tfs
{
    public class TfsFromBoolean
    {
        public IntermediateFieldValue ToIntermediateFieldValue(object tfsValue)
        {
            if (tfsValue == null)
            {
                return new IntermediateFieldValue();
            }
            // Unboxing needs a bool; any other boxed type throws InvalidCastException.
            var boolValue = (bool)tfsValue ? "True" : "False";
            return new IntermediateFieldValue(new List<string> { boolValue }, boolValue);
        }
    }
}
