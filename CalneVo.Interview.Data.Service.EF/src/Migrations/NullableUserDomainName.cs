/*
 * Makes dbo.Users.DomainName nullable. On SQL Server it also seeds a cleanup of users stored both
 * with and without a domain. Configuration.Seed calls the static Seed, which wraps the shared
 * context. SeedInternal reads local Windows accounts through WMI, gives one row per name and SID a
 * null domain, repoints four user-referencing columns at that row, and then deletes the rows that
 * still carry a domain. Repointing must come before the delete, or the deleted rows would still be
 * referenced.
 */
namespace CalneVo.Interview.Data.Service.EF.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    using Common.Logging;
    using CalneVo.Interview.Data.Service.EF.Contexts;
    using System.Management;
    
    public partial class NullableUserDomainName : DbMigration
    {
        private InterviewerDataContext context;

        public ILog Logger { get; set; }

        public NullableUserDomainName()
        {
        }

        public NullableUserDomainName(InterviewerDataContext context)
        {
            this.context = context;
            this.Logger = context.GetLogger();
        }

        public override void Up()
        {
            AlterColumn("dbo.Users", "DomainName", c => c.String(nullable: true, maxLength: 15));
        }
        
        /// <summary>
        /// Fills in null domains before restoring NOT NULL, because the column change fails while
        /// nulls remain; a null MachineName falls back to a dot.
        /// </summary>
        public override void Down()
        {
            // set the machine name as domain for all users that don't have one
            var sql = string.Format("update dbo.Users set DomainName = '{0}' where DomainName is null", Environment.MachineName ?? ".");
            this.Sql(sql);

            AlterColumn("dbo.Users", "DomainName", c => c.String(nullable: false, maxLength: 15));
        }

        private void LogInfo(object msg)
        {
            this.LogInfoFormat(msg.ToString());
        }

        private void LogInfoFormat(string fmt, params object[] args)
        {
            if (this.Logger != null)
            {
                this.Logger.InfoFormat(fmt, args);
            }
            else
            {
                Console.WriteLine(fmt, args);
            }
        }

        private void LogDebug(object msg)
        {
            this.LogDebugFormat(msg.ToString());
        }

        /// <summary>
        /// Same fallback as LogInfoFormat, at debug level.
        /// </summary>
        private void LogDebugFormat(string fmt, params object[] args)
        {
            if (Logger != null)
            {
                Logger.DebugFormat(fmt, args);
            }
            else
            {
                Console.WriteLine(fmt, args);
            }
        }


        public static void Seed(InterviewerDataContext context)
        {
            new NullableUserDomainName(context).Seed();
        }

        private void Seed()
        {
            SeedInternal(context);
        }

        private void SeedInternal(InterviewerDataContext context)
        {
            // Local Windows accounts (WMI) and T-SQL: SQL Server on Windows only.
            if (!MigrationInitializer.IsSqlServer(context)) return;
            // Flushes pending changes, including those from the previous seed step, before the raw
            // SQL runs.
            context.SaveChanges();

            // Selects the WMI accounts whose domain equals this machine's name, that is, the local
            // accounts.
            var userAccounts = new ManagementObjectSearcher(new SelectQuery("Win32_UserAccount", $"domain='{Environment.MachineName}'"));
            LogDebug("Ensuring that unique local users have user domain set to null");
            foreach(ManagementObject user in userAccounts.Get())
                CoalesceUser(user["Name"] as string, user["SID"] as string);
            LogDebug("Replacing any foreign keys referring to duplicate local users");
            // Repointing runs before the delete below, so these four columns no longer refer to
            // the rows it removes.
            ReplaceUserIdFKs("Recordings", "OwnerID");
            ReplaceUserIdFKs("Recordings", "RecordedByID");
            ReplaceUserIdFKs("MediaFiles", "CreatedByID");
            ReplaceUserIdFKs("Exports", "CreatedByID");

            LogDebug("Deleting any duplicate local users");
            // Removes each user row that has a domain and shares its name and SID with a
            // null-domain row; these are the same pairs used for repointing.
            var sql =
                @"delete from Users
                    where Id in
                        (select a.id as old
                         from users a
                         inner join
                            users b
                         on a.username = b.username and
                            a.sid = b.sid
                         where a.domainname is not null and
                               b.domainname is null)";

            context.Database.ExecuteSqlCommand(sql);
            context.SaveChanges();
        }

        /// <summary>
        /// Nulls the domain of the lowest-id row for this name and SID, but only when no row for
        /// the pair already has a null domain. For example, if rows 5 and 9 both carry a domain,
        /// row 5 is nulled; if row 9 were already null, nothing changes. The {0} and {1}
        /// placeholders become SQL parameters.
        /// </summary>
        private void CoalesceUser(string userName, string sidString)
        {
            var set_up = @" update users
                                set domainname = null
                            from users u
                            inner join
                                     (select min(id) as id
                                      from users 
                                      where username = {0} and sid = {1}
                                      having max(iif(domainname is null, 1, 0)) = 0) as found_user
                                  on u.id = found_user.id";
            context.Database.ExecuteSqlCommand(set_up, userName.Trim(), sidString.Trim());
        }

        /// <summary>
        /// Table and column names are inserted into the SQL text. The join maps each domain-bearing
        /// user id (old) to its null-domain twin's id (new), and rows with no twin are left
        /// untouched.
        /// </summary>
        private void ReplaceUserIdFKs(string tableName, string columnName)
        {
            var set_up = $@" update {tableName}
                                set {columnName} = oldnewusers.new
                            from {tableName} t
                            inner join
                                (select a.id as old, b.id as new
                                 from users a
                                 inner join
                                      users b
                                      on a.username = b.username and
                                         a.sid = b.sid
                                 where a.domainname is not null and
                                       b.domainname is null) as oldnewusers
                            on t.{columnName} = oldnewusers.old";
            context.Database.ExecuteSqlCommand(set_up);
        }
    }
}
