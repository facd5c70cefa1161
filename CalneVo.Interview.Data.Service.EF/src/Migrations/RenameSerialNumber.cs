/*
 * Renames dbo.Recordings.RecordingSerialNumber to AuthenticationCode when that column exists and
 * otherwise does nothing. Down renames it back.
 */
namespace CalneVo.Interview.Data.Service.EF.Migrations
{
    using System.Data.Entity.Migrations;
    
    public partial class RenameSerialNumber : DbMigration
    {
        public override void Up()
        {
            // The 'COLUMN' argument tells sp_rename that the first name is a column of Recordings
            // rather than a table.
            Sql(@"IF EXISTS(SELECT 1 
                               FROM sys.Columns c INNER JOIN sys.Tables t on c.object_id = t.object_id 
                               WHERE c.Name = 'RecordingSerialNumber' AND t.Name = 'Recordings') 
                     BEGIN
                         EXEC sp_rename 'Recordings.RecordingSerialNumber', 'AuthenticationCode', 'COLUMN'
                     END");
        }
        
        public override void Down()
        {
            // Unlike Up, this rename has no existence check.
            RenameColumn("dbo.Recordings", "AuthenticationCode", "RecordingSerialNumber");
        }
    }
}
