// Stands in for the migration SQL generator of the SQL CE EF6 provider (EntityFramework.SqlServerCompact, not served,
// Windows only): the local-file database of SqlCEContext is a SQLite file here, and System.Data.SQLite.EF6 brings no
// migration SQL generator. This one turns EF's migration operations into SQLite DDL so that EF's automatic migration
// can create (and extend) the schema of the current model.
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Infrastructure.DependencyResolution;
using System.Data.Entity.Migrations.Model;
using System.Data.Entity.Migrations.Sql;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SqlCe.Stub
{
    public class SqliteMigrationSqlGenerator : MigrationSqlGenerator
    {
        public const string ProviderInvariantName = "System.Data.SQLite";

        private string _token;
        private List<MigrationStatement> _statements;

        public override IEnumerable<MigrationStatement> Generate(IEnumerable<MigrationOperation> migrationOperations, string providerManifestToken)
        {
            _token = providerManifestToken;
            _statements = new List<MigrationStatement>();
            ProviderManifest = Services().GetProviderManifest(providerManifestToken);
            var operations = migrationOperations.ToList();
            // SQLite cannot add a foreign key to an existing table: the keys of a new table go into its CREATE TABLE.
            var inlined = new HashSet<AddForeignKeyOperation>();
            foreach (var operation in operations)
            {
                switch (operation)
                {
                    case CreateTableOperation create:
                        var keys = operations.OfType<AddForeignKeyOperation>().Where(k => k.DependentTable == create.Name).ToList();
                        inlined.UnionWith(keys);
                        Add(CreateTable(create, keys));
                        break;
                    case AddForeignKeyOperation key when inlined.Contains(key):
                        break;
                    case CreateIndexOperation index:
                        Add(string.Format("CREATE {0}INDEX {1} ON {2} ({3})", index.IsUnique ? "UNIQUE " : "",
                            Quote(IndexName(index.Table, index.Name)), Quote(Name(index.Table)), string.Join(", ", index.Columns.Select(Quote))));
                        break;
                    case DropIndexOperation drop:
                        Add("DROP INDEX " + Quote(IndexName(drop.Table, drop.Name)));
                        break;
                    case AddColumnOperation add:
                        Add(string.Format("ALTER TABLE {0} ADD COLUMN {1}", Quote(Name(add.Table)), Column(add.Column, false, true)));
                        break;
                    case DropColumnOperation drop:
                        Add(string.Format("ALTER TABLE {0} DROP COLUMN {1}", Quote(Name(drop.Table)), Quote(drop.Name)));
                        break;
                    case RenameColumnOperation rename:
                        Add(string.Format("ALTER TABLE {0} RENAME COLUMN {1} TO {2}", Quote(Name(rename.Table)), Quote(rename.Name), Quote(rename.NewName)));
                        break;
                    case RenameTableOperation rename:
                        Add(string.Format("ALTER TABLE {0} RENAME TO {1}", Quote(Name(rename.Name)), Quote(Name(rename.NewName))));
                        break;
                    case DropTableOperation drop:
                        Add("DROP TABLE " + Quote(Name(drop.Name)));
                        break;
                    case AlterColumnOperation _:
                        // SQLite enforces neither lengths nor declared types, and cannot alter a column: the column stays.
                        break;
                    case DropForeignKeyOperation _:
                        // Foreign keys live inside their table in SQLite; they go with the table or column they belong to.
                        break;
                    case SqlOperation sql:
                        Add(sql.Sql, sql.SuppressTransaction);
                        break;
                    case HistoryOperation history:
                        foreach (var command in history.CommandTrees)
                            Add(HistoryCommand(command));
                        break;
                    default:
                        throw new NotSupportedException("SQLite migrations do not support " + operation.GetType().Name
                                                        + "; the model changed in a way that needs the table rebuilt by hand.");
                }
            }
            return _statements;
        }

        private static DbProviderServices Services()
        {
            return DbConfiguration.DependencyResolver.GetService<DbProviderServices>(ProviderInvariantName);
        }

        private void Add(string sql, bool suppressTransaction = false)
        {
            _statements.Add(new MigrationStatement { Sql = sql, SuppressTransaction = suppressTransaction });
        }

        private string CreateTable(CreateTableOperation create, IEnumerable<AddForeignKeyOperation> keys)
        {
            var key = create.PrimaryKey?.Columns ?? new List<string>();
            // SQLite numbers a row itself only in an INTEGER PRIMARY KEY column, which must then be the only key column.
            var rowId = key.Count == 1 && create.Columns.Any(c => c.Name == key[0] && c.IsIdentity && IsInteger(c)) ? key[0] : null;
            var parts = create.Columns.Select(c => c.Name == rowId ? Quote(c.Name) + " INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL" : Column(c, true, false)).ToList();
            if (rowId == null && key.Count > 0)
                parts.Add("PRIMARY KEY (" + string.Join(", ", key.Select(Quote)) + ")");
            foreach (var fk in keys)
                parts.Add(string.Format("FOREIGN KEY ({0}) REFERENCES {1} ({2}){3}", string.Join(", ", fk.DependentColumns.Select(Quote)),
                    Quote(Name(fk.PrincipalTable)), string.Join(", ", fk.PrincipalColumns.Select(Quote)), fk.CascadeDelete ? " ON DELETE CASCADE" : ""));
            return "CREATE TABLE " + Quote(Name(create.Name)) + " (\n  " + string.Join(",\n  ", parts) + "\n)";
        }

        private string Column(ColumnModel column, bool inTable, bool adding)
        {
            var sql = new StringBuilder(Quote(column.Name)).Append(' ').Append(StoreType(column));
            if (column.Type == PrimitiveTypeKind.String)
                sql.Append(" COLLATE NOCASE"); // the SQL CE database compared text without regard to case
            if (column.IsNullable == false)
                sql.Append(" NOT NULL");
            if (column.DefaultValue != null)
                sql.Append(" DEFAULT ").Append(Literal(column.DefaultValue));
            else if (!string.IsNullOrWhiteSpace(column.DefaultValueSql))
                sql.Append(" DEFAULT (").Append(column.DefaultValueSql).Append(')');
            else if (adding && column.IsNullable == false)
                sql.Append(" DEFAULT ").Append(Literal(column.ClrDefaultValue)); // SQLite adds a NOT NULL column only with a default
            return sql.ToString();
        }

        private string StoreType(ColumnModel column)
        {
            if (!string.IsNullOrWhiteSpace(column.StoreType))
                return column.StoreType;
            var name = ProviderManifest.GetStoreType(column.TypeUsage).EdmType.Name;
            return column.MaxLength != null && column.MaxLength < int.MaxValue ? name + "(" + column.MaxLength + ")" : name;
        }

        private static bool IsInteger(ColumnModel column)
        {
            return column.Type == PrimitiveTypeKind.Int32 || column.Type == PrimitiveTypeKind.Int64 || column.Type == PrimitiveTypeKind.Int16;
        }

        private string HistoryCommand(DbModificationCommandTree tree)
        {
            // The migration history rows are written as text statements; EF's own values (ids, model blob) go in as literals.
            using (var command = Services().CreateCommandDefinition(ProviderManifest, tree).CreateCommand())
            {
                var sql = command.CommandText;
                foreach (var parameter in command.Parameters.Cast<System.Data.Common.DbParameter>().OrderByDescending(p => p.ParameterName.Length))
                {
                    var name = parameter.ParameterName.StartsWith("@") ? parameter.ParameterName : "@" + parameter.ParameterName;
                    sql = sql.Replace(name, Literal(parameter.Value));
                }
                return sql;
            }
        }

        private static string Literal(object value)
        {
            switch (value)
            {
                case null:
                case DBNull _:
                    return "NULL";
                case string s:
                    return "'" + s.Replace("'", "''") + "'";
                case byte[] bytes:
                    return "X'" + BitConverter.ToString(bytes).Replace("-", "") + "'";
                case bool b:
                    return b ? "1" : "0";
                case Guid g:
                    return "'" + g.ToString() + "'";
                case DateTime d:
                    return "'" + d.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture) + "'";
                case Enum e:
                    return Convert.ToInt64(e, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
                case IFormattable f:
                    return f.ToString(null, CultureInfo.InvariantCulture);
                default:
                    return "'" + value.ToString().Replace("'", "''") + "'";
            }
        }

        // "dbo.SyncProfiles" -> "SyncProfiles": SQLite has no schemas.
        private static string Name(string name)
        {
            var dot = name.IndexOf('.');
            return dot < 0 ? name : name.Substring(dot + 1);
        }

        // Index names are per database in SQLite, not per table as in SQL CE; EF names its key indexes per column.
        private static string IndexName(string table, string index)
        {
            return Name(table) + "_" + index;
        }

        private static string Quote(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }
    }
}
