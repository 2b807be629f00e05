/*
 * Lets a configuration section hold repeated JqlClauseElement entries, creating each one empty and
 * indexing them by their Key value.
 */
using System.Configuration;

namespace ZaldaLor.Synchronizer.Configuration
{
    public class JqlClauseCollection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new JqlClauseElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((JqlClauseElement) element).Key;
        }
    }
}
