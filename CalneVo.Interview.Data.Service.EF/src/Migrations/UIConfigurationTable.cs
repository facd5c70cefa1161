/*
 * Creates dbo.UIConfiguration, with an identity key and a required DeletePassword text, only if no
 * table of that name exists. Down drops it without such a check.
 */
namespace CalneVo.Interview.Data.Service.EF.Migrations
{
    using System.Data.Entity.Migrations;
    
    public partial class UIConfigurationTable : DbMigration
    {
        public override void Up()
        {
            // The test matches on table name alone in any schema, so a UIConfiguration table
            // outside dbo also skips creation.
            Sql(@"IF NOT EXISTS(SELECT 1 FROM sys.Tables t where t.Name = 'UIConfiguration')
                  BEGIN
                     CREATE TABLE [dbo].[UIConfiguration] ( 
                        [UIConfigurationID] [int] NOT NULL IDENTITY,
                        [DeletePassword] [nvarchar](max) NOT NULL,
                     CONSTRAINT [PK_dbo.UIConfiguration] PRIMARY KEY ([UIConfigurationID]))
                  END");
        }
        
        public override void Down()
        {
            DropTable("dbo.UIConfiguration");
        }
    }
}
