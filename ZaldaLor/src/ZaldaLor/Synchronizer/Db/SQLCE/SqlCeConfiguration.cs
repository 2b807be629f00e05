/*
 * Empty DbConfiguration that SqlCEContext selects through its DbConfigurationType attribute.
 */
using System.Data.Entity;

namespace ZaldaLor.Synchronizer.Db.SQLCE
{
    public class SqlCeConfiguration : DbConfiguration
    {
        public SqlCeConfiguration()
        {
        }
    }
}
