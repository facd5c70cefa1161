/*
 * Adds a nullable text RecordingSerialNumber column to dbo.Recordings, but only when the table has
 * no AuthenticationCode column, the name RenameSerialNumber later gives this column. Down drops
 * the column without a check.
 */
namespace CalneVo.Interview.Data.Service.EF.Migrations
{
    using System.Data.Entity.Migrations;
    
    public partial class RecordingSerialNumber : DbMigration
    {
        public override void Up()
        {
            Sql(@"IF NOT EXISTS(SELECT 1 
                               FROM sys.Columns c INNER JOIN sys.Tables t on c.object_id = t.object_id 
                               WHERE c.Name = 'AuthenticationCode' AND t.Name = 'Recordings') 
                     BEGIN
                         ALTER TABLE [dbo].[Recordings] ADD [RecordingSerialNumber] [nvarchar](max)
                     END");
        }
        
        public override void Down()
        {
            DropColumn("dbo.Recordings", "RecordingSerialNumber");
        }
    }
}
