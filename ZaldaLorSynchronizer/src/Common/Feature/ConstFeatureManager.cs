/*
 * Feature switch whose state is fixed at construction; FeatureToken uses it for its always-enabled
 * and always-disabled tokens.
 */
namespace ZaldaLor.Synchronizer.Common.Feature
{
    public sealed class ConstFeatureManager : FeatureManager
    {
        public ConstFeatureManager(bool enabled)
        {
            this.IsEnabled = enabled;
        }

        public override bool IsEnabled { get; }
    }
}
