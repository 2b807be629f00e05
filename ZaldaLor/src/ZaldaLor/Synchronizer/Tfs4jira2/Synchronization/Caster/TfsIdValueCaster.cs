/*
 * Formats a work item's numeric id as an invariant-culture string, so 42 becomes "42".
 */
using System.Globalization;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster
{
    public class TfsIdValueCaster
    {
        public string FromTFS(IItem wi)
        {
            return (wi.Id).ToString(CultureInfo.InvariantCulture);
        }
    }
}
