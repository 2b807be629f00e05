/*
 * Declares conversion of TFS field values to and from an intermediate form. Only the TFS-bound
 * direction takes a cancellation token, and it returns a plain object.
 */
using System.Threading;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;
using ZaldaLor.Synchronizer.Tfs4jira2.Utils;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Tfs
{
	public interface TfsCaster
	{
        IntermediateFieldValue TfsValueToIntermediateValue(object tfsValue);

        object IntermediateValueToTfsValue(IntermediateFieldValue value, CancellationToken cancellationToken);
    }
}
