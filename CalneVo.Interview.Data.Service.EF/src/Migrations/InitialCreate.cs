/*
 * Builds the first schema, dbo.Recordings and dbo.Bookmarks, with each bookmark tied to one
 * recording. When Configuration.CreateInitialTables is false, Up does nothing. Down removes the
 * link between the tables, then both tables.
 */
namespace CalneVo.Interview.Data.Service.EF.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class InitialCreate : DbMigration
    {
        public override void Up()
        {
            if (!Configuration.CreateInitialTables)
            {
              return;
            }

            // The key is the pair (BookmarkID, RecordingID), and cascadeDelete makes deleting a
            // recording also delete its bookmarks. The index on RecordingID backs that foreign
            // key.
            CreateTable(
                "dbo.Bookmarks",
                c => new
                    {
                        BookmarkID = c.Int(nullable: false, identity: true),
                        RecordingID = c.Int(nullable: false),
                        Timestamp = c.Long(nullable: false),
                        Annotation = c.String(),
                    })
                .PrimaryKey(t => new { t.BookmarkID, t.RecordingID })
                .ForeignKey("dbo.Recordings", t => t.RecordingID, cascadeDelete: true)
                .Index(t => t.RecordingID);
            
            // Description is the only required string, and StartTime is the only nullable number,
            // while FlagTime and LengthInSeconds must always be set.
            CreateTable(
                "dbo.Recordings",
                c => new
                    {
                        RecordingID = c.Int(nullable: false, identity: true),
                        Name = c.String(),
                        FlagTime = c.DateTime(nullable: false),
                        StartTime = c.Long(),
                        Description = c.String(nullable: false),
                        Location = c.String(),
                        AnnotationData = c.String(),
                        Tag = c.String(),
                        Folder = c.String(),
                        LengthInSeconds = c.Int(nullable: false),
                    })
                .PrimaryKey(t => t.RecordingID);
            
        }
        
        public override void Down()
        {
            // The foreign key and its index go first, so dbo.Recordings can be dropped while
            // dbo.Bookmarks still exists.
            DropForeignKey("dbo.Bookmarks", "RecordingID", "dbo.Recordings");
            DropIndex("dbo.Bookmarks", new[] { "RecordingID" });
            DropTable("dbo.Recordings");
            DropTable("dbo.Bookmarks");
        }
    }
}
