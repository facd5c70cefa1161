/*
 * Sets up and seeds the Entity Framework store for interview recordings. InitializeDB rewrites the
 * caller's connection string and picks an initializer: migrations for an existing database, or
 * creation of a new .mdf under dataFolder. It stores the result in the static
 * EffectiveConnectionString and forces initialization through a throwaway context. Every context
 * built with the public constructor reads that static string, and all contexts share the static
 * Logger. Seed fills in the UI configuration, permissions, roles, built-in users and missing media
 * file rows.
 */
namespace CalneVo.Interview.Data.Service.EF.Contexts
{
    using CalneVo.Interview.Data.Entities.Service.Net45.Models;
    using CalneVo.Interview.Data.Entities.Service.Net45.Models.Mapping;
    using System;
    using System.Data.Entity;
    using Common.Logging;
    using CalneVo.Interview.Data.Service.EF.Migrations;
    using System.IO;
    using System.Linq;
    using System.Data.Entity.Migrations;

    public class InterviewerDataContext : DbContext, IInterviewerDataContext
    {
        /// <summary>
        /// Both initializers read this through GetLogger. InitializeDB and
        /// UpdateMediaFilesAndBookmarks call it directly, so it must be set before they run; only
        /// LogInfoFormat falls back to the console.
        /// </summary>
        public static Common.Logging.ILog Logger { get; set; }

        public Common.Logging.ILog GetLogger()
        {
            return Logger;
        }

        /// <summary>
        /// The public constructor reads this each time a context is built. InitializeDB replaces
        /// it, so contexts created before that call connect to this local SQL Express default.
        /// </summary>
        public static string EffectiveConnectionString = "Data Source=.\\SQLEXPRESS;Initial Catalog=CalneVo.Interview.Data.RecordingContext;Integrated Security=True";
        private static bool initialized = false;
        /// <summary>
        /// InitializeDB holds this lock for its whole run, so concurrent callers set the
        /// initializer and EffectiveConnectionString one at a time.
        /// </summary>
        private static object lockThis = new object();

        /// <summary>
        /// Works on a builder copy, so the caller's string is left unchanged. Database.Exists
        /// chooses the path. The initializer must be registered before the first context is built,
        /// which is why SetInitializer precedes the try block.
        /// </summary>
        public static void InitializeDB(string connectionString, string dataFolder)
        {
            ILog log = Logger;
            lock (lockThis)
            {
                if (!initialized)
                {
                    var connection = new System.Data.SqlClient.SqlConnectionStringBuilder(connectionString);
                    // Clearing the file and user-instance settings makes the existence check and
                    // an existing database use the named catalog on the server; only the
                    // new-database branch sets a file again.
                    connection.AttachDBFilename = "";
                    connection.UserInstance = false;
                    // Only a non-integrated login named appuser with no password gets a built-in
                    // password; any other login is left as given.
                    if (!connection.IntegratedSecurity &&
                        connection.UserID == "appuser" &&
                        string.IsNullOrEmpty(connection.Password))
                    {
                        connection.Password = "<DB_PASSWORD>";
                    }
                    if (Database.Exists(connection.ConnectionString))
                    {
                        log.DebugFormat("Setting initializer for existing database: {0}", connection.InitialCatalog);
                        // Seed reads this value for a new UIConfiguration row, so on an existing
                        // database that row gets an empty delete password.
                        Migrations.Configuration.DeletePasswordEncrypted = "";
                        Database.SetInitializer<InterviewerDataContext>(new MigrationInitializer(connection.InitialCatalog));
                    }
                    else
                    {
                        // Fallback catalog name when the connection string gives none, which also
                        // names the file, e.g.
                        // dataFolder\CalneVo.Interview.Data.RecordingContext.mdf.
                        var initialCatalog = "CalneVo.Interview.Data.RecordingContext";
                        if (!String.IsNullOrWhiteSpace(connection.InitialCatalog))
                        {
                            initialCatalog = connection.InitialCatalog;
                        }
                        log.DebugFormat("Setting initializer for new database: {0}", initialCatalog);
                        connection.AttachDBFilename = Path.Combine(dataFolder, initialCatalog + ".mdf");
                        Database.SetInitializer<InterviewerDataContext>(new NewDatabaseInitializer() { Logger = log });
                    }
                    // Must be set before the context below is built, because the public
                    // constructor reads this field.
                    EffectiveConnectionString = connection.ToString();
                    try
                    {
                        using (var context = new InterviewerDataContext())
                        {
                            // Passing true runs the registered initializer even if one already ran
                            // for this context type, so creation or migration happens now rather
                            // than on the first query.
                            context.Database.Initialize(true);
                        }
                    }
                    catch (System.Exception)
                    {
                        log.ErrorFormat("Could not initialize database");
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// With proxy creation off, entities come back as plain objects without lazy loading.
        /// Related collections must therefore be loaded explicitly, as UpdateMediaFilesAndBookmarks
        /// does with Include.
        /// </summary>
        private InterviewerDataContext(string connectionString) : base(connectionString)
        {
            this.Configuration.ProxyCreationEnabled = false;
        }

        public InterviewerDataContext()
            : this(EffectiveConnectionString)
        {
        }

        public IDbSet<Bookmark> Bookmarks { get; set; } // Bookmarks
        public IDbSet<Permission> Permissions { get; set; } // Permissions
        public IDbSet<Recording> Recordings { get; set; } // Recordings
        public IDbSet<Role> Roles { get; set; } // Roles
        public IDbSet<Trace> Traces { get; set; } // Traces
        public IDbSet<UIConfiguration> UIConfiguration { get; set; }
        public IDbSet<User> Users { get; set; } // Users
        public IDbSet<Export> Exports { get; set; } // Exports
        public IDbSet<ExportItem> ExportItems { get; set; } // ExportItems
        public IDbSet<MediaFile> MediaFiles { get; set; } // MediaFiles

        /// <summary>
        /// A new entity set needs its mapping registered here. The model is cached per context
        /// type, so mapping changes take effect only in a new process.
        /// </summary>
        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            modelBuilder.Configurations.Add(new BookmarkMap());
            modelBuilder.Configurations.Add(new PermissionMap());
            modelBuilder.Configurations.Add(new RecordingMap());
            modelBuilder.Configurations.Add(new RoleMap());
            modelBuilder.Configurations.Add(new UIConfigurationMap());
            modelBuilder.Configurations.Add(new UserMap());
            modelBuilder.Configurations.Add(new TraceMap());
            modelBuilder.Configurations.Add(new ExportMap());
            modelBuilder.Configurations.Add(new ExportItemMap());
            modelBuilder.Configurations.Add(new MediaFileMap());
        }

        /// <summary>
        /// Order matters. Roles and the UI configuration row are only added to the context. The
        /// SaveChanges in CreateAnonymousAndSystemUsers then writes them together with the users
        /// and gives the anonymous user the Id that UpdateMediaFilesAndBookmarks needs. The media
        /// file and bookmark changes made last are left for the caller to save.
        /// </summary>
        public void Seed(bool newdb = false)
        {
            // Add UIConfiguration
            if (UIConfiguration.FirstOrDefault() == null)
            {
                UIConfiguration.Add(new UIConfiguration() { DeletePassword = Migrations.Configuration.DeletePasswordEncrypted });
            }

            CreateOrUpdatePermissionsAndRoles();

            CreateAnonymousAndSystemUsers();

            UpdateMediaFilesAndBookmarks();
        }

        /// <summary>
        /// The anonymous user owns what the system account records, and LocalSystem (S-1-5-18)
        /// signs in as the system account; both are found by their flag, so each is added once.
        /// </summary>
        private void CreateAnonymousAndSystemUsers()
        {
            if (Users.FirstOrDefault(u => u.AnonymousUser) == null)
            {
                Users.Add(new User() { UserName = "Anonymous", AnonymousUser = true });
            }
            if (Users.FirstOrDefault(u => u.SystemAccount) == null)
            {
                Users.Add(new User() { UserName = "SYSTEM", DomainName = "NT AUTHORITY", SID = "S-1-5-18", SystemAccount = true });
            }
            SaveChanges();
        }

        /// <summary>
        /// Both paths use the same composite format. For example, "Adding permission: {0}:{1}" with
        /// "Name", 4 prints "Adding permission: Name:4".
        /// </summary>
        private void LogInfoFormat(string fmt, params object[] args)
        {
            if (Logger != null)
            {
                Logger.InfoFormat(fmt, args);
            }
            else
            {
                Console.WriteLine(fmt, args);
            }

        }
        private void CreateOrUpdatePermissionsAndRoles()
        {
            // This runs only on a store with no permissions at all, so an existing permission set
            // is never extended here. The new Permission objects are never added to the
            // Permissions set directly; they are saved because the roles added to Roles reference
            // them.
            if (Permissions.FirstOrDefault() == null)
            {
                // Each name gets the next power of two, so the values combine as bit flags: 1, 2,
                // 4, 8 and so on in list order. With more than 31 names, the 32nd gets
                // int.MinValue and every later one gets 0.
                var nextPermValue = 1;
                var origPermissions = new System.Collections.Generic.List<Permission>();

                PermissionNames.OriginalPermissionNames().ToList().ForEach(n =>
                {
                    LogInfoFormat("Adding permission: {0}:{1}", n, nextPermValue);
                    origPermissions.Add(new Permission() { Name = n, Value = nextPermValue });
                    nextPermValue <<= 1;
                });

                //
                // Create default roles
                //
                CreateAdminRole(origPermissions);
                // Both roles hold the same Permission instances, so each permission is stored once
                // and linked to every role that lists it.
                CreateInterviewerRole(origPermissions);
            }
        }

        private void CreateInterviewerRole(System.Collections.Generic.List<Permission> origPermissions)
        {
            var interviewerRole = new Role() { Name = "Interviewer", Permissions = new System.Collections.Generic.List<Permission>() };
            var interviewerPermissions = new string[] {
                "CreateRecording",
                "ViewRecording",
                "EditRecording",
                "ExportRecording",
                "CreateBookmark",
                "EditBookmark",
                "DeleteBookmark",
                "TakeOwnership"
            };

            // Names are matched exactly; a listed name that is not among the original permissions
            // is skipped without error.
            origPermissions
               .Where(p => interviewerPermissions.Contains(p.Name))
               .ToList()
               .ForEach(permission => interviewerRole.Permissions.Add(permission));

            LogInfoFormat("Creating {0} role with permissions: {1}",
                interviewerRole.Name,
                String.Join(",", interviewerRole.Permissions.Select(p => p.Name)));

            Roles.Add(interviewerRole);
        }

        private void CreateAdminRole(System.Collections.Generic.List<Permission> origPermissions)
        {
            var adminRole = new Role() { Name = "Administrator", Permissions = new System.Collections.Generic.List<Permission>() };
            origPermissions.ForEach(permission => adminRole.Permissions.Add(permission));

            LogInfoFormat("Creating {0} role with permissions: {1}",
                adminRole.Name,
                String.Join(",", adminRole.Permissions.Select(p => p.Name)));

            Roles.Add(adminRole);
        }

        private void UpdateMediaFilesAndBookmarks()
        {
            Logger.Debug("Updating media files and bookmarks");
            var anonymousUser = Users.Where(u => u.AnonymousUser == true).FirstOrDefault();

            Recordings.Include("Bookmarks").Include("MediaFiles").ToList().ForEach(recording =>
            {
                if (recording.MediaFiles.Count == 0)
                {
                    recording.MediaFiles.Add(new MediaFile()
                    {
                        CreatedByID = anonymousUser.Id,
                        CreatedOn = recording.DateRecorded,
                        MediaFileType = MediaFileType.Recording,
                        Recording = recording,
                        FileURI = new Uri(recording.VideoFile).ToString()
                    });
                    if (recording.RecordingType == RecordingType.Original)
                    {
                        recording.MediaFiles.Add(new MediaFile()
                        {
                            CreatedByID = anonymousUser.Id,
                            CreatedOn = recording.DateRecorded,
                            MediaFileType = MediaFileType.OriginalVideo,
                            Recording = recording,
                            FileURI = new Uri(recording.OriginalRecording).ToString()
                        });
                    }
                }
                recording.Bookmarks.ForEach(bookmark =>
                {
                    // Bookmarks credited to user id 1 are reassigned to the recording's recorder
                    // and dated at recording time; all other bookmarks keep their creator.
                    if (bookmark.CreatedByID == 1)
                    {
                        bookmark.CreatedByID = recording.RecordedByID;
                        bookmark.CreatedOn = recording.DateRecorded;
                        bookmark.TrackingState = TrackableEntities.TrackingState.Modified;
                    }
                });
            });
        }
    }
}
