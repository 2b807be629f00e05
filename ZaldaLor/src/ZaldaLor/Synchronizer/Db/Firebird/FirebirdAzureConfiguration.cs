/*
 * Makes Entity Framework use FirebirdAzureExecutionStrategy for every operation on the Firebird
 * provider, for contexts such as FirebirdContext that name this configuration.
 */
using System.Data.Entity;
using System.Data.Entity.Infrastructure;

namespace ZaldaLor.Synchronizer.Db.Firebird
{
    public class FirebirdAzureConfiguration : DbConfiguration
    {
        #region Constructors and Destructors
        public FirebirdAzureConfiguration()
        {
            SetExecutionStrategy("FirebirdSql.Data.FirebirdClient", () => new FirebirdAzureExecutionStrategy());
        }
        #endregion
    }
}
