/*
 * Routes each TFS field value conversion, in either direction, through a caster that
 * TfsCasterFactory picks from the synchronization context, the field mapping and the Jira field
 * metadata. The factory is asked for a caster on every call. Each direction logs the value and
 * mapping at debug level before converting. Only the write direction wraps failures: any exception
 * from choosing or running the caster becomes a MappingException that names the Jira and TFS
 * fields and carries the mapping.
 */
using System;
using System.Threading;
using log4net;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Tfs4jira2.Exceptions;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Tfs
{
    public class DefaultTfsValueCaster
    {
        private readonly TfsCasterFactory tfsCasterFactory;
        private static readonly ILog Log = LogManager.GetLogger(typeof(DefaultTfsValueCaster));

        public DefaultTfsValueCaster(TfsCasterFactory tfsCasterFactory)
        {
            // A null factory is rejected here, so neither conversion method needs to check it.
            this.tfsCasterFactory = tfsCasterFactory ?? throw new ArgumentNullException(nameof (tfsCasterFactory));
        }

        public IntermediateFieldValue TfsValueToIntermediateValue(SynchronizationContext context, object tfsValue, FieldMapping mapping, JiraFieldMeta fieldMeta)
        {
            Log.Debug($"Mapping tfs value: '{tfsValue}' to intermediate value with mapping: '{mapping}'");
            // Exceptions on the read direction propagate unchanged, unlike the write direction
            // below.
            return this.tfsCasterFactory.GetFromTfsCaster(context, mapping, fieldMeta).TfsValueToIntermediateValue(tfsValue);
        }

        public object IntermediateValueToTfsValue(SynchronizationContext context, IntermediateFieldValue value, FieldMapping mapping, JiraFieldMeta fieldMeta, CancellationToken cancellationToken)
        {
            Log.Debug($"Mapping intermediate value: '{value}' to tfs value with mapping: '{mapping}'");
            try
            {
                return this.tfsCasterFactory.GetFromTfsCaster(context, mapping, fieldMeta).IntermediateValueToTfsValue(value, cancellationToken);
            }
            catch (Exception ex)
            {
                // Only the inner exception's message text is carried into the new exception.
                throw new MappingException("Error mapping Jira " + mapping.JiraField + " field value to TFS " + mapping.TfsField + " field value: " + ex.Message, mapping);
            }
        }
    }
}
