/*
 * Keeps one in-process list of recorders that callers read and update. The list is filled with a
 * single recorder built from hard-coded local values, with a warning logged, rather than from the
 * SBE recorder service. Instances come from CreateAsync and hold only configuration, while the
 * recorder list, the initialized flag and the lock are static and so are shared by all instances.
 * Each public query first awaits EnsureInitializedAsync, which takes the lock and builds the list
 * once, or again when forced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.ServiceModel.Description;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Schema;
using Quartz;
using Quartz.Impl;
using Nito.AsyncEx;
using ChannelAdam.ServiceModel;
using System.Dynamic;
using Microsoft.Practices.TransientFaultHandling;
using System.IO;
using System.Net.NetworkInformation;
using CalneVo.Interview.Data.WebApi.Models;
using CalneVo.Interview.Data.WebApi.SBERecorderService;
using Common.Logging;
using CalneVo.LoggingWebRequestHandlers;

namespace CalneVo.Interview.Data.WebApi.WindowsServices
{
    public class RecorderManagerService
    {
        /// <summary>
        /// Static, so initialization is serialized across every instance; an AsyncLock can be held
        /// across awaits, which a lock statement cannot.
        /// </summary>
        private static AsyncLock myLock = new AsyncLock();
        private ILog logger = Common.Logging.LogManager.GetLogger(WebApiConfig.LOG_GENERAL);
        /// <summary>
        /// Static, so all instances share one list, and myLock is static too, so it
        /// serializes callers across all instances.
        /// </summary>
        private static List<Recorder> recorders = new List<Recorder>();

        private string vodAssetBasePath;
        private int autoStopWarningPeriodMinutes;
        private int autoStopAfterDurationMinutes;

        /// <summary>
        /// The constructor is private, so this is the only way to get an instance. It wraps an
        /// instance that is already built in a completed task, so no I/O happens here and the
        /// recorder list is built on the first EnsureInitializedAsync call.
        /// </summary>
        public static async Task<RecorderManagerService> CreateAsync(string vodAssetBaseDir, int autoStopAfterDurationMinutes, int autoStopWarningPeriodMinutes)
        {
            return await Task.FromResult(new RecorderManagerService(vodAssetBaseDir, autoStopAfterDurationMinutes, autoStopWarningPeriodMinutes));
        }
        private RecorderManagerService(string vodAssetBaseDir, int autoStopAfterDurationMinutes, int autoStopWarningPeriodMinutes)
        {
            vodAssetBasePath = vodAssetBaseDir;
            this.autoStopWarningPeriodMinutes = autoStopWarningPeriodMinutes;
            this.autoStopAfterDurationMinutes = autoStopAfterDurationMinutes;
        }

        public string VodAssetBasePath { get { return vodAssetBasePath; } }
        public int AutoStopWarningPeriodMinutes { get { return autoStopWarningPeriodMinutes; } }
        public int AutoStopAfterDurationMinutes { get { return autoStopAfterDurationMinutes; } }

        /// <summary>
        /// Static like recorders, so the first call from any instance initializes the list for all
        /// of them; force bypasses it to rebuild.
        /// </summary>
        static bool initialized = false;
        /// <summary>
        /// Replaces the list contents with one freshly built recorder and returns this. The caller
        /// must hold myLock, as EnsureInitializedAsync does.
        /// </summary>
        private async Task<RecorderManagerService> InitializeAsync(bool force = false)
        {
            if (force || !initialized)
            {
                var isRecording = false;
                var recordingHost = "Field Interviewer";
                string streamUri = string.Empty;
                bool canMute = true;
                int bitRate = 3300 * 1000;      // 3.3mbps
                bool muted = false;
                DateTime startTime = DateTime.Now;
                string videoFile = string.Empty;
                string pubPointClientUri = string.Empty;
                string appServiceName = string.Empty;
                string appPath = string.Empty;
                int appProcessID = -1;
                int recycleCount = 0;
                int backingFileDuration = 0;
                int minBackingFiles = 0;
                int maxBackingFiles = 0;


                logger.Warn("Using fake recorder service!  Undefine FAKE_RECORDER to enable use of recorder service");
                // Task.Delay(0) returns an already completed task, so the await continues at once
                // without yielding.
                await Task.Delay(0);

                // The flag and the rebuilt list change under the caller's lock, so no other caller
                // sees the flag set before the list is filled.
                initialized = true;

                // On a forced rebuild the old first recorder's RecycleCount carries over, so a
                // count of 3 stays 3 in the new recorder; a first build starts at 0.
                if (force && recorders.Count > 0)
                {
                    recycleCount = recorders[0].RecycleCount;
                }


                // Id is fixed at 1, so 1 is the only id the lookups below can find.
                Recorder recorder = new Recorder()
                {
                    Id = 1,
                    RecorderStatus = isRecording ? RecorderStatus.Busy : RecorderStatus.Available,
                    IsPrivate = false,
                    IsAnonymous = true,
                    OwnerId = -1,
                    RecordingId = -1,
                    RecordingStartTime = null,
                    AutoStopTime = null,
                    AutoStopWarningTime = null,
                    Location = recordingHost,
                    StreamURI = streamUri,
                    CanMuteMicrophones = canMute,
                    RecordingBitRate = bitRate,
                    StartTime = startTime,
                    MicrophonesMuted = muted,
                    VideoFile = videoFile,
                    LiveHlsClientUri = pubPointClientUri,
                    AppServiceName = appServiceName,
                    AppPath = appPath,
                    AppProcessID = appProcessID,
                    RecycleCount = recycleCount,
                    BackingFileDuration = backingFileDuration,
                    MinBackingFiles = minBackingFiles,
                    MaxBackingFiles = maxBackingFiles
                };
                // Clear then Add leaves exactly one entry, so SingleOrDefault in the lookups finds
                // at most one match.
                recorders.Clear();
                recorders.Add(recorder);

            }
            return this;

        }

        /// <summary>
        /// Calls IsRecording on the recorder service to check that it answers. Incremental(60, 2s,
        /// 2s) allows up to 60 retries, waiting 2s, then 4s, 6s and so on, and retries only the
        /// failures the detection strategy classes as transient. Errors are logged and rethrown,
        /// and the finally block also logs whenever no status came back, which covers every thrown
        /// case.
        /// </summary>
        private async Task WaitForRecorderService()
        {
            var retryStrategy = new Incremental(60, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2));
            var retryPolicy = new RetryPolicy<SoapFaultWebServiceTransientErrorDetectionStrategy>(retryStrategy);

            bool? isRecording = null;
            var logger = Common.Logging.LogManager.GetLogger(WebApiConfig.LOG_GENERAL);
            using (var service = ServiceConsumerFactory.Create<ISBERecorder>(() => new SBERecorderClient()))
            {
                try
                {
                    service.RetryPolicy = retryPolicy.ForServiceConsumer();
                    isRecording = await service.Operations.IsRecordingAsync();
                }
                catch (FaultException ex)
                {
                    logger.Error("Error waiting for recording service", ex);
                    throw;
                }
                catch (Exception ex)
                {
                    logger.Error("Error waiting for recording service", ex);
                    throw;
                }
                finally
                {
                    if (!isRecording.HasValue)
                    {
                        logger.Error("Could not get recording status from recording service");
                    }
                }
            }
        }
        /// <summary>
        /// Runs InitializeAsync under the static lock, so concurrent first callers build the list
        /// once: the second caller waits, then finds initialized set and returns.
        /// </summary>
        public async Task EnsureInitializedAsync(bool force = false)
        {
            using (await myLock.LockAsync())
            {
                await InitializeAsync(force);
            }
        }

        public async Task<IEnumerable<Recorder>> GetRecorders()
        {
            await EnsureInitializedAsync();
            // Returns a new list holding the same Recorder objects: a later rebuild of the shared
            // list does not change it, but changes made to a recorder are seen through both.
            return recorders.Select(r => r).ToList();
        }
        public async Task<IEnumerable<Recorder>> GetClientRecorders(string host)
        {
            await EnsureInitializedAsync();
            // Unlike GetRecorders, this returns a lazy query, so CopyForClient runs against the
            // list's contents each time the result is enumerated.
            return recorders.Select(r => r.CopyForClient(host));
        }

        public async Task<Recorder> GetRecorder(int id)
        {
            await EnsureInitializedAsync();
            // Returns null when no recorder has the id; SingleOrDefault throws if more than one
            // matches.
            return recorders.Where(r => r.Id == id).SingleOrDefault();
        }
        public async Task<Recorder> GetClientRecorder(int id, string host)
        {
            await EnsureInitializedAsync();
            return recorders.Where(r => r.Id == id).Select(r => r.CopyForClient(host)).SingleOrDefault();
        }

        public async Task DisableRecorder(int id)
        {
            await EnsureInitializedAsync();
            // An unknown id makes SingleOrDefault return null, so setting the status then throws
            // NullReferenceException.
            recorders.Where(r => r.Id == id).SingleOrDefault().RecorderStatus = RecorderStatus.Disabled;
        }
    }
}
