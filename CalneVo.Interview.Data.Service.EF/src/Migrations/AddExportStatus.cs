/*
 * Adds a non-null integer Status column to dbo.Exports, giving existing rows 0; Down drops the
 * column again.
 */
namespace CalneVo.Interview.Data.Service.EF.Migrations
{
    using System.Data.Entity.Migrations;
    
    public partial class AddExportStatus : DbMigration
    {
        public override void Up()
        {
            AddColumn("dbo.Exports", "Status", c => c.Int(nullable: false, defaultValue: 0));
        }
        
        public override void Down()
        {
            DropColumn("dbo.Exports", "Status");
        }
    }
}
