/*
 * Acts as the fallback caster for TFS field types that have no dedicated caster. Reading accepts
 * only null, which gives an empty value, and raises a MappingException naming the TFS type for
 * anything else. Writing throws a plain Exception whatever the value. When the call comes through
 * DefaultTfsValueCaster, that exception is rewrapped as a MappingException.
 */
using System;
using System.Threading;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Tfs4jira2.Exceptions;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Tfs;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Tfs
{
    public class TfsUnknownTypeCaster : TfsCaster
    {
        private readonly FieldMapping mapping;

        public TfsUnknownTypeCaster(FieldMapping mapping)
        {
            this.mapping = mapping;
        }

        public IntermediateFieldValue TfsValueToIntermediateValue(object tfsValue)
        {
            if (tfsValue == null)
            {
                return new IntermediateFieldValue();
            }

			throw new MappingException("TFS " + mapping.TfsType + " field type value read is not yet supported", mapping);
        }

        public object IntermediateValueToTfsValue(IntermediateFieldValue value, CancellationToken cancellationToken)
        {
			throw new Exception("TFS " + mapping.TfsType + " field type value write is not yet supported");
        }
    }
}
