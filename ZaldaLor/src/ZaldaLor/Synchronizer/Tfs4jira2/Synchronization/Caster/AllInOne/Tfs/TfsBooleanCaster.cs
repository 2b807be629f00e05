/*
 * Bridges TFS boolean fields to the intermediate form. Reading is delegated to TfsFromBoolean and
 * writing to TfsToBoolean, with a new helper created on each call.
 */
using System.Threading;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Tfs
{
    public class TfsBooleanCaster : TfsCaster
    {
        public IntermediateFieldValue TfsValueToIntermediateValue(object tfsValue)
        {
            return new TfsFromBoolean().ToIntermediateFieldValue(tfsValue);
        }

        public object IntermediateValueToTfsValue(IntermediateFieldValue value, CancellationToken cancellationToken)
        {
            return new TfsToBoolean().FromIntermediateFieldValue(value);
        }
    }
}
