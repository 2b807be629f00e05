/*
 * Adds no settings of its own; SqlExpressContext names it through its DbConfigurationType
 * attribute.
 */
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using log4net;
using ZaldaLor.Synchronizer.Db.SQLExpress.Migrations;

namespace ZaldaLor.Synchronizer.Db.SQLExpress
{
    public class SqlExpressConfiguration : DbConfiguration
    {
    }
}
