using System.Data.Common;
using System.Data.Entity;
using System.Reflection;
using System.Web.Util;
using ZaldaLor.Synchronizer.Context;

namespace Synchronizer.Tests
{
    /// <summary>
    /// The test host's configuration (App.config) as the web host has it in Web.config. Under Mono, System.Web swaps the
    /// configuration system for the web one when it first looks at its own settings (the HTML encoder's, or
    /// WebConfigurationManager as TfsService uses it), and outside a web host that one has none of App.config's settings.
    /// So, when the test assembly loads: the encoder is set (it then reads no settings), and the database registration
    /// is read into EF, the ADO.NET provider table and the program's environment flags, which keep what they read.
    /// </summary>
    internal static class TestHostConfiguration
    {
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Load()
        {
            HttpEncoder.Current = new HttpEncoder();
            typeof(DbContext).Assembly.GetType("System.Data.Entity.Internal.AppConfig", true)
                .GetProperty("DefaultInstance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).GetValue(null);
            DbProviderFactories.GetFactoryClasses();
            SynchronizerEnvironment.isRunningUsingSqlCe();
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(ZaldaLor.Synchronizer.Db.DbContextProvider).TypeHandle);
            DbConfiguration.DependencyResolver.GetService(typeof(System.Data.Entity.Infrastructure.IDbConnectionFactory), null);
        }
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>Marks the module initializer (the attribute is not part of .NET Framework 4.8).</summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}
