/*
 * Base class for the Status selectors. Each subclass parses its own raw data shape and passes the
 * names to CreateResult, which wraps them in a String field meta marked as compound under the name
 * attribute. Unlike the issue type base, it adds no default values.
 */
using System.Collections.Generic;
using System.Linq;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Services.Selectors.RawData;

namespace ZaldaLor.Synchronizer.Services.Selectors.Meta
{
    public abstract class JiraStatusSelector : 
            Selector<JiraFieldMeta>
    {
        protected JiraStatusSelector(IFetchRawJiraData fetchRawJiraData) : base(fetchRawJiraData)
        {
        }

        protected static JiraFieldMeta CreateResult(IEnumerable<ValueWithLabel> values)
        {
            return new JiraFieldMeta
            {
                Name = "Status",
                Type = "String",
                AllowedValues = values.ToList(),
                HasCompoundValue = true,
                CompoundValueAttributeName = "name",
            };
        }
        
    }
}
