/*
 * Describes how one Jira field corresponds to one TFS field: the conversion mode, the sync
 * direction, default values for each side, a list separator and an owned list of value pairs. Mode
 * and direction are plain ints matched against the constants declared here. Read-only flags
 * classify the mapping by comparing field names and types with fixed strings. The IsMappable
 * methods combine those flags with Jira field metadata to decide whether a value may be written to
 * each side, and whether only at creation.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using ZaldaLor.Synchronizer.Models.Export;

namespace ZaldaLor.Synchronizer.Domain.Entity
{
    [ExportAs(typeof(IFieldMappingExport))]
    public class FieldMapping : IFieldMappingExport
    {
        /// <summary>
        /// Codes stored in MappingMode; IsUsingMappingValuesMode groups VALUEMAP and USERMAP
        /// together and treats every other code alike.
        /// </summary>
        public const int MAPPING_MODE_CONVERT_TYPES = 1;
        public const int MAPPING_MODE_VALUEMAP = 2;
        public const int MAPPING_MODE_USERMAP = 3;
        public const int MAPPING_MODE_COPY_LAST_PATH_PART = 4;
        public const int MAPPING_MODE_COPY_USER_DISPLAY_NAME = 5;
        public const int MAPPING_MODE_WITHOUT_CONVERSION = 8;

        public const int DEFAULT_MAPPING_MODE = MAPPING_MODE_VALUEMAP;

        /// <summary>
        /// Codes stored in MappingDirection; 0 turns synchronization of the field off, and the
        /// parameterless constructor picks 3, both directions.
        /// </summary>
        public const int MAPPING_DIRECTION_DO_NOT_SYNCHRONIZE = 0;
        public const int MAPPING_DIRECTION_TO_JIRA = 1;
        public const int MAPPING_DIRECTION_TO_TFS = 2;
        public const int MAPPING_DIRECTION_BOTH = 3;
        public const int MAPPING_DIRECTION_FOR_CREATE_ONLY = 4;
        public const int MAPPING_DIRECTION_ONCE_TO_JIRA = 5;
        public const int MAPPING_DIRECTION_ONCE_TO_TFS = 6;
        public const int MAPPING_DIRECTION_ONCE_BOTH = 7;

        public int Id
        {
            get;
            set;
        }

        [MaxLength(255)]
        public virtual string JiraField
        {
            get;
            set;
        }

        [MaxLength(500)]
        public string TfsField
        {
            get;
            set;
        }

        [MaxLength(2000)]
        public virtual string JiraDefaultValue
        {
            get;
            set;
        }

        [MaxLength(2000)]
        public virtual string TfsDefaultValue
        {
            get;
            set;
        }

        [MaxLength(500)]
        public string JiraType
        {
            get;
            set;
        }

        [MaxLength(255)]
        public string JiraCustomFieldName
        {
            get;
            set;
        }

        [MaxLength(500)]
        public string TfsType
        {
            get;
            set;
        }

        /// <summary>
        /// Defaults to a comma plus a space; the copy constructor carries it over, and the column
        /// holds at most 10 characters.
        /// </summary>
        [MaxLength(10)]
        public string TfsListSeparator { get; set; } = ", ";

        public virtual int MappingMode
        {
            get;
            set;
        }

        public int MappingDirection
        {
            get;
            set;
        }

        public bool IgnoreIllegalStateTransitions
        {
            get;
            set;
        }

        /// <summary>
        /// Both constructors assign a fresh empty list, so this starts non-null unless a caller
        /// replaces it.
        /// </summary>
        public virtual List<ValueMapping> ValueMappings
        {
            get;
            set;
        }

        public bool IsDefault
        {
            get;
            set;
        }

        /// <summary>
        /// New mappings start in convert-types mode, synchronizing in both directions, with no
        /// value pairs and with illegal state transitions not ignored.
        /// </summary>
        public FieldMapping()
        {
            this.ValueMappings = new List<ValueMapping>();
            this.MappingMode = MAPPING_MODE_CONVERT_TYPES;
            this.MappingDirection = MAPPING_DIRECTION_BOTH;
            this.IgnoreIllegalStateTransitions = false;
        }

        /// <summary>
        /// Copies every scalar setting from that under a caller-chosen Id, but starts with an empty
        /// ValueMappings list, so value pairs must be copied separately; that must be non-null.
        /// </summary>
        public FieldMapping(int id, FieldMapping that)
        {
            Id = id;
            JiraField = that.JiraField;
            TfsField = that.TfsField;
            JiraDefaultValue = that.JiraDefaultValue;
            TfsDefaultValue = that.TfsDefaultValue;
            JiraType = that.JiraType;
            JiraCustomFieldName = that.JiraCustomFieldName;
            TfsType = that.TfsType;
            TfsListSeparator = that.TfsListSeparator;
            MappingMode = that.MappingMode;
            MappingDirection = that.MappingDirection;
            IgnoreIllegalStateTransitions = that.IgnoreIllegalStateTransitions;
            IsDefault = that.IsDefault;
            ValueMappings = new List<ValueMapping>();
        }

        /// <summary>
        /// Only a TfsField of exactly System.CreatedBy is refused; because the literal is the
        /// receiver of Equals, a null TfsField counts as mappable.
        /// </summary>
        public bool IsMappableToTfs()
        {
            if ("System.CreatedBy".Equals(TfsField))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Refuses when the Jira metadata is missing or describes a cascading select custom field;
        /// any other field passes.
        /// </summary>
        public bool IsMappableToJira(JiraFieldMeta jiraFieldMeta)
        {
            if (jiraFieldMeta == null)
            {
                return false;
            }

            if (jiraFieldMeta.IsCascadingSelectField)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// An issue type mapping counts as create-only even without metadata; otherwise null
        /// metadata gives false, and only an epic link field gives true.
        /// </summary>
        public bool IsMappableOnlyOnCreate(JiraFieldMeta jiraFieldMeta)
        {
            if (IsIssueTypeMapping)
            {
                return true;
            }

            if (jiraFieldMeta == null)
            {
                return false;
            }

            return jiraFieldMeta.IsEpicLinkField;
        }

        /// <summary>
        /// Like most flags below, this calls Equals on a fixed literal, so a null field yields
        /// false instead of throwing; the comparison is ordinal and case-sensitive.
        /// </summary>
        [NotMapped]
        public bool IsTreePathMapping
        {
            get
            {
                return "TreePath".Equals(TfsType);
            }
        }

        [NotMapped]
        public bool IsStatusMapping
        {
            get
            {
                // True only when both sides match: the TFS state field paired with the special
                // Jira status field name.
                return "System.State".Equals(TfsField) && "###TFS4JIRA###.JIRA.Status".Equals(JiraField);
            }
        }

        [NotMapped]
        public bool IsIssueTypeMapping
        {
            get
            {
                return "issuetype".Equals(JiraField);
            }
        }

        [NotMapped]
        public bool IsIssueSubtaskMapping
        {
            get
            {
                return "###TFS4JIRA###.JIRA.subtask.issuetype".Equals(JiraField);
            }
        }

        [NotMapped]
        public bool IsWorkItemTypeMapping
        {
            get
            {
                return "System.WorkItemType".Equals(TfsField);
            }
        }

        [NotMapped]
        public bool IsWorkItemSubtaskMapping
        {
            get
            {
                return "###TFS4JIRA###.JIRA.subtask.System.WorkItemType".Equals(TfsField);
            }
        }

        /// <summary>
        /// Both String and PlainText TFS types count as text; Html is classified separately by
        /// IsHtmlMapping.
        /// </summary>
        [NotMapped]
        public bool IsTextMapping
        {
            get
            {
                return "String".Equals(TfsType) || "PlainText".Equals(TfsType);
            }
        }

        /// <summary>
        /// The three special defaults are -empty-, -error- and -skip-; any other TfsDefaultValue,
        /// including null, is an ordinary value.
        /// </summary>
        [NotMapped]
        public bool IsTfsDefaultSpecialValue
        {
            get
            {
                return "-empty-".Equals(TfsDefaultValue)
                    || "-error-".Equals(TfsDefaultValue)
                    || "-skip-".Equals(TfsDefaultValue);
            }
        }

        /// <summary>
        /// Unlike the other flags, this calls Equals on JiraField itself, so JiraField must be
        /// non-null when it is read.
        /// </summary>
        [NotMapped]
        public bool IsAssigneeMappingWithValueMapMode
        {
            get
            {
                return JiraField.Equals("assignee") && MappingMode.Equals(MAPPING_MODE_VALUEMAP);
            }
        }

        /// <summary>
        /// True for the value-map and user-map modes; the convert-types, path, display-name and
        /// no-conversion modes give false.
        /// </summary>
        [NotMapped]
        public virtual bool IsUsingMappingValuesMode
        {
            get
            {
                return MappingMode.Equals(MAPPING_MODE_VALUEMAP) || MappingMode.Equals(MAPPING_MODE_USERMAP);
            }
        }

        [NotMapped]
        public bool IsHtmlMapping
        {
            get
            {
                return "Html".Equals(TfsType);
            }
        }

        /// <summary>
        /// Decides from the two metadata objects alone and ignores this mapping's own fields; both
        /// arguments must be non-null. The Jira side uses the flag derived from Type, the TFS side
        /// the stored flag.
        /// </summary>
        public bool IsUserMapping(JiraFieldMeta jiraFieldMeta, TfsFieldMeta tfsFieldMeta)
        {
            return jiraFieldMeta.UserNameField && tfsFieldMeta.IsUserNameField;
        }

        /// <summary>
        /// Unlike IsUserMapping, this reads the mapping's own stored JiraType.
        /// </summary>
        [NotMapped]
        public bool IsJiraFieldUserField
        {
            get { return "user".Equals(JiraType); }
        }

        /// <summary>
        /// Each derived flag printed here compares against a literal receiver, and null strings
        /// concatenate as empty text, so null fields print as ''.
        /// </summary>
        public override string ToString()
        {
            return $"{nameof(FieldMapping)} = {nameof(Id)}: '{Id}'," +  " JiraField: '" + JiraField + "', TfsField: '" + TfsField + "', JiraDefaultValue: '" + JiraDefaultValue + "', TfsDefaultValue: '" + TfsDefaultValue + "', JiraType: '" + JiraType + "', JiraCustomFieldName: '" + JiraCustomFieldName + "', TfsType: '" + TfsType + "', TfsListSeparator: '" + TfsListSeparator + "'," + $" {nameof(MappingMode)}: '{MappingMode}'," + $" {nameof(MappingDirection)}: '{MappingDirection}'," + $" {nameof(IgnoreIllegalStateTransitions)}: '{IgnoreIllegalStateTransitions}'," + $" {nameof(ValueMappings)}: '{ValueMappings}'," + $" {nameof(IsTreePathMapping)}: '{IsTreePathMapping}'," + $" {nameof(IsStatusMapping)}: '{IsStatusMapping}'," + $" {nameof(IsIssueTypeMapping)}: '{IsIssueTypeMapping}'," + $" {nameof(IsTextMapping)}: '{IsTextMapping}'," + $" {nameof(IsHtmlMapping)}: '{IsHtmlMapping}'";
        }
    }
}
