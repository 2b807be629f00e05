/*
 * Execution strategy for Firebird that never retries a failed operation, so every failure reaches
 * the caller. Before that, it checks the error's SQLSTATE. For the connection-exception codes
 * listed in ShouldRestartOn, it sends an analytics event when a client can be resolved, then ends
 * the whole process through RestartAzureApp.
 */
using System;
using System.Data.Entity.Infrastructure;
using System.Web.Mvc;
using FirebirdSql.Data.FirebirdClient;
using log4net;
using ZaldaLor.Synchronizer.Client;

namespace ZaldaLor.Synchronizer.Db.Firebird
{
    public class FirebirdAzureExecutionStrategy : DbExecutionStrategy
    {
        #region Static Fields
        private static readonly ILog Log = LogManager.GetLogger(typeof (FirebirdAzureExecutionStrategy));
        #endregion

        #region Methods
        protected override bool ShouldRetryOn(Exception exception)
        {
            var fbException = exception as FbException;
            if (fbException == null)
            {
                return false;
            }

            var sqlState = fbException.SQLSTATE;

            if (ShouldRestartOn(sqlState))
            {
                // The analytics client comes from the MVC dependency resolver; when none is
                // registered, the event is skipped and the restart still happens.
                var analyticsClient = DependencyResolver.Current.GetService(typeof (IGoogleAnalyticsClient))
                    as IGoogleAnalyticsClient;
                if (analyticsClient != null)
                {
                    analyticsClient.SendSynchronousAnonymousEvent("azure errors", "Restarting for sqlState:" + sqlState);
                }

                RestartAzureApp(sqlState);
            }

            return false;
        }

        public virtual void RestartAzureApp(string sqlState)
        {
            Log.Error("Restarting the app due to sqlState:" + sqlState);
            // The SQLSTATE doubles as the exit code, so "08006" parses to 8006. Because this
            // method is virtual, a subclass can replace the exit.
            Environment.Exit(int.Parse(sqlState));
        }

        public bool ShouldRestartOn(string sqlState)
        {
            //see http://www.firebirdsql.org/file/documentation/reference_manuals/reference_material/Firebird-2.1-ErrorCodes.pdf and http://www.firebirdsql.org/manual/isql-sqlcodes.html
            if (sqlState == "08001" ||
                sqlState == "08003" ||
                sqlState == "08006" ||
                sqlState == "08007")
            {
                return true;
            }

            return false;
        }
        #endregion
    }
}
