using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Runtime.CompilerServices;
using ZaldaLor.Synchronizer.Db;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

namespace Synchronizer.Tests
{
    /// <summary>
    /// The test host reads its database registration (App.config) before any test runs, as the web host reads
    /// Web.config at its start: under Mono the first use of System.Web's configuration (WebConfigurationManager, by
    /// the program's TFS and feature code) replaces the configuration system with one that no longer sees the test
    /// assembly's configuration file.
    /// </summary>
    internal static class TestHostConfiguration
    {
        [ModuleInitializer]
        internal static void ReadDatabaseRegistration()
        {
            RuntimeHelpers.RunClassConstructor(typeof(DbContextProvider).TypeHandle);
            DbConfiguration.DependencyResolver.GetService(typeof(IDbConnectionFactory), null);
            System.Data.Common.DbProviderFactories.GetFactory("System.Data.SQLite");
        }
    }
}
