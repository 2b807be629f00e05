/*
 * Hands out Entity Framework contexts for the synchronizer, choosing the backend once when the
 * class is first used: Firebird when running in an Azure web app, else SQL Express when that is
 * configured, else SQL CE. The checks run in that order, so Azure wins if more than one applies.
 * The chosen constructor is kept as a factory delegate, so each GetContext call returns a new
 * context of that one kind.
 */
using FirebirdSql.Data.FirebirdClient;
using log4net;
using ZaldaLor.Synchronizer.Context;
using ZaldaLor.Synchronizer.Db.Firebird;
using ZaldaLor.Synchronizer.Db.SQLCE;
using ZaldaLor.Synchronizer.Db.SQLExpress;
using ZaldaLor.Synchronizer.Domain;

namespace ZaldaLor.Synchronizer.Db
{
    public class DbContextProvider
    {
        #region Fields
        private static readonly ContextFactory ContextFactoryMethod;
        private static readonly ILog Log;
        #endregion

        #region Constructors and Destructors
        static DbContextProvider()
        {
            Log = LogManager.GetLogger(typeof(DbContextProvider));

            if (SynchronizerEnvironment.IsRunningInAzureWebApp())
            {
                ContextFactoryMethod = () => new FirebirdContext();
                return;
            }

            if (SynchronizerEnvironment.isRunningUsingSqlExpress())
            {
                // An open connection from NaiveSqlCeConnectionPool is reused when there is one;
                // otherwise the parameterless constructor is used.
                ContextFactoryMethod = () => NaiveSqlCeConnectionPool.HasOpenConnection()
                    ? new SqlExpressContext(NaiveSqlCeConnectionPool.GetConnection())
                    : new SqlExpressContext();
                return;
            }

            ContextFactoryMethod = () => NaiveSqlCeConnectionPool.HasOpenConnection()
                ? new SqlCEContext(NaiveSqlCeConnectionPool.GetConnection())
                : new SqlCEContext();
        }
        #endregion

        #region Delegates
        private delegate SynchronizerDbContext ContextFactory();
        #endregion

        #region Interface Implementations
        public static SynchronizerDbContext GetContext()
        {
            return ContextFactoryMethod.Invoke();
        }
        #endregion
    }
}
