/*
 * Adds a rowversion column to dbo.Recordings, which SQL Server sets and updates on each row write;
 * Down drops it.
 */
namespace CalneVo.Interview.Data.Service.EF.Migrations
{
    using System.Data.Entity.Migrations;
    
    public partial class RecordingRowVersion : DbMigration
    {
        public override void Up()
        {
            AddColumn("dbo.Recordings", "RowVersion", c => c.Binary(nullable: false, fixedLength: true, timestamp: true, storeType: "rowversion"));
        }
        
        public override void Down()
        {
            DropColumn("dbo.Recordings", "RowVersion");
        }
    }
}
