/*
 * Feature switch read from a web configuration app setting on every check.
 */
using System.Web.Configuration;

namespace ZaldaLor.Synchronizer.Common.Feature
{
    public class WebConfigurationFileFeatureManager : FeatureManager
    {
        private readonly string key;

        protected WebConfigurationFileFeatureManager(string key)
        {
            this.key = key;
        }

        public override bool IsEnabled
        {
            get
            {
                string value = WebConfigurationManager.AppSettings[key];
                // Only a value that bool.TryParse reads as true enables the feature. A missing,
                // empty, unparsable or "false" value gives false; for example, "True" enables it
                // and "yes" does not.
                return string.IsNullOrEmpty(value) == false && bool.TryParse(value, out var result) && result;
            }
        }
    }
}
