/*
 * Reads the web configuration switch only once, on the first IsEnabled access, and returns that
 * result afterwards, so later edits to the configuration are not seen.
 */
using System;

namespace ZaldaLor.Synchronizer.Common.Feature
{
    public class LazyOneTimeWebConfigurationFileFeatureManager : WebConfigurationFileFeatureManager
    {
        private readonly Lazy<bool> _value;

        public LazyOneTimeWebConfigurationFileFeatureManager(string key): base(key)
        {
            _value = new Lazy<bool>(() => base.IsEnabled);
        }

        public override bool IsEnabled => _value.Value;
    }
}
