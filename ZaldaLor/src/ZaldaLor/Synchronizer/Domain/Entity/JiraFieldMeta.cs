/*
 * Holds field metadata for either side of the synchronization. FieldMeta carries allowed values,
 * type and name; TfsFieldMeta adds a stored user flag; JiraFieldMeta adds Jira attributes, and its
 * Is...Field checks are driven by the custom field type string. Clone builds a copy with new
 * allowed-value lists. ValueWithLabel pairs a value with a display label and a group, and is equal
 * by value but ordered by label.
 */
using System;
using System.Collections.Generic;

namespace ZaldaLor.Synchronizer.Domain.Entity
{
    public class FieldMeta
    {
        public List<ValueWithLabel> AllowedDefaultValuesWithLabels { get; set; }

        public IList<ValueWithLabel> AllowedValues { get; set; }

        public string Type { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Derived from Type; TfsFieldMeta adds a separately stored IsUserNameField that does not
        /// depend on Type.
        /// </summary>
        public bool UserNameField
        {
            get { return "user".Equals(Type); }
        }
    }

    public class TfsFieldMeta : FieldMeta
    {
        public bool IsUserNameField { get; set; }
    }

    public class JiraFieldMeta : FieldMeta
    {
        public string[] JqlFilterNames { get; set; }

        public string CustomFieldName { get; set; }

        public bool HasCompoundValue { get; set; }

        public string CompoundValueAttributeName { get; set; }

        public bool HasChildValue { get; set; }

        public string ChildValueAttributeName { get; set; }

        public string ArrayItemsType { get; set; }

        public bool IsTimeTracking { get; set; }
        
        /// <summary>
        /// These checks compare CustomFieldName with fixed Jira custom field type keys,
        /// case-sensitively; a null name gives false.
        /// </summary>
        public bool IsCascadingSelectField => "com.atlassian.jira.plugin.system.customfieldtypes:cascadingselect".Equals(CustomFieldName);

        public bool IsSprintField => "com.pyxis.greenhopper.jira:gh-sprint".Equals(CustomFieldName);

        public bool IsEpicLinkField => "com.pyxis.greenhopper.jira:gh-epic-link".Equals(CustomFieldName);

        public bool IsEpicNameField => "com.pyxis.greenhopper.jira:gh-epic-label".Equals(CustomFieldName);

        /// <summary>
        /// Matches the textarea custom field type, or any field named description in any letter
        /// case.
        /// </summary>
        public bool IsRichTextField =>
            "com.atlassian.jira.plugin.system.customfieldtypes:textarea".Equals(CustomFieldName) ||
            "description".Equals(Name, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Calls Equals on Type, so Type must be non-null.
        /// </summary>
        public bool IsArrayType => Type.Equals("array");

        /// <summary>
        /// The lists are copied shallowly; their entries are ValueWithLabel structs, so they are
        /// copied too, but JqlFilterNames stays the same array shared with the original.
        /// </summary>
        public JiraFieldMeta Clone()
        {
            return new JiraFieldMeta
            {
                JqlFilterNames = JqlFilterNames,
                CustomFieldName = CustomFieldName,
                HasCompoundValue = HasCompoundValue,
                CompoundValueAttributeName = CompoundValueAttributeName,
                HasChildValue = HasChildValue,
                ChildValueAttributeName = ChildValueAttributeName,
                ArrayItemsType = ArrayItemsType,
                IsTimeTracking =  IsTimeTracking,
                AllowedDefaultValuesWithLabels = AllowedDefaultValuesWithLabels == null ? null : CloneList(AllowedDefaultValuesWithLabels),
                AllowedValues = AllowedValues == null ? null : CloneList(AllowedValues),
                Type = Type,
                Name = Name
            };
        }

        /// <summary>
        /// Two overloads let the List-typed property keep its List type through overload
        /// resolution; either one falls back to a new List&lt;T&gt; copy when the list is not
        /// ICloneable.
        /// </summary>
        private static IList<T> CloneList<T>(IList<T> list)
        {
            if (list is ICloneable cloneableList)
            {
                return cloneableList.Clone() as IList<T>;
            }

            return new List<T>(list);
        }

        private static List<T> CloneList<T>(List<T> list)
        {
            if (list is ICloneable cloneableList)
            {
                return cloneableList.Clone() as List<T>;
            }

            return new List<T>(list);
        }
    }

    /// <summary>
    /// Equality looks only at Value and ordering only at Label, so two entries with the same Value
    /// but different labels are equal yet may sort apart.
    /// </summary>
    public struct ValueWithLabel : IEquatable<string>, IEquatable<ValueWithLabel>, IComparable<ValueWithLabel>
    {
        public string Value;
        public string Label;
        public string Group;

        /// <summary>
        /// Converting a plain string uses it as both value and label, with an empty group.
        /// </summary>
        public static implicit operator ValueWithLabel (string value)
        {
            return new ValueWithLabel(value, value);
        }

        public ValueWithLabel(string value)
        {
            Value = value;
            Label = value;
            Group = "";
        }

        public ValueWithLabel(string value, string label)
        {
            Value = value;
            Label = label;
            Group = "";
        }

        public ValueWithLabel(string value, string label, string group)
        {
            Value = value;
            Label = label;
            Group = group;
        }

        public bool Equals(string other)
        {
            return string.Equals(Value, other);
        }

        public bool Equals(ValueWithLabel other)
        {
            return string.Equals(Value, other.Value);
        }

        public int CompareTo(ValueWithLabel other)
        {
            return string.Compare(Label, other.Label, StringComparison.Ordinal);
        }

        /// <summary>
        /// Joins group, label and value with dashes: group P, label High and value 10 give
        /// P-High-10. A default-constructed struct has a null group, which prints as nothing.
        /// </summary>
        public override string ToString()
        {
            return Group + "-" + Label + "-" + Value;
        }
    }
}
