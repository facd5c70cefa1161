/*
 * Quartz job that measures free space on Drive and sends every hub client a DiskSpaceInfo with a
 * Normal, Low or Critical status. Once free space drops below the minimum, it force-stops every
 * recorder that is recording. The thresholds are given in megabytes, filled from job data by
 * JobFactory, and converted to bytes before each comparison. The status report and the stop are
 * independent: the status uses the critical and warning limits, while stopping uses the minimum.
 */
using Microsoft.AspNet.SignalR;
using Nito.AsyncEx;
using Quartz;
using SimpleInjector.Lifestyles;
using CalneVo.Interview.Data.WebApi.Controllers;
using CalneVo.Interview.Data.WebApi.Hubs;
using CalneVo.Interview.Data.WebApi.Models;
using CalneVo.Interview.Data.WebApi.WindowsServices;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace CalneVo.Interview.Data.WebApi.QuartzJobs
{
    public class DiskSpaceMonitorJob : IJob
    {
        public string Drive { get; set; }
        public long FreeSpaceMinimumMB { get; set; }
        public long FreeSpaceCriticalMB { get; set; }
        public long FreeSpaceWarningMB { get; set; }

        /// <summary>
        /// Multiplying a long threshold by this int yields a long, so large megabyte values do not
        /// overflow.
        /// </summary>
        private int bytesPerMB = 1024 * 1024;
        private RecorderManagerService recorderManagerService;
        private SimpleInjector.Container container;
        /// <summary>
        /// Static flag shared by all instances; a run that finds it set skips stopping, and finally
        /// clears it after each pass.
        /// </summary>
        private static bool stoppingRecordings = false;

        private Microsoft.AspNet.SignalR.IHubContext Hub { get { return hub.Value; } }
        private Lazy<IHubContext> hub = new Lazy<IHubContext>(
            () => GlobalHost.ConnectionManager.GetHubContext<InterviewerHub>()
        );
        private AsyncLock myLock = new AsyncLock();

        public DiskSpaceMonitorJob(RecorderManagerService recorderManagerService, SimpleInjector.Container container)
        {
            this.recorderManagerService = recorderManagerService;
            this.container = container;
        }

        public async Task Execute(IJobExecutionContext context)
        {
            var driveInfo = new DriveInfo(this.Drive);

            var freeSpace = driveInfo.AvailableFreeSpace;

            var diskSpaceInfo = new DiskSpaceInfo()
            {
                AvailableFreeSpace = driveInfo.AvailableFreeSpace,
                MinimumFreeSpace = FreeSpaceMinimumMB * bytesPerMB,
                TotalSize = driveInfo.TotalSize
            };

            diskSpaceInfo.DiskSpaceStatus = DiskSpaceStatusEnum.Normal;

            // Critical is checked first, so it wins when both limits are crossed. For example,
            // with warning at 5000 MB and critical at 2000 MB, 3000 MB free gives Low and 1500 MB
            // gives Critical.
            if (freeSpace < FreeSpaceCriticalMB * bytesPerMB)
            {
                diskSpaceInfo.DiskSpaceStatus = DiskSpaceStatusEnum.Critical;
            }
            else if (freeSpace < FreeSpaceWarningMB * bytesPerMB)
            {
                diskSpaceInfo.DiskSpaceStatus = DiskSpaceStatusEnum.Low;
            }

            // Sent on every run, whatever the status.
            Hub.Clients.All.UpdateDriveSpace(diskSpaceInfo);

            if (driveInfo.AvailableFreeSpace < FreeSpaceMinimumMB * bytesPerMB)
            {
                using (await myLock.LockAsync())
                {
                    // The recorder list is read while the lock is held, and only recorders with
                    // status Recording are stopped.
                    List<Recorder> recordersToStop = (await recorderManagerService.GetRecorders()).Where(r => r.RecorderStatus == RecorderStatus.Recording).ToList();

                    if (recordersToStop.Count > 0 && !stoppingRecordings)
                    {
                        stoppingRecordings = true;
                        // Each stop is awaited in turn, and the flag is cleared once all stops
                        // have finished.
                        try
                        {
                            foreach (var r in recordersToStop)
                            {
                                // Each stop resolves a fresh helper in its own scope.
                                using (AsyncScopedLifestyle.BeginScope(container))
                                {
                                    var recorderControllerHelper = container.GetInstance<RecordersControllerHelper>();

                                    await recorderControllerHelper.ForceStopRecording(r);
                                }
                            }
                        }
                        finally
                        {
                            stoppingRecordings = false;
                        }
                    }
                }
            }
        }
    }
}
