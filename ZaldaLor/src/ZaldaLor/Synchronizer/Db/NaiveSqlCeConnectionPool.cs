/*
 * Returns an IDisposable for the caller to dispose when done: outside an Azure web app it comes
 * from NaiveSqlCeConnectionPool.CreateManualConnection, and inside one it is a DoNothing whose
 * Dispose has no effect.
 */
using ZaldaLor.Synchronizer.Context;
using ZaldaLor.Synchronizer.Domain;

namespace ZaldaLor.Synchronizer.Db
{
    using System;
    using System.Data.Entity;
    using System.Data.Entity.Core.EntityClient;

    public class DbConnectionPool
    {
        public static IDisposable CreateManualConnection()
        {
            if (!SynchronizerEnvironment.IsRunningInAzureWebApp())
            {
                return NaiveSqlCeConnectionPool.CreateManualConnection();
            }
            else
            {
                return new DoNothing();
            }
        }
    }

    internal class DoNothing : IDisposable
    {
        public void Dispose()
        {

        }
    }
}
