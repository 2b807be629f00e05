/*
 * Config section whose default collection holds the clause elements, so they sit directly inside
 * the section element.
 */
using System.Configuration;

namespace ZaldaLor.Synchronizer.Configuration
{
    public class JqlClauseSection : ConfigurationSection
    {
        [ConfigurationProperty("jqlClauses", IsDefaultCollection = true)]
        public JqlClauseCollection JqlClauses
        {
            get { return (JqlClauseCollection)this["jqlClauses"]; }
            set { this["jqlClauses"] = value; }
        }
    }
}
