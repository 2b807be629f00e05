/*
 * Describes the columns of several tables for an Entity Framework 6 migration on Firebird. Each
 * method takes the ColumnBuilder it is given and returns a set of ColumnModel definitions in a
 * fixed positional order, with no names attached, so a column is identified only by its place in
 * the constructor call. The methods share no state and can be called in any order; building the
 * definitions does nothing to the database.
 */
namespace synchronizer.Db.Firebird.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    using System.Data.Entity.Migrations.Builders;
    using System.Data.Entity.Migrations.Infrastructure;
    using System.Data.Entity.Migrations.Model;
    
    public sealed partial class InitialCreate : DbMigration, IMigrationMetadata
    {
        private sealed partial class ColumnDefinitions
        {
            /// <summary>
            /// String columns here carry only a maxLength and no nullable argument, so their
            /// nullability is left unset, unlike the Guid, Long, Int and Boolean columns, which are
            /// all declared nullable: false. Each call on c produces its own ColumnModel, so two
            /// calls that look alike, such as the three maxLength 500 strings, still define
            /// separate columns.
            /// </summary>
            internal ColumnSet27<ColumnModel, ColumnModel, ColumnModel, ColumnModel, ColumnModel, ColumnModel, ColumnModel, ColumnModel, ColumnModel, ColumnModel, ColumnModel, ColumnModel, ColumnModel, ColumnModel, ColumnModel, ColumnModel, ColumnModel, ColumnModel, ColumnModel, ColumnModel, ColumnModel, ColumnModel, ColumnModel, ColumnModel, ColumnModel, ColumnModel, ColumnModel, ColumnModel> BuildWideColumns(ColumnBuilder c)
            {
                // The first and last arguments are both non-nullable Guids. The DateTime() near
                // the end passes no arguments, so it is left unset, unlike the earlier
                // DateTime(nullable: false). Moving any argument shifts every later column into a
                // different slot.
                return new ColumnSet27<ColumnModel, ColumnModel, ColumnModel, ColumnModel, ColumnModel, ColumnModel, ColumnModel, ColumnModel, ColumnModel, ColumnModel, ColumnModel, ColumnModel, ColumnModel, ColumnModel, ColumnModel, ColumnModel, ColumnModel, ColumnModel, ColumnModel, ColumnModel, ColumnModel, ColumnModel, ColumnModel, ColumnModel, ColumnModel, ColumnModel, ColumnModel, ColumnModel>(
                    c.Guid(nullable: false),
                    c.String(maxLength: 2000),
                    c.String(maxLength: 256),
                    c.String(maxLength: 500),
                    c.String(maxLength: 500),
                    c.String(maxLength: 500),
                    c.String(maxLength: 260),
                    c.String(maxLength: 10),
                    c.Long(nullable: false),
                    c.Long(nullable: false),
                    c.Long(nullable: false),
                    c.Long(nullable: false),
                    c.Long(nullable: false),
                    c.DateTime(nullable: false),
                    c.Int(nullable: false),
                    c.Int(nullable: false),
                    c.Boolean(nullable: false),
                    c.Boolean(nullable: false),
                    c.Boolean(nullable: false),
                    c.String(maxLength: 40),
                    c.String(maxLength: 200),
                    c.String(maxLength: 500),
                    c.String(maxLength: 40),
                    c.String(maxLength: 4000),
                    c.String(maxLength: 40),
                    c.DateTime(),
                    c.Boolean(nullable: false),
                    c.Guid(nullable: false));
            }
            
            /// <summary>
            /// Starts with an identity Int, whose value the database assigns on insert, and ends
            /// with a non-nullable Guid.
            /// </summary>
            internal ColumnSetWithGuid<ColumnModel, ColumnModel, ColumnModel, ColumnModel, ColumnModel> BuildKeyColumns(ColumnBuilder c)
            {
                return new ColumnSetWithGuid<ColumnModel, ColumnModel, ColumnModel, ColumnModel, ColumnModel>(
                    c.Int(nullable: false, identity: true),
                    c.String(maxLength: 4000),
                    c.Boolean(nullable: false),
                    c.Boolean(nullable: false),
                    c.Guid(nullable: false));
            }
            
            /// <summary>
            /// Only the Guid is declared non-nullable; the two string lengths, 2000 then 4000, fix
            /// which slot holds which column.
            /// </summary>
            internal ColumnSetTriple<ColumnModel, ColumnModel, ColumnModel> BuildGuidColumns(ColumnBuilder c)
            {
                return new ColumnSetTriple<ColumnModel, ColumnModel, ColumnModel>(
                    c.Guid(nullable: false),
                    c.String(maxLength: 2000),
                    c.String(maxLength: 4000));
            }
            
            /// <summary>
            /// Like BuildKeyColumns, starts with an identity Int and ends with a non-nullable Guid.
            /// The string lengths run 255, 500, 2000, 2000, 500, 255, 500, 10, and the order has to
            /// be kept exactly.
            /// </summary>
            internal ColumnSet13<ColumnModel, ColumnModel, ColumnModel, ColumnModel, ColumnModel, ColumnModel, ColumnModel, ColumnModel, ColumnModel, ColumnModel, ColumnModel, ColumnModel, ColumnModel> BuildAuditColumns(ColumnBuilder c)
            {
                return new ColumnSet13<ColumnModel, ColumnModel, ColumnModel, ColumnModel, ColumnModel, ColumnModel, ColumnModel, ColumnModel, ColumnModel, ColumnModel, ColumnModel, ColumnModel, ColumnModel>(
                    c.Int(nullable: false, identity: true),
                    c.String(maxLength: 255),
                    c.String(maxLength: 500),
                    c.String(maxLength: 2000),
                    c.String(maxLength: 2000),
                    c.String(maxLength: 500),
                    c.String(maxLength: 255),
                    c.String(maxLength: 500),
                    c.String(maxLength: 10),
                    c.Int(nullable: false),
                    c.Int(nullable: false),
                    c.Boolean(nullable: false),
                    c.Guid(nullable: false));
            }
            
            /// <summary>
            /// Starts with an identity Int and ends with a plain non-nullable Int, not a Guid. The
            /// two 4000-length strings match in type and length, so only their position tells them
            /// apart.
            /// </summary>
            internal ColumnSetWithInt<ColumnModel, ColumnModel, ColumnModel, ColumnModel, ColumnModel> BuildStatusColumns(ColumnBuilder c)
            {
                return new ColumnSetWithInt<ColumnModel, ColumnModel, ColumnModel, ColumnModel, ColumnModel>(
                    c.Int(nullable: false, identity: true),
                    c.String(maxLength: 4000),
                    c.String(maxLength: 4000),
                    c.Boolean(nullable: false),
                    c.Int(nullable: false));
            }
        }
    }
}
