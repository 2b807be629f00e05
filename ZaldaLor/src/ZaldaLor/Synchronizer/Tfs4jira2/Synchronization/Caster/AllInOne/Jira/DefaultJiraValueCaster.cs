/*
 * Converts values between Jira's JSON form and the intermediate field value used on the TFS side.
 * On every call it asks JiraCasterFactory for a caster that fits the field metadata and mapping,
 * then hands the real conversion to that caster. No caster is cached, so each conversion builds a
 * fresh one. Only the write direction wraps failures: anything the chosen caster throws is logged
 * and rethrown as a MappingException that names both mapped fields.
 */
using System;

using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Tfs4jira2.Exceptions;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;

using Newtonsoft.Json.Linq;

using log4net;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Jira
{
    public class DefaultJiraValueCaster
    {
        readonly JiraCasterFactory jiraCasterFactory;

        public DefaultJiraValueCaster(JiraCasterFactory jiraCasterFactory)
        {
            // A missing factory fails here at construction rather than on the first conversion.
            this.jiraCasterFactory = jiraCasterFactory ?? throw new ArgumentNullException("jiraCasterFactory");
        }

        static readonly ILog Log = LogManager.GetLogger(typeof(DefaultJiraValueCaster));

        public IntermediateFieldValue JiraValueToIntermediateValue(SynchronizationContext context, JiraValue jiraValue, FieldMapping mapping, JiraFieldMeta fieldMeta)
        {
            Log.Debug($"Mapping jira value: '{jiraValue}' to intermediate value with mapping: '{mapping}'");

            // On the read path, exceptions from the factory (such as an unsupported field type)
            // and from the caster propagate unwrapped.
            var caster = jiraCasterFactory.GetFromJiraCaster(fieldMeta,mapping);
            return caster.JiraValueToIntermediateValue(context,jiraValue,mapping,fieldMeta);
        }

        public JToken IntermediateValueToJiraValue(SyncProfile syncProfile, IntermediateFieldValue value, FieldMapping mapping, JiraFieldMeta fieldMeta)
        {
            Log.Debug($"IntermediateValueToJiraValue value is {value}");
            Log.DebugFormat("JiraFieldMeta.Name = '{0}', JiraFieldMeta.Type = '{1}'", fieldMeta.Name, fieldMeta.Type);

            // The caster is resolved outside the try block, so an unsupported target type raises
            // the factory's own exception, not a MappingException from this method.
            var caster = jiraCasterFactory.GetToJiraCaster(fieldMeta,mapping);

            try
            {
                return caster.IntermediateValueToJiraValue(
                    syncProfile,
                    value,
                    mapping,
                    fieldMeta
                );
            }
            catch (Exception e)
            {
                // Null-conditional accesses keep message building from throwing when the profile
                // or mapping is null. The original exception and its stack trace go only to the
                // debug log, and its message text is copied into the MappingException.
                Log.Debug(syncProfile?.Name + ": mapping exception for TFS " + mapping?.TfsField + " field value to Jira " + mapping?.JiraField + ".   ", e);
                throw new MappingException("Error mapping TFS " + mapping?.TfsField + " field value to Jira " + mapping?.JiraField + " field value: " + e.Message, mapping);
            }
        }
    }
}
