/*
 * Small handle that passes each IsEnabled read through to its manager, so its answer follows the
 * manager's current state.
 */
namespace ZaldaLor.Synchronizer.Common.Feature
{
    public readonly struct FeatureToken
    {
        public static readonly FeatureToken AlwaysEnabled = new FeatureToken(new ConstFeatureManager(true));
        public static readonly FeatureToken AlwaysDisabled = new FeatureToken(new ConstFeatureManager(false));

        private readonly FeatureManager manager;

        internal FeatureToken(FeatureManager manager)
        {
            this.manager = manager;
        }

        /// <summary>
        /// Only tokens obtained from a manager's Token property or from the static fields carry a
        /// manager to ask.
        /// </summary>
        public bool IsEnabled => manager.IsEnabled;
    }
}
