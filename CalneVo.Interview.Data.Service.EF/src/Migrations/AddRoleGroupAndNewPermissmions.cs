/*
 * Adds nullable GroupName and GroupDomain columns to dbo.Roles, and seeds three recording
 * permissions, their role links and role group names. Configuration.Seed calls the static Seed,
 * which wraps the shared context in a new instance and runs SeedInternal. That step is skipped
 * once DeleteAnyRecording exists, so repeated seeding adds nothing. New permissions take
 * successive doubled bit values above the current maximum. The role links and group names set
 * after the second save stay pending and are written by the later SaveChanges calls made during
 * Configuration.Seed.
 */
namespace CalneVo.Interview.Data.Service.EF.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    using System.Collections.Generic;
    using System.Linq;
    using Common.Logging;
    using CalneVo.Interview.Data.Entities.Service.Net45.Models;
    using CalneVo.Interview.Data.Service.EF.Contexts;
    
    public partial class AddRoleGroupAndNewPermissmions : DbMigration
    {
        private InterviewerDataContext context;

        public ILog Logger { get; set; }

        /// <summary>
        /// The migrations pipeline creates migrations through this constructor, so context and
        /// Logger stay null here and logging falls back to the console.
        /// </summary>
        public AddRoleGroupAndNewPermissmions()
        {
        }

        /// <summary>
        /// Called only by the static Seed; it binds the shared context and takes its logger.
        /// </summary>
        public AddRoleGroupAndNewPermissmions(InterviewerDataContext context)
        {
            this.context = context;
            this.Logger = context.GetLogger();
        }
        public override void Up()
        {
            AddColumn("dbo.Roles", "GroupName", c => c.String(nullable:true));
            AddColumn("dbo.Roles", "GroupDomain", c => c.String(nullable:true));
        }
        
        /// <summary>
        /// Link rows in RolePermissions are deleted before the permissions they point to, so no
        /// link is left referring to a removed permission; the role columns are dropped last.
        /// </summary>
        public override void Down()
        {
            var sql = string.Format(
                                @"delete
                                    from RolePermissions
                                    where Permission_Id in (select id from Permissions where name in ('{0}','{1}','{2}'))",
                                    "StartStopWebRecording",
                                    "PlayRecording",
                                    "DeleteAnyRecording");
                this.Sql(sql);

                sql = string.Format(
                                @"delete from Permissions where name in ('{0}', '{1}', '{2}')",
                                    "StartStopWebRecording",
                                    "PlayRecording",
                                    "DeleteAnyRecording");
                this.Sql(sql);

                this.DropColumn("dbo.Roles", "GroupDomain");
                this.DropColumn("dbo.Roles", "GroupName");
        }

        private void LogInfo(object msg)
        {
            this.LogInfoFormat(msg.ToString());
        }

        /// <summary>
        /// Writes through Logger when one is set, otherwise to Console with the same format string
        /// and arguments.
        /// </summary>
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

        public static void Seed(InterviewerDataContext context)
        {
            new AddRoleGroupAndNewPermissmions(context).Seed();
        }

        private void Seed()
        {
            SeedInternal(context);
        }

        private void SeedInternal(InterviewerDataContext context)
        {
            // Flushes changes from earlier seeding so that the queries below, which read the
            // database, see them.
            context.SaveChanges();

            // Run-once guard: DeleteAnyRecording is the last of the three permissions added, so
            // its presence means this block has already run.
            if (context.Permissions.Where(p => p.Name == "DeleteAnyRecording").FirstOrDefault() == null)
            {
                LogInfoFormat("Seeding data for migration '{0}'", GetType().Name);

                LogInfo("Adding new permissions to Permissions table");
                // Shifts the largest existing Value left one bit. For example, a maximum of 64
                // gives 128, 256 and 512 to the three names in order. An empty Permissions table
                // makes Max throw.
                int nextPermValue = context.Permissions.Max(p => p.Value) << 1;
                new List<string>
                {
                    "StartStopWebRecording",
                    "PlayRecording",
                    "DeleteAnyRecording"
                }.ForEach(permissionName =>
                {
                    LogInfoFormat("Adding Permission: {0}:{1}", permissionName, nextPermValue);
                    context.Permissions.Add(new Permission { Name = permissionName, Value = nextPermValue });
                    nextPermValue = nextPermValue << 1;
                });
                // Saves so that the new permissions can be queried back below.
                context.SaveChanges();

                var permissionNamesList = new List<string>
                {
                    "StartStopWebRecording",
                    "PlayRecording"
                };
                var permissionNameListStr = string.Join(",", permissionNamesList);
                // Only the two playback permissions go to both default roles; DeleteAnyRecording
                // is given to Administrator alone further down.
                var perms = context.Permissions
                    .Where(p => permissionNamesList.Contains(p.Name))
                    .ToList();

                var defaultRoleNames = new List<string>
                {
                    "Interviewer",
                    "Administrator"
                };
                context.Roles
                    .Where(r => defaultRoleNames.Contains(r.Name))
                    .ToList()
                    .ForEach(r =>
                    {
                        LogInfoFormat("Updating {0} role with permissions: {1}", r.Name, permissionNameListStr);
                        // Adding the role to each permission's Roles collection creates the
                        // permission-role links, which are saved later.
                        perms.ForEach(p => p.Roles.Add(r));
                    });

                var adminRole = context.Roles.Where(r => r.Name == "Administrator").FirstOrDefault();
                if (adminRole != null)
                {
                    LogInfoFormat("Updating {0} role with permissions: {1}", adminRole.Name, "DeleteAnyRecording");

                    // First finds a row here because this permission was saved above.
                    context.Permissions
                        .Where(p => p.Name == "DeleteAnyRecording")
                        .First()
                        .Roles
                        .Add(adminRole);

                    // Group names map Administrator to Administrators and Interviewer to Users. A
                    // missing role is skipped, and each edited role is flagged Modified in its
                    // TrackingState.
                    adminRole.GroupName = "Administrators";
                    LogInfoFormat("Associating {0} group with {1} role", adminRole.GroupName, adminRole.Name);
                    adminRole.TrackingState = TrackableEntities.TrackingState.Modified;
                }

                context.Roles
                    .Where(r => r.Name == "Interviewer")
                    .ToList()
                    .ForEach(role =>
                    {
                        role.GroupName = "Users";
                        LogInfoFormat("Associating {0} group with {1} role", role.GroupName, role.Name);
                        role.TrackingState = TrackableEntities.TrackingState.Modified;
                    });
            }
        }
    }
}
