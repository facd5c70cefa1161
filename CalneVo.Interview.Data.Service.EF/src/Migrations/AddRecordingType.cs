/*
 * Adds two columns to dbo.Recordings: a required integer recording type and a nullable text
 * OriginalRecording. Both are skipped when the type column already exists, and Down removes both.
 */
namespace CalneVo.Interview.Data.Service.EF.Migrations
{
    using System.Data.Entity.Migrations;
    
    public partial class AddRecordingType : DbMigration
    {
        public override void Up()
        {
            // DEFAULT 0 lets the NOT NULL column be added to a table that already holds rows, so
            // existing recordings get type 0.
            Sql(@"IF NOT EXISTS(SELECT 1 
                               FROM sys.Columns c INNER JOIN sys.Tables t on c.object_id = t.object_id 
                               WHERE c.Name = 'RecordingType_RecordingTypeValue' AND t.Name = 'Recordings') 
                     BEGIN
                       ALTER TABLE [dbo].[Recordings] ADD [RecordingType_RecordingTypeValue] [int] NOT NULL DEFAULT 0
                       ALTER TABLE [dbo].[Recordings] ADD [OriginalRecording] [nvarchar](max)
                     END");
        }
        
        public override void Down()
        {
            DropColumn("dbo.Recordings", "OriginalRecording");
            DropColumn("dbo.Recordings", "RecordingType_RecordingTypeValue");
        }
    }
}
