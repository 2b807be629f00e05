/*
 * Entity Framework migration that creates the LoggingEventEntities table, keyed by an identity
 * integer Id, to hold logged events; Down drops the table along with any rows it holds.
 */
namespace synchronizer.Db.Firebird.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class LoggingEvents : DbMigration
    {
        public override void Up()
        {
            // Only Message, Source and Detail accept nulls; Message and Detail are limited to 4000
            // characters and Source to 800.
            CreateTable(
                "dbo.LoggingEventEntities",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        Type = c.Int(nullable: false),
                        Message = c.String(maxLength: 4000),
                        TimeStamp = c.DateTime(nullable: false),
                        Time = c.DateTime(nullable: false),
                        ForwardedToEvents = c.Boolean(nullable: false),
                        Source = c.String(maxLength: 800),
                        Detail = c.String(maxLength: 4000),
                    })
                .PrimaryKey(t => t.Id);
            
        }
        
        public override void Down()
        {
            DropTable("dbo.LoggingEventEntities");
        }
    }
}
