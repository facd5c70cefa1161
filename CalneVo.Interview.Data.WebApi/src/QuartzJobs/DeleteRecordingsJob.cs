/*
 * Quartz job that finishes deleting recordings. It asks the repository for recordings marked for
 * deletion, passing a window in seconds derived from the first recorder's backing-file settings.
 * For each recording it removes the media files under the manager's VOD asset path, then saves the
 * recording with status Deleted. The window lookup and the list query share one scope, and each
 * recording's update uses its own scope and unit of work.
 */
using Common.Logging;
using Nito.AsyncEx;
using Quartz;
using SimpleInjector.Lifestyles;
using CalneVo.Interview.Data.Entities.Service.Net45.Models;
using CalneVo.Interview.Data.Service.Persistence.Exceptions;
using CalneVo.Interview.Data.WebApi.Models;
using CalneVo.Interview.Data.WebApi.Models.Extensions;
using CalneVo.Interview.Data.WebApi.WindowsServices;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace CalneVo.Interview.Data.WebApi.QuartzJobs
{
    public class DeleteRecordingsJob : IJob
    {
        private SimpleInjector.Container container;
        private ILog logger = LogManager.GetLogger("General");
        /// <summary>
        /// Instance lock that serializes Execute calls on the same job object.
        /// </summary>
        private AsyncLock myLock = new AsyncLock();
        /// <summary>
        /// Static, so the computed window is shared by every instance; 0 means it has not been
        /// computed yet.
        /// </summary>
        private static int backingFileWindowSeconds = 0;
        private const int deleteCushionSeconds = 10;
        private RecorderManagerService recorderManager;

        public DeleteRecordingsJob(SimpleInjector.Container container, RecorderManagerService recorderManager)
        {
            this.container = container;
            this.recorderManager = recorderManager;
        }

        public async Task Execute(IJobExecutionContext context)
        {
            using (await myLock.LockAsync())
            {
                try
                {
                    Data.Service.Persistence.UnitsOfWork.IInterviewerUnitOfWork unitOfWork = null;

                    IEnumerable<CalneVo.Interview.Data.Entities.Service.Net45.Models.Recording> recordings;

                    using (AsyncScopedLifestyle.BeginScope(container))
                    {
                        // Any value at or below the 10-second cushion counts as not computed. A
                        // recorder with zero backing files, whose window stays exactly 10, is
                        // therefore read again on each run.
                        if (backingFileWindowSeconds <= deleteCushionSeconds)
                        {
                            // the backing file window isn't going to change during execution; get it once and cache it
                            var recorder = (await recorderManager.GetRecorders()).FirstOrDefault();
                            if (recorder != null)
                            {
                                backingFileWindowSeconds = deleteCushionSeconds + (recorder.MaxBackingFiles * recorder.BackingFileDuration);
                            }
                            else
                            {
                                return;     // no recorders; bail out
                            }
                        }

                        unitOfWork = container.GetInstance<Data.Service.Persistence.UnitsOfWork.IInterviewerUnitOfWork>();
                        recordings = unitOfWork.RecordingRepository.GetRecordingsMarkedForDeletion(backingFileWindowSeconds);
                    }

                    recordings.ToList().ForEach(r =>
                    {
                        try
                        {
                            logger.InfoFormat("Marking recording {0} as deleted and deleting media files", r.RecordingID);
                            // Files are deleted first; if that throws, the status update below is
                            // skipped and the recording keeps its current status.
                            r.DeleteRecordingFiles(recorderManager.VodAssetBasePath);

                            using (AsyncScopedLifestyle.BeginScope(container))
                            {
                                unitOfWork = container.GetInstance<Data.Service.Persistence.UnitsOfWork.IInterviewerUnitOfWork>();

                                r.RecordingStatus = Entities.Service.Net45.Models.RecordingStatus.Deleted;
                                // Flags RecordingStatus as modified for the trackable Update that
                                // follows.
                                r.AddModifiedProperty(() => r.RecordingStatus);
                                unitOfWork.RecordingRepository.Update(r);
                                unitOfWork.SaveChanges();
                            }
                        }
                        catch (IOException)
                        {
                            // File errors are logged as warnings, and the loop moves on to the
                            // next recording.
                            logger.WarnFormat("Error deleting one or more files for recording {0}.  Will try again later", r.RecordingID);
                        }
                        catch (Exception err)
                        {
                            // Any other failure is logged with its exception, and the loop
                            // likewise continues with the next recording.
                            logger.ErrorFormat("Error marking recording '{0}' deleted or deleting files", err, r.RecordingID);
                        }
                    });
                }
                catch (UpdateConcurrencyException)
                {
                    throw;
                }
            }
        }
    }
}
