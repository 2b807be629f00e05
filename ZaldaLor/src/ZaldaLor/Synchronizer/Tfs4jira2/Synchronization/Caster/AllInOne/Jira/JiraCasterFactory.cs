/*
 * Chooses the type-specific caster for a Jira field, with separate rules for reading from Jira and
 * writing to Jira. Both methods test special field kinds first: sprint, then user-name when
 * reading or rich text when writing. Otherwise they switch on the Jira schema type, using the item
 * type for arrays. When writing to an array field, the factory wraps the element caster in a
 * JiraArrayCaster delegate, so the same scalar casters serve both shapes. The injected services go
 * only to the user and rich-text casters, and unsupported types raise exceptions instead of
 * falling back to a default caster.
 */
using System;

using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Mapping;
using ZaldaLor.Synchronizer.Services;
using ZaldaLor.Synchronizer.Tfs4jira2.Exceptions;
using ZaldaLor.Synchronizer.Tfs4jira2.Services.UserProviders;

using Microsoft.TeamFoundation.WorkItemTracking.Client;

using Newtonsoft.Json.Linq;

using System.Reactive.PlatformServices;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Jira;
using ZaldaLor.Synchronizer.Tfs4jira2;
using ZaldaLor.Synchronizer.Services.Comments;
using ZaldaLor.Synchronizer.Tfs4jira2.Services;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Jira
{
    /// <summary>
    /// Converter methods that takes care of different entry field value types, including string-based and array-based.
    /// </summary>
    public class JiraCasterFactory
    {
        /// <summary>
        /// Shared by every JiraUserCaster this factory creates, whether scalar or inside an array
        /// delegate.
        /// </summary>
        readonly TfsIdentityCaster tfsIdentityCaster;

        readonly JiraUsersProvider jiraUsersProvider;

        /// <summary>
        /// Used only on the rich-text write path.
        /// </summary>
        readonly IJiraRichTextLengthControl jiraRichTextLengthControl;

        public JiraCasterFactory(TfsIdentityCaster tfsIdentityCaster, JiraUsersProvider jiraUsersProvider, IJiraRichTextLengthControl jiraRichTextLengthControl)
        {
            this.tfsIdentityCaster = tfsIdentityCaster ?? throw new ArgumentNullException("tfsIdentityCaster");
            this.jiraUsersProvider = jiraUsersProvider ?? throw new ArgumentNullException("jiraUsersProvider");
            this.jiraRichTextLengthControl = jiraRichTextLengthControl ?? throw new ArgumentNullException("jiraRichTextLengthControl");
        }

        /// <summary>
        /// Read-side selection. The checks run in order, so a sprint field wins even if it is also
        /// flagged as a user-name field.
        /// </summary>
        public IJiraCaster GetFromJiraCaster(JiraFieldMeta fieldMeta, FieldMapping mapping)
        {
            if (fieldMeta.IsSprintField)
            {
                return new JiraSprintCaster();
            }
            if (fieldMeta.UserNameField)
            {
                // In any other mapping mode, a user-name field falls through to the type switch,
                // where a "user" type gets the plain string caster.
                if (mapping.MappingMode == MappingMode.ValueMapping || mapping.MappingMode == MappingMode.SourceMapping)
                {
                    return new JiraUserCaster(jiraUsersProvider, tfsIdentityCaster);
                }
            }
            // For an array field the item type drives selection, so an array of "version" reads
            // with the same caster as a single version; the reading casters produce a list either
            // way.
            var type = fieldMeta.Type.Equals("array") ? fieldMeta.ArrayItemsType : fieldMeta.Type;

            switch (type)
            {
                // All listed identifiers are read as strings; "any" and "cascadingselect" are
                // accepted here but not on the write side.
                case "string":
                case "String":
                case "option":
                case "any":
                case "user":
                case "version":
                case "priority":
                case "group":
                case "project":
                case "component":
                case "cascadingselect":
                    return new JiraStringCaster();
                case "number":
                    // Time-tracking numbers get their own caster, which turns Jira seconds into
                    // hours.
                    if (fieldMeta.IsTimeTracking)
                    {
                        return new JiraTimeTrackingCaster();
                    }
                    return new JiraNumberCaster();
                case "date":
                    return new JiraDateCaster();
                case "datetime":
                    return new JiraDateTimeCaster();
                default:
                    // This MappingException carries the mapping, unlike the plain Exception the
                    // write side throws.
                    throw new MappingException("Jira " + type + " field type value read is not yet supported", mapping);
            }
        }

        /// <summary>
        /// Write-side selection. Sprint and rich-text flags are checked before the array/scalar
        /// split, so a rich-text field always goes through the length-control wrapper around a
        /// string caster, whatever its type.
        /// </summary>
        public IJiraCaster GetToJiraCaster(JiraFieldMeta fieldMeta, FieldMapping mapping)
        {

            if (fieldMeta.IsSprintField)
            {
                return new JiraSprintCaster();
            }

            if (fieldMeta.IsRichTextField)
            {
                return new JiraRichTextCaster(jiraRichTextLengthControl,new JiraStringCaster());
            }

            // Uses the same item-type rule as reading; the outer Type is tested again just below
            // to choose array or scalar output.
            var type = fieldMeta.Type.Equals("array") ? fieldMeta.ArrayItemsType : fieldMeta.Type;

            if (fieldMeta.Type.Equals("array"))
            {
                switch (type)
                {
                    case "user":
                        // Each lambda creates a new element caster for every array item and passes
                        // the outer mapping and field metadata unchanged, so element casters see
                        // the array field's metadata.
                        return new JiraArrayCaster((sync,val)=>new JiraUserCaster(jiraUsersProvider, tfsIdentityCaster).IntermediateValueToJiraValue(sync,val,mapping,fieldMeta));
                    case "string":
                    case "String":
                    case "option":
                    case "version":
                    case "priority":
                    case "group":
                    case "project":
                    case "component":
                        return new JiraArrayCaster((sync,val)=>new JiraStringCaster().IntermediateValueToJiraValue(sync,val,mapping,fieldMeta));
                    case "number":
                        // The time-tracking decision is made once here, not inside the lambda for
                        // each item.
                        return fieldMeta.IsTimeTracking ? new JiraArrayCaster((sync,val)=>new JiraTimeTrackingCaster().IntermediateValueToJiraValue(sync,val,mapping,fieldMeta)) : new JiraArrayCaster((sync,val)=>new JiraNumberCaster().IntermediateValueToJiraValue(sync,val,mapping,fieldMeta));
                    case "date":
                        return new JiraArrayCaster((sync,val)=>new JiraDateCaster().IntermediateValueToJiraValue(sync,val,mapping,fieldMeta));
                    case "datetime":
                        return new JiraArrayCaster((sync,val)=>new JiraDateTimeCaster().IntermediateValueToJiraValue(sync,val,mapping,fieldMeta));
                    // Arrays with "unknown" items can only be cleared: JiraUnknownArrayCaster
                    // accepts an empty value and throws on anything else.
                    case "unknown":
                        return new JiraUnknownArrayCaster();
                    default:
                        // This is a plain Exception without the mapping. Through
                        // DefaultJiraValueCaster it is not wrapped, because the lookup runs
                        // outside that class's try block.
                        throw new Exception("Jira " + type + " field type value write is not yet supported");
                }
            }
            else
            {
                switch (type)
                {
                    // Unlike reading, a scalar "user" field always gets the user caster, whatever
                    // the mapping mode or UserNameField.
                    case "user":
                        return new JiraUserCaster(jiraUsersProvider, tfsIdentityCaster);
                    case "string":
                    case "String":
                    case "option":
                    case "version":
                    case "priority":
                    case "group":
                    case "project":
                    case "component":
                        return new JiraStringCaster();
                    case "number":
                        return fieldMeta.IsTimeTracking ? new JiraTimeTrackingCaster() : new JiraNumberCaster();
                    case "date":
                        return new JiraDateCaster();
                    case "datetime":
                        return new JiraDateTimeCaster();
                    case "unknown":
                        // Scalar "unknown" fields write null for an empty value and throw
                        // otherwise.
                        return new JiraUnknownCaster();
                    default:
                        throw new Exception("Jira " + type + " field type value write is not yet supported");
                }
            }

        }

    }
}
