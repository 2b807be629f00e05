using LanguageExt;
using Newtonsoft.Json.Linq;


namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model
{
    /// <summary>
    /// A value of a field in JIRA.
    /// </summary>
    public class JiraValue
    {
        /// <summary>
        /// The value of the field. This becomes absent when this is the value stored in TFS to indicate
        /// that the corresponding field should be removed.
        /// </summary>
        public JToken Value { get; }

        /// <summary>
        /// The rendered value in the JIRA. It is only relevant for the description field. This becomes absent
        /// when absent from the JIRA API.
        /// </summary>
        public Option<JToken> RenderedValue { get; }

        /// <summary>
        /// When there is no value of the field.
        /// </summary>
        public static JiraValue NULL_VALUE => new JiraValue(null);

        /// <summary>
        /// Create a JIRA value with the rendered value. Used when translating values out of the connector JSON
        /// object.
        /// </summary>
        /// <param name="value">The value of the field.</param>
        /// <param name="renderedValue">The rendered value of the field.</param>
        public JiraValue(JToken value, JToken renderedValue)
        {
            // Assigning a JToken to the Option applies LanguageExt's implicit conversion, which
            // gives None when the argument is null.
            Value = value;
            RenderedValue = renderedValue;
        }

        /// <summary>
        /// Create a JIRA value that has no rendered value. Used when the Jira value is created from a TFS value
        /// (so there is no relevant rendered value).
        /// </summary>
        /// <param name="value">The value of the field.</param>
        public JiraValue(JToken value)
        {
            // RenderedValue is left at its default here and has no rendered value.
            Value = value;
        }


        /// <summary>
        /// Used for logging; a null Value prints as empty quotes.
        /// </summary>
        public override string ToString()
        {
            return $"JiraValue = {nameof(Value)}: '{Value}', {nameof(RenderedValue)}: '{RenderedValue}'";
        }
    }
}
