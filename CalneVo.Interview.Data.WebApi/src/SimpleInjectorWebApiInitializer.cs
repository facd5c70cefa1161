/*
 * Starts the Web API: PreStart, run before application start through the assembly attribute, sets
 * the Common.Logging adapter and creates the Simple Injector container; Initialize then fills and
 * verifies that container and installs it as the Web API dependency resolver. Along the way it
 * builds an unstarted Quartz scheduler, prepares the recording folder and a sibling database
 * folder, points Entity Framework at a SQLite-backed configuration and initializes the database.
 * After the registrations it reconciles running recorders with the database, repairs unfinished
 * recordings, schedules the periodic jobs and only then starts the scheduler. The static container
 * and logger fields are shared state, so Initialize must follow PreStart, and the helpers must run
 * after Initialize has assigned the logger.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Dependencies;
using System.Web.Http.ExceptionHandling;
using System.Web.Http.Hosting;
using Common.Logging;
using Common.Logging.EntLib;
using Quartz;
using Quartz.Impl;
using Quartz.Spi;
using SimpleInjector;
using SimpleInjector.Integration.WebApi;
using SimpleInjector.Lifestyles;
using CalneVo.Interview.MediaInfo;
using CalneVo.Interview.Logging;
using CalneVo.Interview.Data.Entities.Service.Net45.Models;
using CalneVo.Interview.Data.Service.EF.Contexts;
using CalneVo.Interview.Data.Service.EF.Repositories;
using CalneVo.Interview.Data.Service.EF.UnitsOfWork;
using CalneVo.Interview.Data.Service.Persistence.Repositories;
using CalneVo.Interview.Data.Service.Persistence.UnitsOfWork;
using CalneVo.Interview.Data.WebApi.Controllers;
using CalneVo.Interview.Data.WebApi.Models;
using CalneVo.Interview.Data.WebApi.Models.Extensions;
using CalneVo.Interview.Data.WebApi.QuartzJobs;
using CalneVo.Interview.Data.WebApi.WindowsServices;
using CalneVo.Interview.Security;
using CalneVo.Interview.Security.Interface;
using TrackableEntities;

[assembly: PreApplicationStartMethod(typeof(CalneVo.Interview.Data.WebApi.SimpleInjectorWebApiInitializer), "PreStart")]

namespace CalneVo.Interview.Data.WebApi {
    /// <summary>
    /// Static holder for the application's one container; its members run only in the order
    /// Initialize lays out.
    /// </summary>
    public static class SimpleInjectorWebApiInitializer {
        #region Constants
        /// <summary>
        /// Folder name joined to the recording folder's parent, so "D:\Rec" gives a database folder
        /// of "D:\Database".
        /// </summary>
        private const string dbDirectoryName = "Database";
        #endregion

        #region Fields
        /// <summary>
        /// Becomes true only after every step of Initialize has succeeded; a failure anywhere
        /// leaves it false.
        /// </summary>
        private static bool initialized;
        /// <summary>
        /// Assigned at the start of Initialize; the folder, sync and cleanup helpers log through
        /// it, so calling them earlier would dereference null.
        /// </summary>
        private static ILog logger;
        /// <summary>
        /// Created by PreStart; Initialize reads it both directly and through the Container
        /// property, which share this one field.
        /// </summary>
        private static Container container;

        public static Container Container {
            get { return container; }
            private set { container = value; }
        }
        #endregion

        #region Public Methods / Functions

        /// <summary>Set up logging and create the container.</summary>
        public static void PreStart() {
            // Do this first so all other initialization functions have access to the logger
            LogManager.Adapter = new EntLibLoggerFactoryAdapter();
            // A local that shadows the field, so the field stays null until Initialize assigns it.
            ILog logger = LogManager.GetLogger("General");
            logger.Debug("Prestart - creating container");
            // Created here but left empty; Initialize relies on this having run, since it sets
            // options and registrations on this instance.
            Container = new Container();
            logger.Debug("Prestart - container created");
        }

        /// <summary>Initialize the container and register it as the Web API dependency resolver.</summary>
        public static void Initialize() {
            // Assigned before the try so the catch block and every helper below have a logger.
            logger = LogManager.GetLogger("General");
            logger.Info("------------------------------------------------------------");
            logger.Info($"CalneVo Interviewer Web API {ProductVersionString}");
            logger.Info("------------------------------------------------------------");
            try {
                // The same lifestyle object becomes the default and is passed to
                // InitializeContainer, so all scoped registrations share one scope per
                // AsyncScopedLifestyle.BeginScope, as used by the sync and cleanup steps.
                var scopedLifestyle = new AsyncScopedLifestyle();
                container.Options.DefaultScopedLifestyle = scopedLifestyle;
                // Lets the container build concrete classes that were never registered, rather
                // than failing to resolve them.
                Container.Options.ResolveUnregisteredConcreteTypes = true;
                logger.Debug("Initializing scheduler");
                // Blocks on the asynchronous factory call; the scheduler is not started here, so
                // no job can fire before the container is complete.
                IScheduler scheduler = new StdSchedulerFactory().GetScheduler().Result;
                // The job factory is given the container, so it has the same registrations that
                // are verified below.
                scheduler.JobFactory = new QuartzJobs.JobFactory(container);
                // Registered as single instances, so every consumer gets this scheduler and this
                // "General" logger.
                container.RegisterInstance<IScheduler>(scheduler);
                container.RegisterInstance<ILog>(logger);

                logger.Debug("Initializing recording directory");
                // Trailing separators are trimmed so GetDirectoryName returns the real parent:
                // "D:\Rec\" becomes "D:\Rec", parent "D:\", database "D:\Database"; untrimmed, the
                // parent would be "D:\Rec". A missing setting makes TrimEnd throw on null.
                var recordingFileDir = ConfigurationManager.AppSettings["RecordingFileDir"].TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                InitRecordingDirectory(recordingFileDir);

                logger.Debug("Initializing database directory");
                // Depends on the recording folder having been created just above.
                var dbDirectoryPath = Path.Combine(Path.GetDirectoryName(recordingFileDir), dbDirectoryName);
                InitDatabaseDirectory(dbDirectoryPath);

                var connectionString = ConfigurationManager.ConnectionStrings["InterviewerDataContext"].ConnectionString;
                // Media assets live in a "media" subfolder of the recording folder, e.g.
                // "D:\Rec\media".
                var vodAssetBaseDir = Path.Combine(recordingFileDir, "media");

                // int.Parse throws when a setting is missing or not a whole number, which aborts
                // start-up through the outer catch.
                var autoStopAfterDurationMinutes = int.Parse(ConfigurationManager.AppSettings["AutoStopAfterDurationMinutes"]);
                var autoStopCheckFrequencyMinutes = int.Parse(ConfigurationManager.AppSettings["AutoStopCheckFrequencyMinutes"]);
                var autoStopWarningPeriodMinutes = int.Parse(ConfigurationManager.AppSettings["AutoStopWarningPeriodMinutes"]);

                logger.Debug("Initializing database");
                // SQL Server's place is taken by a SQLite file in the database folder (stubs/SqlServerOnSQLite).
                System.Data.Entity.DbConfiguration.SetConfiguration(new SqlServerOnSQLite.SqlServerOnSQLiteConfiguration(dbDirectoryPath));
                // Set before InitializeDB so database initialization can log through the same
                // logger.
                InterviewerDataContext.Logger = logger;
                InterviewerDataContext.InitializeDB(connectionString, dbDirectoryPath);

                logger.Debug("Registering dependencies");
                // Runs after InitializeDB because the registration step builds SecurityLogger from
                // InterviewerDataContext.EffectiveConnectionString.
                InitializeContainer(container, scheduler, scopedLifestyle, connectionString, dbDirectoryPath, vodAssetBaseDir,
                    autoStopAfterDurationMinutes, autoStopWarningPeriodMinutes);

                logger.Debug("Registering web api controllers");
                // Registers the controller types that Web API finds, so Verify below can check
                // their constructor dependencies too.
                container.RegisterWebApiControllers(GlobalConfiguration.Configuration);

                logger.Debug("Verifying registrations");
                try {
                    // Verify builds every registration once; a failure is logged here, rethrown,
                    // and logged again by the outer catch.
                    container.Verify();
                }
                catch (Exception ex) {
                    logger.Error(ex.Message);
                    throw ex;
                }

                logger.Debug("Setting Web API dependency resolver");
                // Web API is only switched to the container after verification has passed.
                GlobalConfiguration.Configuration.DependencyResolver = new SimpleInjectorWebApiDependencyResolver(container);

                logger.Debug("Setting no buffer policy");
                // Replaces the default IHostBufferPolicySelector service in the global Web API
                // configuration.
                GlobalConfiguration.Configuration.Services.Replace(typeof(IHostBufferPolicySelector), new NoBufferPolicy());

                // Order matters: the sync step writes RecordingId onto recorders that are still
                // recording, and cleanup only leaves a recording open when a recorder carries its
                // id. Wait blocks and wraps a failure in an AggregateException.
                SyncRecordersStates(container).Wait();
                CleanupRecordings(container).Wait();
                logger.Debug("Starting scheduler");
                // Jobs and triggers are added before Start; triggers with StartNow fire once the
                // scheduler starts on the next line.
                ScheduleJobs(scheduler, autoStopCheckFrequencyMinutes, autoStopAfterDurationMinutes);
                scheduler.Start();

                InterviewerEventSource.Log.Startup();
                initialized = true;
                logger.Info("WebApi Initialization complete");
            }
            catch (Exception e) {         
                logger.Error(e);
                throw;
            }
        }
        #endregion


        #region Init Utilities
        /// <summary>
        /// Makes the recording folder exist, strips inherited access rules, then clears Hidden and
        /// System flags on the files directly inside it.
        /// </summary>
        private static void InitRecordingDirectory(string recordingFileDir) {
            // Remove inheritance on recording dir
            logger.Debug("   Disabling inheritance");
            // The folder is made first: its access rules can only be read once it exists.
            if (!Directory.Exists(recordingFileDir))
                Directory.CreateDirectory(recordingFileDir);
            try {
                var security = Directory.GetAccessControl(recordingFileDir);
                // true blocks inheritance from the parent and false discards the inherited rules
                // rather than copying them, so only rules set on the folder itself remain.
                security.SetAccessRuleProtection(true, false);
                Directory.SetAccessControl(recordingFileDir, security);
            }
            catch (PlatformNotSupportedException) {
                // Folders on Unix (Mono) have no access rules; the folder keeps its file modes.
                logger.Debug("   Access rules not supported on this platform");
            }

            logger.Debug("   Unhiding recording files");
            // EnumerateFiles looks only at the top level, so files in subfolders such as "media"
            // keep their attributes.
            foreach (var file in Directory.EnumerateFiles(recordingFileDir)
                .Select(file => new {file, info = new FileInfo(file)})
                .Where(a => (a.info.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0)
                .Select(a => a.file)) {
                var attributes = File.GetAttributes(file);
                // Clears both flags and keeps the rest: Hidden|System|Archive becomes Archive.
                attributes &= ~FileAttributes.Hidden & ~FileAttributes.System;
                File.SetAttributes(file, attributes);
            }

            logger.Debug("   Recording directory initialization complete");
        }

        /// <summary>
        /// Same creation and inheritance handling as the recording folder, without touching file
        /// attributes.
        /// </summary>
        private static void InitDatabaseDirectory(string dbDataFolder) {
            // Remove inheritance on database dir
            if (!Directory.Exists(dbDataFolder))
                Directory.CreateDirectory(dbDataFolder);
            try {
                var security = Directory.GetAccessControl(dbDataFolder);
                security.SetAccessRuleProtection(true, false);
                Directory.SetAccessControl(dbDataFolder, security);
            }
            catch (PlatformNotSupportedException) {
                logger.Debug("   Access rules not supported on this platform");
            }
        }
        #endregion

        #region Dependency Injection Container Initialization Methods
        /// <summary>
        /// Each registration made with the scoped lifestyle yields one instance per scope, so
        /// repositories and services resolved in one scope share instances; the recorder manager
        /// and security logger are single instances made here.
        /// </summary>
        private static void InitializeContainer(Container container, IScheduler scheduler, ScopedLifestyle lifestyle,
            string connString, string dbDataFolder, string vodAssetBaseDir,
            int autoStopAfterDurationMinutes, int autoStopWarningPeriodMinutes) {

            // A separate local logger of the same name; this method does not use the static field.
            var logger = LogManager.GetLogger("General");
            logger.Debug("Registering IInterviewerDataContext");
            container.Register<IInterviewerDataContext, InterviewerDataContext>(lifestyle);

            logger.Debug("Registering IInterviewerUnitOfWork");
            container.Register<IInterviewerUnitOfWork, InterviewerUnitOfWork>(lifestyle);

            logger.Debug("Registering IRecordingRepository");
            container.Register<IRecordingRepository, RecordingRepository>(lifestyle);

            logger.Debug("Registering IPermissionRepository");
            container.Register<IPermissionRepository, PermissionRepository>(lifestyle);

            logger.Debug("Registering IRoleRepository");
            container.Register<IRoleRepository, RoleRepository>(lifestyle);

            logger.Debug("Registering IUserRepository");
            container.Register<IUserRepository, UserRepository>(lifestyle);

            logger.Debug("Registering IUIConfigurationRepository");
            container.Register<IUIConfigurationRepository, UIConfigurationRepository>(lifestyle);

            logger.Debug("Registering ITraceRepository");
            container.Register<ITraceRepository, TraceRepository>(lifestyle);

            logger.Debug("Registering IExportRepository");
            container.Register<IExportRepository, ExportRepository>(lifestyle);

            logger.Debug("Registering IMediaFileRepository");
            container.Register<IMediaFileRepository, MediaFileRepository>(lifestyle);

            logger.Debug("Registering IBookmarkRepository");
            container.Register<IBookmarkRepository, BookmarkRepository>(lifestyle);

            logger.Debug("Registering IAuthorizationService");
            container.Register<IAuthorizationService, AuthorizationService>(lifestyle);

            logger.Debug("Registering IAuthenticationService");
            container.Register<IAuthenticationService, AuthenticationService>(lifestyle);

            logger.Debug("Registering RecordersControllerHelper");
            container.Register<RecordersControllerHelper>(lifestyle);

            logger.Debug("Registering RecorderManagerService");
            // Creation is asynchronous and blocked on with Result; the one instance is shared by
            // every scope and by the start-up sync and cleanup steps.
            RecorderManagerService rm = RecorderManagerService.CreateAsync(vodAssetBaseDir, autoStopAfterDurationMinutes, autoStopWarningPeriodMinutes).Result;
            container.RegisterInstance(rm);

            logger.Debug("Registering SecurityLogger");
            // Uses the effective connection string left by InterviewerDataContext.InitializeDB,
            // which Initialize runs first.
            ISecurityLogger securityLogger = new SecurityLogger(InterviewerDataContext.EffectiveConnectionString);
            container.RegisterInstance(securityLogger);

            logger.Debug("Registering DiskSpaceMonitorJob");
            // Transient, so each resolve gives a new job instance.
            container.Register<DiskSpaceMonitorJob>(Lifestyle.Transient);
        }

        #endregion

        #region Job Scheduling
        /// <summary>
        /// Adds every job to the scheduler; the purge job is added only when "AutoPurgeEnabled"
        /// parses as true, and Boolean.Parse throws if the setting is missing or not true/false.
        /// </summary>
        static void ScheduleJobs(IScheduler scheduler, int autoStopCheckFrequencyMinutes, int autoStopAfterDurationMinutes) {
            ScheduleDiskSpaceMonitorJob(scheduler);
            ScheduleAutoStopJob(scheduler, autoStopCheckFrequencyMinutes, autoStopAfterDurationMinutes);
            if (Boolean.Parse(ConfigurationManager.AppSettings["AutoPurgeEnabled"]))
                ScheduleAutoPurgeJob(scheduler);
            ScheduleRecorderRecycleJob(scheduler);
            ScheduleDeleteRecordingsJob(scheduler);
        }

        /// <summary>
        /// Schedules the recorder recycle job at a fixed time of day, repeating every few days.
        /// </summary>
        static void ScheduleRecorderRecycleJob(IScheduler scheduler) {
            TimeSpan timeOfDayToRecycle = TimeSpan.Parse("4:00:00");
            int recycleOnceEveryDays = 10;
            bool recycleTest = false;

            IJobDetail job = JobBuilder.Create<RecycleRecorderJob>()
                .WithIdentity("RecycleRecorderJob")
                .Build();

            // The first run is at the next timeOfDayToRecycle, then one every recycleOnceEveryDays
            // days; recycleTest runs it a minute from now and then every minute.
            TimeSpan delayStartTime = recycleTest ? TimeSpan.FromMinutes(1) : timeOfDayToRecycle - DateTime.Now.TimeOfDay;
            // A time already passed today moves to tomorrow: at 22:30 the delay 4:00 − 22:30 =
            // −18:30 becomes 5:30, so the first run is at 04:00.
            if (delayStartTime < TimeSpan.Zero)
                delayStartTime += new TimeSpan(24, 0, 0);
            // With recycleOnceEveryDays at 10 the interval is 240 hours; the start delay is
            // truncated to whole seconds.
            ITrigger trigger = TriggerBuilder.Create()
                .WithIdentity("RecycleRecorderTrigger")
                .StartAt(DateBuilder.FutureDate((int) delayStartTime.TotalSeconds, IntervalUnit.Second))
                .WithSimpleSchedule(b => (recycleTest ? b.WithIntervalInMinutes(1) : b.WithIntervalInHours(24 * recycleOnceEveryDays)).RepeatForever())
                .Build();
            scheduler.ScheduleJob(job, trigger);
        }

        /// <summary>
        /// Schedules the disk space check every ten seconds, passing the drive and the three
        /// megabyte limits through the job data map.
        /// </summary>
        static void ScheduleDiskSpaceMonitorJob(IScheduler scheduler) {
            var diskToMonitor = ConfigurationManager.AppSettings["RecordingFileDir"];
            // Each limit is parsed as a long; a missing or non-numeric setting throws and aborts
            // start-up.
            long freeSpaceMinimumMB = long.Parse(ConfigurationManager.AppSettings["FreeSpaceMinimumMB"]);
            long freeSpaceCriticalMB = long.Parse(ConfigurationManager.AppSettings["FreeSpaceCriticalMB"]);
            long freeSpaceWarningMB = long.Parse(ConfigurationManager.AppSettings["FreeSpaceWarningMB"]);
            JobDataMap jobData = new JobDataMap();
            // Only the root of the recording path is passed, e.g. "D:\Rec" gives "D:\".
            jobData["Drive"] = Path.GetPathRoot(diskToMonitor);
            jobData["FreeSpaceMinimumMB"] = freeSpaceMinimumMB;
            jobData["FreeSpaceCriticalMB"] = freeSpaceCriticalMB;
            jobData["FreeSpaceWarningMB"] = freeSpaceWarningMB;

            IJobDetail job = JobBuilder.Create<DiskSpaceMonitorJob>()
                .WithIdentity("DiskSpaceMonitorJob")
                .SetJobData(jobData)
                .Build();

            ITrigger trigger = TriggerBuilder.Create()
                .WithIdentity("DiskSpaceMonitorTrigger")
                .StartNow()
                .WithSimpleSchedule(b => b.WithIntervalInSeconds(10).RepeatForever())
                .Build();
            scheduler.ScheduleJob(job, trigger);
        }

        /// <summary>
        /// Runs the auto-stop job at once and then every autoStopCheckFrequencyMinutes, giving it
        /// the auto-stop duration through its data map.
        /// </summary>
        static void ScheduleAutoStopJob(IScheduler scheduler, int autoStopCheckFrequencyMinutes, int autoStopAfterDurationMinutes) {
            JobDataMap jobData = new JobDataMap();
            jobData["AutoStopAfterDurationMinutes"] = autoStopAfterDurationMinutes;

            IJobDetail job = JobBuilder.Create<AutoStopJob>()
                .WithIdentity("AutoStopJob")
                .SetJobData(jobData)
                .Build();

            ITrigger trigger = TriggerBuilder.Create()
                .WithIdentity("AutoStopTrigger")
                .StartNow()
                .WithSimpleSchedule(b => b.WithIntervalInMinutes(autoStopCheckFrequencyMinutes).RepeatForever())
                .Build();
            scheduler.ScheduleJob(job, trigger);
        }

        /// <summary>
        /// Schedules the purge job daily at the configured time, passing the expiry age in days
        /// through its data map.
        /// </summary>
        static void ScheduleAutoPurgeJob(IScheduler scheduler) {
            int autoPurgeDaysToExpired = int.Parse(ConfigurationManager.AppSettings["AutoPurgeDaysToExpired"]);
            // Only the time-of-day part of the parsed value is used: with "02:00" and a current
            // time of 01:00 the first run is in one hour; at 03:00 it is 23 hours away.
            DateTime autoPurgeTimeToRun = DateTime.Parse(ConfigurationManager.AppSettings["AutoPurgeTimeToRun"]);
            JobDataMap jobData = new JobDataMap();
            jobData["AutoPurgeDaysToExpired"] = autoPurgeDaysToExpired;

            IJobDetail job = JobBuilder.Create<AutoPurgeJob>()
                .WithIdentity("AutoPurgeJob")
                .SetJobData(jobData)
                .Build();

            TimeSpan delayStartTime = autoPurgeTimeToRun.TimeOfDay - DateTime.Now.TimeOfDay;
            if (delayStartTime < TimeSpan.Zero)
                delayStartTime += new TimeSpan(24, 0, 0);
            ITrigger trigger = TriggerBuilder.Create()
                .WithIdentity("AutoPurgeTrigger")
                .StartAt(DateBuilder.FutureDate((int) delayStartTime.TotalSeconds, IntervalUnit.Second))
                .WithSimpleSchedule(b => b.WithIntervalInHours(24).RepeatForever())
                .Build();
            scheduler.ScheduleJob(job, trigger);
        }

        /// <summary>
        /// Schedules the recording deletion job every ten seconds with an empty data map.
        /// </summary>
        static void ScheduleDeleteRecordingsJob(IScheduler scheduler) {
            JobDataMap jobData = new JobDataMap();

            IJobDetail job = JobBuilder.Create<DeleteRecordingsJob>()
                .WithIdentity("DeleteRecordingsJob")
                .SetJobData(jobData)
                .Build();

            ITrigger trigger = TriggerBuilder.Create()
                .WithIdentity("DeleteRecordingsTrigger")
                .StartNow()
                .WithSimpleSchedule(b => b.WithIntervalInSeconds(10).RepeatForever())
                .Build();
            scheduler.ScheduleJob(job, trigger);
        }

        #endregion
        #region Utility Methods
        /// <summary>
        /// Re-links each recorder that reports Recording to its database recording by matching the
        /// recorder's video file against video media files; a match restores the id, start and
        /// auto-stop times and ownership, and no match stops that recorder.
        /// </summary>
        private static async Task SyncRecordersStates(Container container) {
            logger.Debug("Syncing with recording service");
            try {
                // A scope is required because the unit of work is registered with the scoped
                // lifestyle.
                using (AsyncScopedLifestyle.BeginScope(container)) {
                    var recorderManager = container.GetInstance<RecorderManagerService>();
                    var _unitOfWork = container.GetInstance<IInterviewerUnitOfWork>();
                    List<Recorder> recorders = (await recorderManager.GetRecorders()).ToList();
                    foreach (var recorder in recorders) {
                        if (recorder.RecorderStatus == RecorderStatus.Recording) {
                            Recording recording = null;
                            var mediaFile =
                                (await _unitOfWork.MediaFileRepository.GetMediaFilesAsync())
                                .Where(m => m.MediaFileType == Data.Entities.Service.Net45.Models.MediaFileType.VideoFile &&
                                            m.FileURI == new Uri(recorder.VideoFile).ToString())
                                .SingleOrDefault();
                            if (mediaFile != null) {
                                recording = await _unitOfWork.RecordingRepository.GetRecording(mediaFile.RecordingID);
                            }

                            if (recording != null) {
                                logger.WarnFormat("Syncing recording state with recording {0}", recording.RecordingID);
                                recorder.RecordingId = recording.RecordingID;
                                recorder.RecordingStartTime = recording.DateRecorded;
                                // Times count from the database start time: recorded 10:00 with
                                // 120 auto-stop and 15 warning minutes gives a stop at 12:00 and a
                                // warning at 11:45.
                                recorder.AutoStopTime = recording.DateRecorded.AddMinutes(recorderManager.AutoStopAfterDurationMinutes);
                                recorder.AutoStopWarningTime = recording.DateRecorded.AddMinutes(recorderManager.AutoStopAfterDurationMinutes - recorderManager.AutoStopWarningPeriodMinutes);
                                recorder.OwnerId = recording.OwnerID;
                                // Finds the one user flagged anonymous; the recorder counts as
                                // anonymous when the recording's owner is that user.
                                var anonUser = (await _unitOfWork.UserRepository.GetUsers()).Where(u => u.AnonymousUser == true).SingleOrDefault();
                                recorder.IsAnonymous = recording.OwnerID == anonUser.Id;
                            }
                            else {
                                logger.WarnFormat("Recording service is in recording state but no recording is in progress in the database.  Stopping the recording. ");
                                // A recorder recording with no matching database recording is
                                // stopped.
                                await recorder.StopRecordingAsync();
                            }
                            recording = null;
                        }
                    }
                }
            }
            catch (Exception ex) {
                // Logged as fatal and rethrown; Initialize's Wait surfaces it as an
                // AggregateException.
                logger.Fatal("Exception while syncing with recorder service", ex);
                throw;
            }
        }

        /// <summary>
        /// - Fix any recordings that should have been completed but were not marked as completed due to unexpected shutdown
        /// - Fix any recordings marked complete that have no duration
        /// </summary>
        private static async Task CleanupRecordings(Container container) {
            logger.Debug("Cleaning up database");
            try {
                // Opens its own scope so the unit of work and its repositories share one instance
                // for the whole cleanup and the single SaveChanges below.
                using (AsyncScopedLifestyle.BeginScope(container)) {
                    var unitOfWork = container.GetInstance<IInterviewerUnitOfWork>();
                    var recorderManagerServer = container.GetInstance<RecorderManagerService>();
                    logger.Debug("Executing recording query");
                    // Selects only video recordings that are still InProgressUnexpectedShutdown,
                    // or Complete with a null or zero duration; ToList runs the query once before
                    // any changes are made.
                    var recordings =
                        unitOfWork.RecordingRepository.GetAllRecordings()
                        .Where(r =>
                            r.RecordingType == RecordingType.Video &&
                            (r.RecordingStatus == RecordingStatus.InProgressUnexpectedShutdown ||
                             r.RecordingStatus == RecordingStatus.Complete && (!r.Duration.HasValue || r.Duration.Value == 0))
                        )
                        .ToList();
                    logger.Debug("Done executing recording query");
                    foreach (var recording in recordings) {
                        bool modified = false;
                        // A fresh list, so the update is told only about the properties changed in
                        // this pass.
                        recording.ModifiedProperties = new List<string>();
                        if (recording.RecordingStatus == RecordingStatus.InProgressUnexpectedShutdown) {
                            // Relies on RecordingId values written by SyncRecordersStates; a
                            // recording stays open only if a recorder is still recording it.
                            var activeRecorders = (await recorderManagerServer.GetRecorders()).Where(r => r.RecorderStatus == RecorderStatus.Recording && r.RecordingId == recording.RecordingID);
                            Recorder recorder = activeRecorders.FirstOrDefault();
                            if (recorder == null) {
                                logger.WarnFormat("Recording {0} not marked complete and no recorder is currently recording - marking as complete.", recording.RecordingID);
                                recording.RecordingStatus = RecordingStatus.Complete;
                                recording.ModifiedProperties.Add("RecordingStatus");
                                modified = true;
                            }
                        }

                        // A recording just marked Complete above also falls into this check, so in
                        // one pass it can get both its status and its duration repaired.
                        if (recording.RecordingStatus == RecordingStatus.Complete) {
                            if (recording.Duration == null || recording.Duration == 0) {
                                logger.WarnFormat("Duration not set for recording {0}", recording.RecordingID);
                                var mediaFile = unitOfWork.MediaFileRepository.GetMediaFilesForRecording(recording.RecordingID)
                                    .Where(m => m.MediaFileType == Data.Entities.Service.Net45.Models.MediaFileType.VideoFile)
                                    .SingleOrDefault();
                                long duration = 0;
                                if (mediaFile != null) {
                                    Uri fileUri = new Uri(mediaFile.FileURI);
                                    var mediaDetector = new MediaDetector(fileUri.LocalPath);
                                    try {
                                        // Blocking on Result wraps a failure in an exception that
                                        // the catch below turns into a duration of 0.
                                        duration = mediaDetector.GetDuration().Result;
                                        logger.WarnFormat("Setting duration based on video file {1} to {0}", duration, fileUri.LocalPath);
                                    }
                                    catch (Exception e) {
                                        duration = 0;
                                        logger.ErrorFormat("Unable to determine duration of {0}: {1}", fileUri.LocalPath, e.Message);
                                        logger.Error("Setting duration to 0");
                                    }
                                }
                                else {
                                    logger.WarnFormat("Video file not found! Setting duration to {0}", duration);
                                }

                                // The duration is written even when it is 0, so a recording with
                                // no readable file is saved with 0 and matches the query again on
                                // the next start.
                                recording.Duration = duration;
                                recording.ModifiedProperties.Add("Duration");
                                modified = true;
                            }
                        }
                        if (modified) {
                            // The tracking state and the property list together tell the
                            // repository update which columns to write.
                            recording.TrackingState = TrackingState.Modified;
                            unitOfWork.RecordingRepository.Update(recording);
                        }
                    }

                    // All updates are saved at once; the result counts the rows written, and
                    // nothing is logged when it is 0.
                    var result = unitOfWork.SaveChanges();
                    if (result > 0)
                        logger.InfoFormat("CleanupRecordings updated {0} records", result);
                }
            }
            catch (Exception ex) {
                logger.Fatal("Exception while cleaning up database", ex);
                throw;
            }
        }

        /// <summary>
        /// Builds the version text for the start-up banner: "v" plus the assembly's informational
        /// version, e.g. "v1.2.3", or "version unknown" when that attribute is absent.
        /// </summary>
        public static string ProductVersionString {
            get {
                Assembly assembly = Assembly.GetExecutingAssembly();

                string retVal = "";
                if (assembly != null) {
                    var v = Attribute.GetCustomAttribute(assembly, typeof(AssemblyInformationalVersionAttribute)) as AssemblyInformationalVersionAttribute;
                    if (v != null)
                        retVal = "v" + v.InformationalVersion;
                    else
                        retVal = "version unknown";
                }

                return retVal;
            }
        }

        #endregion
    }
}
