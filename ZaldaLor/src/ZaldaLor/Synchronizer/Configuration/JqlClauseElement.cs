/*
 * One clause entry in configuration, with a required key that identifies it within its collection
 * and the required JQL name it maps to.
 */
using System.Configuration;

namespace ZaldaLor.Synchronizer.Configuration
{
    public class JqlClauseElement : ConfigurationElement
    {
        [ConfigurationProperty("key", IsKey = true, IsRequired = true)]
        public string Key
        {
            get { return (string)this["key"]; }
            set { this["key"] = value; }
        }

        [ConfigurationProperty("jqlName", IsRequired = true)]
        public string JqlName
        {
            get { return (string)this["jqlName"]; }
            set { this["jqlName"] = value; }
        }
    }
}
