/*
 * Feature switch that is on whenever the named environment variable exists, checked again on every
 * read.
 */
using System;

namespace ZaldaLor.Synchronizer.Common.Feature
{
    public class EnvironmentVariableFeatureManager : FeatureManager
    {
        private readonly string environmentVariableName;

        public EnvironmentVariableFeatureManager(string environmentVariableName)
        {
            this.environmentVariableName = environmentVariableName;
        }

        /// <summary>
        /// Only the variable's presence matters, so a value of "false" still enables the feature.
        /// </summary>
        public override bool IsEnabled => Environment.GetEnvironmentVariable(environmentVariableName) != null;
    }
}
