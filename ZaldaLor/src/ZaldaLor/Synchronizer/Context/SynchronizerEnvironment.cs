using System.Configuration;
using ZaldaLor.Synchronizer.Db.SQLCE;
using ZaldaLor.Synchronizer.Db.SQLExpress;

namespace ZaldaLor.Synchronizer.Context
{
    /// <summary>
    /// Identifies environment where synchronizer is running.
    /// </summary>
    public class SynchronizerEnvironment
    {
        private const string ForceDbProperty = "forceDbType";
        private const string ForceDbFirebirdEmbedded = "SyncProfileContextEmbeddedFirebirdConnection";
        /// <summary>
        /// All three flags are read once at type initialization; later changes to AppSettings are
        /// not seen.
        /// </summary>
        private static readonly bool RunningInAzure =  ConfigurationManager.AppSettings[ForceDbProperty] == ForceDbFirebirdEmbedded;
        private static readonly bool IsUsingSqlExpress = ConfigurationManager.AppSettings[ForceDbProperty] == SqlExpressContext.ConnectionName;
        private static readonly bool isUsingSqlCe = ConfigurationManager.AppSettings[ForceDbProperty] == SqlCEContext.ConnectionName;
        
        /// <summary>
        /// Check if is running in Azure Web App. This is determined via forceDbType.
        /// In the future we might change this method to check actual environment.
        /// </summary>
        public static bool IsRunningInAzureWebApp()
        {
            return RunningInAzure;
        }

        public static bool isRunningUsingSqlExpress() { return IsUsingSqlExpress; }
        public static bool isRunningUsingSqlCe() { return isUsingSqlCe; }
    }
}
