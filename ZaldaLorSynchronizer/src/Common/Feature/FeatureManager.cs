/*
 * Base for feature switches; Token wraps this manager, so token checks stay live.
 */
namespace ZaldaLor.Synchronizer.Common.Feature
{
    public abstract class FeatureManager
    {
        public abstract bool IsEnabled { get; }

        public FeatureToken Token => new FeatureToken(this);
    }
}
