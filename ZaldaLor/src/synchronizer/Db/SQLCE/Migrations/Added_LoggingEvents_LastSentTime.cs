/*
 * Adds a nullable LastSentTimeUtc timestamp to LoggingEventEntities; Down removes it again.
 */
using System;
using System.CodeDom.Compiler;
using System.Data.Entity.Migrations;
using System.Resources;
using System.Runtime.CompilerServices;

namespace synchronizer.Db.SQLCE.Migrations
{
    public sealed partial class Added_LoggingEvents_LastSentTime : DbMigration
    {
        public override void Up()
        {
            // c.DateTime() with no nullable argument leaves the column nullable, so existing rows
            // start with NULL.
            AddColumn("dbo.LoggingEventEntities", "LastSentTimeUtc", c => c.DateTime());
        }
        
        public override void Down()
        {
            DropColumn("dbo.LoggingEventEntities", "LastSentTimeUtc");
        }
    }
}
