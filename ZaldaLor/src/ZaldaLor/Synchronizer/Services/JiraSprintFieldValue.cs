/*
 * A JSON string value for a Jira sprint field that also records whether the string holds a sprint
 * id or a sprint name.
 */
using Newtonsoft.Json.Linq;

namespace ZaldaLor.Synchronizer.Services
{
    public class JiraSprintFieldValue : JValue
    {
        public enum Type { SprintId, SprintName }

        public JiraSprintFieldValue(string value, Type valueType) : base(value)
        {
            ValueType = valueType;
        }

        public Type ValueType { get; private set; }
    }
}
