/*
 * Drops the EdmMetadata table only when Configuration.IsPre1_3Database is true. Down is empty, so
 * rolling back does not restore it.
 */
namespace CalneVo.Interview.Data.Service.EF.Migrations
{
    using System.Data.Entity.Migrations;
    
    public partial class InitialMigration : DbMigration
    {
        public override void Up()
        {
            if (Configuration.IsPre1_3Database)
            {
                DropTable("EdmMetadata");
            }
        }
        
        public override void Down()
        {
        }
    }
}
