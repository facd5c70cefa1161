/*
 * Turns off automatic migrations for InterviewerDataContext and runs seeding in a fixed order:
 * base data, then permissions and role groups, then local user cleanup, then a final save that
 * writes the role changes still pending.
 */
namespace CalneVo.Interview.Data.Service.EF.Migrations
{
    using System.Data.Entity.Migrations;
    using CalneVo.Interview.Data.Service.EF.Contexts;

    public sealed class Configuration : DbMigrationsConfiguration<InterviewerDataContext>
    {
        public static string DeletePasswordEncrypted { get; set; }
        public static bool IsPre1_3Database { get; set; }
        public static bool CreateInitialTables { get; set; }

        /// <summary>
        /// Each new instance resets the two flags but keeps any DeletePasswordEncrypted that is
        /// already set.
        /// </summary>
        public Configuration()
        {
            if (DeletePasswordEncrypted == null)
            {
                DeletePasswordEncrypted = string.Empty;
            }

            AutomaticMigrationsEnabled = false;
            CreateInitialTables = true;
            IsPre1_3Database = false;
        }

        protected override void Seed(InterviewerDataContext context)
        {
            context.Seed(false);
            AddRoleGroupAndNewPermissmions.Seed(context);
            NullableUserDomainName.Seed(context);
            context.SaveChanges();
        }
    }
}
