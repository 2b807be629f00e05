/*
 * Holds one field value in a form between Jira and TFS. It carries a list of string values, an
 * optional raw string with a flag telling whether it was set, an optional HTML rendering, a TFS
 * user identity or a TFS work item id. Equality and hashing use the values, the raw string and its
 * flag; when Value is null they use only the user identity. HtmlRenderedValue and TfsWorkItemId
 * take no part.
 */
using System.Linq;
using System.Collections.Generic;
using LanguageExt.UnsafeValueAccess;
using LanguageExt;
using ZaldaLor.Synchronizer.Models.Tfs;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model
{
    public class IntermediateFieldValue
    {
        /// <summary>
        /// -1 marks a work item id that is not set, and IsWorkItemIdDefined treats it the same as
        /// null.
        /// </summary>
        private const int WORKITEM_ID_NOT_DEFINED = -1;

        public static IntermediateFieldValue Empty { get; } = new IntermediateFieldValue();
        public List<string> Value { get; private set; }
        public string RawValue { get; private set; }
        public Option<string> HtmlRenderedValue { get; private set; }
        public bool HasRawValue { get; private set; }
        public TfsUserIdentity TfsUserIdentity { get; private set; }
        public int? TfsWorkItemId { get; set; }

        public IntermediateFieldValue()
        {
            Value = new List<string>();
            RawValue = "";
            HasRawValue = false;
            TfsWorkItemId = WORKITEM_ID_NOT_DEFINED;
        }

        /// <summary>
        /// Leaves Value null, which Equals and GetHashCode read as the user-identity form.
        /// </summary>
        public IntermediateFieldValue(TfsUserIdentity tfsUserIdentity)
        {
            TfsUserIdentity = tfsUserIdentity;
        }

        /// <summary>
        /// Sets HasRawValue, so it differs from the list constructor given the same text. ["x"]
        /// with raw "x" and ["x"] with raw "" compare unequal.
        /// </summary>
        public IntermediateFieldValue(string rawValue)
        {
            Value = new List<string> { rawValue };
            RawValue = rawValue;
            HasRawValue = true;
        }

        public IntermediateFieldValue(List<string> value)
        {
            Value = value;
            RawValue = "";
            HasRawValue = false;
        }

        public static IntermediateFieldValue IntermediateFieldValueWithRendered(List<string> value, Option<string> renderedvalue)
        {
            return new IntermediateFieldValue() { Value = value, HtmlRenderedValue = renderedvalue, HasRawValue = false };
        }

        /// <summary>
        /// A null tfsWorkItemId is stored as -1.
        /// </summary>
        public IntermediateFieldValue(List<string> value, string rawValue, int? tfsWorkItemId = WORKITEM_ID_NOT_DEFINED)
        {
            Value = value;
            RawValue = rawValue;
            HasRawValue = true;
            TfsWorkItemId = tfsWorkItemId ?? WORKITEM_ID_NOT_DEFINED;
        }

        public override string ToString() => $"IntermediateFieldValue([{string.Join(", ", Value?.ToArray() ?? new string[0])}], {RawValue})";

        /// <summary>
        /// The null check on other.Value selects the identity comparison. Otherwise a null RawValue
        /// on either side counts as "", and this Value must be non-null too, so an identity-only
        /// instance never equals a value instance.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            if (!(obj is IntermediateFieldValue other))
            {
                return false;
            }
            if (other.Value == null)
            {
                return Equals(TfsUserIdentity, other.TfsUserIdentity);
            }
            string otherRawValue = other.RawValue ?? "";
            if (Value != null && Value.SequenceEqual(other.Value) && (RawValue ?? "").Equals(otherRawValue))
            {
                return HasRawValue.Equals(other.HasRawValue);
            }
            return false;
        }

        /// <summary>
        /// Value is a List, so its hash code is built from its elements; two equal values with
        /// different list instances hash the same.
        /// </summary>
        public override int GetHashCode() => Value == null
            ? (TfsUserIdentity?.GetHashCode() ?? 0)
            : unchecked(Value.Aggregate(17, (h, s) => h * 31 + (s?.GetHashCode() ?? 0)) ^ (RawValue ?? "").GetHashCode() ^ HasRawValue.GetHashCode());

        public bool IsWorkItemIdDefined() => TfsWorkItemId != null && TfsWorkItemId != WORKITEM_ID_NOT_DEFINED;
    }
}
