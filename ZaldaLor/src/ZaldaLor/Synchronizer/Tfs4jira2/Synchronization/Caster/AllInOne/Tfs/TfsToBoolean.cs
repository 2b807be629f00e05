/*
 * Turns the first intermediate string into a bool. After trimming and lower-casing, an empty
 * string, "false" and "0" mean false, and anything else, such as "no", means true. A missing or
 * null first entry counts as empty, so it gives false.
 */
using System.Collections.Generic;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Tfs
{
    public class TfsToBoolean
    {
        private static readonly List<string> AllowedFalseStrings = new List<string>
        {
            "",
            "false",
            "0"
        };

        public bool FromIntermediateFieldValue(IntermediateFieldValue value)
        {
            var toLower = (value.Value.Count > 0 && value.Value[0] != null ? value.Value[0].Trim() : "").ToLowerInvariant();
            return !AllowedFalseStrings.Contains(toLower);
        }
    }
}
