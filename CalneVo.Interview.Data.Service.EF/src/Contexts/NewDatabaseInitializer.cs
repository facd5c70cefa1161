/*
 * Creates a new database when none exists and seeds it. The context's own Seed runs first, then
 * the role-group and permission additions, then the base seeding.
 */
using Common.Logging;
using CalneVo.Interview.Data.Service.EF.Migrations;
using System.Data.Entity;

namespace CalneVo.Interview.Data.Service.EF.Contexts
{
    class NewDatabaseInitializer : CreateDatabaseIfNotExists<InterviewerDataContext>
    {
        public Common.Logging.ILog Logger { get; set; }

        public override void InitializeDatabase(InterviewerDataContext context)
        {
            // The logger comes from the context's static Logger; when none is set, the info
            // message is skipped.
            Logger = context.GetLogger();
            if (Logger != null)
            {
                Logger.Info("Initializing new database");
            }
            base.InitializeDatabase(context);
        }

        protected override void Seed(InterviewerDataContext context)
        {
            context.Seed(true);
            AddRoleGroupAndNewPermissmions.Seed(context);
            base.Seed(context);
        }
    }
}
