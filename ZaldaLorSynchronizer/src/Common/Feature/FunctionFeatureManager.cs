/*
 * Feature switch whose state comes from a delegate that is evaluated on every IsEnabled read, with
 * no caching of the result.
 */
using System;
namespace ZaldaLor.Synchronizer.Common.Feature
{
    public class FunctionFeatureManager : FeatureManager
    {
        private readonly Func<bool> isEnabledFunction;

        public FunctionFeatureManager(Func<bool> isEnabledFunction)
        {
            this.isEnabledFunction = isEnabledFunction;
        }

        public override bool IsEnabled => isEnabledFunction();
    }
}
