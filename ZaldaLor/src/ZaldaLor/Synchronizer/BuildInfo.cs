using System;
using System.CodeDom.Compiler;
using System.Globalization;

namespace ZaldaLor.Synchronizer
{
    [GeneratedCode("Cake", "0.36.0")]
    public static class BuildInfo
    {
        public static string Version => "11.1.1";
        public static string OnDemandDeploymentUrl => System.Configuration.ConfigurationManager.AppSettings["onDemandDeploymentUrl"] ?? "https://ondemand-production.example/tfs4jiraod";
        public static string BuildNumber => "241204-1528";
        public static DateTime BuildDate => DateTime.ParseExact("04-12-2024", "dd-MM-yyyy", CultureInfo.InvariantCulture);
    }
}
