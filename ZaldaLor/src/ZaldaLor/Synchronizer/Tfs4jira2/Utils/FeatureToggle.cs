/*
 * Declares a class with only an empty parameterless constructor and no other members.
 */
using log4net;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Utils
{
    public class FeatureToggle
    {
        public FeatureToggle()
        {
            
        }
    }
}
