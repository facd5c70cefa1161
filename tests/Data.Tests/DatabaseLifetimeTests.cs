/*
 * Checks that a second start on a data folder that already holds a seeded database keeps every row
 * and seeds nothing again. The counts are first read in the test's own application domain. A new
 * domain built from the same setup then runs the initialization on the same folder and hands its
 * counts back through domain data. The two strings must match exactly.
 */
using System;
using System.Linq;
using CalneVo.Interview.Data.Service.EF.Contexts;
using Xunit;

namespace Data.Tests
{
    /// <summary>The database a fresh start creates and seeds, and a second start on the same folder.</summary>
    [Collection("Database")]
    public class DatabaseLifetimeTests
    {
        private readonly DatabaseFixture fixture;

        public DatabaseLifetimeTests(DatabaseFixture fixture) { this.fixture = fixture; }

        /// <summary>
        /// Joins eight counts into one string so two starts compare in a single equality: five
        /// table sizes, then the anonymous users, the system accounts with SID S-1-5-18, and the
        /// Administrator role in the Administrators group.
        /// </summary>
        private static string Counts()
        {
            using (var context = new InterviewerDataContext())
                return string.Join(",", context.UIConfiguration.Count(), context.Permissions.Count(), context.Roles.Count(),
                    context.Users.Count(), context.Recordings.Count(),
                    context.Users.Count(u => u.AnonymousUser), context.Users.Count(u => u.SystemAccount && u.SID == "S-1-5-18"),
                    context.Roles.Count(r => r.Name == "Administrator" && r.GroupName == "Administrators"));
        }

        [Fact]
        public void SecondStartOnTheSameFolderKeepsEveryRowAndSeedsNothingTwice()
        {
            var counts = Counts();
            var seeded = counts.Split(',');
            Assert.Equal("1", seeded[0]);
            Assert.Equal(16, int.Parse(seeded[1]));
            Assert.Equal(new[] { "1", "1", "1" }, seeded.Skip(5));

            // InitializeDB runs once per application domain, as once per server process.
            var domain = AppDomain.CreateDomain("restart", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                domain.SetData("folder", fixture.DataFolder);
                domain.DoCallBack(Restart);
                Assert.Equal(counts, domain.GetData("counts"));
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        private static void Restart()
        {
            DatabaseFixture.Initialize((string)AppDomain.CurrentDomain.GetData("folder"));
            AppDomain.CurrentDomain.SetData("counts", Counts());
        }
    }
}
