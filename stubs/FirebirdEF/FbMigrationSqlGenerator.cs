// Stands in for EntityFramework.Firebird's migration SQL generator (the Firebird EF6 provider is not served): it writes
// Firebird DDL for the operation the project's generator refines (adding a column); any other operation is refused,
// since no Firebird EF provider exists here to run the rest of a migration.
using System;
using System.Collections.Generic;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Migrations.Model;
using System.Data.Entity.Migrations.Sql;
using System.Globalization;
using System.Linq;

namespace EntityFramework.Firebird
{
    public interface IFbMigrationSqlGeneratorBehavior
    {
    }

    public class FbMigrationSqlGenerator : MigrationSqlGenerator
    {
        /// <summary>
        /// The behavior argument is dropped here, while the library's generator keeps it and uses
        /// it when writing its DDL.
        /// </summary>
        public FbMigrationSqlGenerator(IFbMigrationSqlGeneratorBehavior behavior = null)
        {
        }

        public override IEnumerable<MigrationStatement> Generate(IEnumerable<MigrationOperation> migrationOperations, string providerManifestToken)
        {
            return migrationOperations.SelectMany(operation => operation is AddColumnOperation add
                ? Generate(add)
                : throw new NotSupportedException("The Firebird EF provider is not available: cannot generate " + operation.GetType().Name + "."));
        }

        protected virtual IEnumerable<MigrationStatement> Generate(AddColumnOperation operation)
        {
            var column = operation.Column;
            var sql = string.Format("ALTER TABLE {0} ADD {1} {2}", Quote(operation.Table), Quote(column.Name), ColumnType(column));
            if (column.DefaultValue != null)
                sql += " DEFAULT " + Literal(column.DefaultValue, column);
            else if (!string.IsNullOrWhiteSpace(column.DefaultValueSql))
                sql += " DEFAULT " + column.DefaultValueSql;
            if (column.IsNullable == false)
                sql += " NOT NULL";
            yield return Statement(sql);
        }

        protected MigrationStatement Statement(string sql, bool suppressTransaction = false)
        {
            return new MigrationStatement { Sql = sql, SuppressTransaction = suppressTransaction, BatchTerminator = ";" };
        }

        private static string ColumnType(ColumnModel column)
        {
            switch (column.Type)
            {
                case PrimitiveTypeKind.String: return "VARCHAR(" + (column.MaxLength ?? 4000) + ")";
                case PrimitiveTypeKind.Boolean: return "SMALLINT";
                case PrimitiveTypeKind.Int16: return "SMALLINT";
                case PrimitiveTypeKind.Int32: return "INTEGER";
                case PrimitiveTypeKind.Int64: return "BIGINT";
                case PrimitiveTypeKind.Guid: return "CHAR(16) CHARACTER SET OCTETS";
                case PrimitiveTypeKind.DateTime: return "TIMESTAMP";
                case PrimitiveTypeKind.Double: return "DOUBLE PRECISION";
                case PrimitiveTypeKind.Decimal: return "DECIMAL(" + (column.Precision ?? 18) + "," + (column.Scale ?? 2) + ")";
                case PrimitiveTypeKind.Binary: return "BLOB SUB_TYPE BINARY";
                default: throw new NotSupportedException("No Firebird type for " + column.Type + ".");
            }
        }

        // Defaults are written as casts, the form the project's generator takes apart.
        private static string Literal(object value, ColumnModel column)
        {
            switch (value)
            {
                case string s: return "CAST('" + s.Replace("'", "''") + "' AS " + ColumnType(column) + ")";
                case bool b: return "CAST(" + (b ? 1 : 0) + " AS SMALLINT)";
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return "'" + value + "'";
            }
        }

        private static string Quote(string name)
        {
            return "\"" + (name.StartsWith("dbo.") ? name.Substring(4) : name) + "\"";
        }
    }
}
