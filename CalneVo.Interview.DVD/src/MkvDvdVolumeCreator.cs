/*
 * Splits a single-chapter video into DVD-sized volumes and writes each volume as a Matroska file
 * inside its image directory, then packs that directory into an ISO. One MKV chunk exporter does
 * both jobs: a calculate-only pass with no output file sizes each volume, and a real export writes
 * it. CalculateVolumes builds the VolumeInfo queue that AuthorVolume and then CreateVolumeImage
 * consume for each disc. Exporter calls take milliseconds and megabytes, converted from the
 * 100-nanosecond reference times and byte capacity stored in VolumeInfo, and all progress goes out
 * through ProgressChanged.
 */
using ErrorLog;
using CalneVo.Interview.DVD;
using CalneVo.Interview.VideoExport;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CalneVo.Interview.DVD
{
    public class MkvDvdVolumeCreator : IDvdVolumeCreator
    {
        #region member variables
        ErrorLogger logger;
        int volumeOverlapSec = 30;
        int volumeCalcTimeoutSec = 5 * 60;
        int authorTitleTimeoutSec = 30 * 60;
        int authorTOCTimeoutSec = 5 * 60;
        bool dumpReports = false;
        public event ProgressChangedEventHandler ProgressChanged;
        #endregion

        #region public methods

        /// <summary>
        /// Every setting comes from the caller; this type has no parameterless constructor.
        /// </summary>
        public MkvDvdVolumeCreator(ErrorLogger logger, int volumeOverlapSec,
            int volumeCalcTimeoutSec, int authorTitleTimeoutSec,
            int authorTOCTimeoutSec, bool dumpReports)
        {
            this.logger = logger;
            this.volumeOverlapSec = volumeOverlapSec;
            this.volumeCalcTimeoutSec = volumeCalcTimeoutSec;
            this.authorTitleTimeoutSec = authorTitleTimeoutSec;
            this.authorTOCTimeoutSec = authorTOCTimeoutSec;
            this.dumpReports = dumpReports;
        }

        /// <summary>
        /// Clears both volume directories, then exports the volume's time span as one MKV in the
        /// image directory; the overlap and any merged end are already in the volume's start and
        /// end times.
        /// </summary>
        public async Task AuthorVolume(VolumeInfo vol, CancellationToken cancel, bool isFirstDisc, bool isLastDisc)
        {
            var imagedir = vol.ImageSourceDir;
            var tempdir = vol.TempDir;

            if (System.IO.Directory.Exists(imagedir))
                System.IO.Directory.Delete(imagedir, true);
            System.IO.Directory.CreateDirectory(imagedir);
            if (System.IO.Directory.Exists(tempdir))
                System.IO.Directory.Delete(tempdir, true);
            System.IO.Directory.CreateDirectory(tempdir);

            var ext = System.IO.Path.GetExtension(vol.SourceFile).ToLower();

            IChunkedVideoExporter exporter = new MKVVideoExporter(logger, dumpReports);
            // Progress<int> runs the handler on the synchronization context captured when it is
            // built, if there is one.
            var mkvExportProgress = new Progress<int>(
                p =>
                {
                    OnProgressChanged(p);
                });

            // The volume number is added before the extension is set, e.g. "talk.wmv" on volume 3
            // becomes "talk_03.mkv".
            var volumeMkvFilename = System.IO.Path.GetFileNameWithoutExtension(vol.SourceFile);
            volumeMkvFilename += string.Format("_{0:D2}", vol.VolumeNumber);
            volumeMkvFilename = System.IO.Path.ChangeExtension(volumeMkvFilename, "mkv");

            var imageMkvTargetDir = imagedir;
            var imageMkvTargetFile = System.IO.Path.Combine(imageMkvTargetDir, volumeMkvFilename);

            System.IO.Directory.CreateDirectory(imageMkvTargetDir);

            // Start and length go in as milliseconds and capacity as whole megabytes; e.g.
            // 4,700,000,000 bytes becomes 4482 MB.
            await exporter.ExportVideoChunkAsync(vol.SourceFile,
                1000 * ReferenceTimeToSeconds(vol.MediaStartTime),
                (int)(vol.UsableDiscCapacityBytes / (1024 * 1024)), imageMkvTargetFile,
                1000 * ReferenceTimeToSeconds(vol.MediaEndTime - vol.MediaStartTime), cancel,
                mkvExportProgress);
        }

        /// <summary>
        /// Requires exactly one chapter; each pass asks the exporter how much fits on one disc from
        /// the current start, and the loop ends when no time is left or the leftover merges into
        /// the previous volume.
        /// </summary>
        public async Task<Queue<VolumeInfo>> CalculateVolumes(string jobDir, DVDTitle title, long usableDiscCapacityBytes, CancellationToken cancel)
        {
            if (title.Chapters.Count != 1)
                throw new Exception("unexpected chapter count");

            var chapter = title.Chapters[0];
            var ext = System.IO.Path.GetExtension(chapter.srcFile).ToLower();

            var returnQueue = new Queue<VolumeInfo>();

            var chapterDuration = chapter.Duration;
            var chapterDurationSec = ReferenceTimeToSeconds(chapter.Duration);

            double discstarttimeseconds = 0;

            long prevSizekB = 0;

            // left over seconds in the video source we still have to calculate
            var timeleftseconds = ReferenceTimeToSeconds(chapter.Duration);

            int totalDiscs = 0;
            long sizekB = 0;
            var ffmpegProgress = new Progress<int>(
                p =>
                {
                    OnProgressChanged(p);
                });

            OnProgressChanged(0);

            IChunkedVideoExporter exporter = new MKVVideoExporter(logger, dumpReports);
            do
            {
                ++totalDiscs;
                DateTime opStartTime = DateTime.Now;
                LogStart(string.Format("Calculating volume {0}", totalDiscs));
                // After the first disc, each start moves back by volumeOverlapSec and that time is
                // added back to what is left.
                if (discstarttimeseconds > 0)
                {
                    timeleftseconds += volumeOverlapSec;
                    discstarttimeseconds -= volumeOverlapSec;
                }

                // the purpose of this merge is to calculate how many chunks we need and when they will start/stop
                // we need to do this for authoring as well, since we want the VOBs to start/stop in the MKVs.
                var rv = await exporter.ExportVideoChunkAsync(chapter.srcFile,
                    discstarttimeseconds * 1000, (int)(usableDiscCapacityBytes / (1024 * 1024)),
                    null,
                    chapterDurationSec * 1000, cancel, ffmpegProgress, ChunkedExportFlags.CalculateOnly);

                // The exporter's Duration is in milliseconds, so dividing by 1000 gives seconds.
                double spanTotalSeconds = rv.Duration / 1000.0;
                sizekB = rv.SizeKb;

                // Seconds split into clock parts for the logs; e.g. 3725.5 s gives 1 h, 2 min and
                // 5.5 s.
                var spanHours = (int)(spanTotalSeconds / 3600);
                var spanMinutes = (int)((spanTotalSeconds - spanHours * 60 * 60) / 60);
                var spanSeconds = (spanTotalSeconds - spanHours * 60 * 60 - spanMinutes * 60);

                // if there is enough capacity in current disc, to store addition volume as well then merge it with current volume
                if (totalDiscs > 1 && 1024L * (prevSizekB + sizekB) < usableDiscCapacityBytes)
                {
                    --totalDiscs;

                    // update the end time of the last volumn with the max end contained by the job
                    returnQueue.Last().MediaEndTime = chapter.Duration;

                    logger.WriteInfoMessage("Merged leftover volume of duration {0:D2}:{1:D2}:{2:F4} and size {3} kB into volume {4}", spanHours, spanMinutes, spanSeconds, sizekB, totalDiscs);
                    break;
                }

                string volumedir = System.IO.Path.Combine(jobDir, string.Format("disc-{0}", totalDiscs));
                string imagedir = System.IO.Path.Combine(volumedir, "DVD");
                string tempdir = System.IO.Path.Combine(volumedir, "TMP");

                // The target directory is built the same way as volumedir, disc-N under the job
                // directory.
                var vol = new VolumeInfo(string.Format("DVD Volume {0}", totalDiscs),
                    System.IO.Path.Combine(jobDir, string.Format("disc-{0}", totalDiscs)), // target dir
                    SecondsToReferenceTime(discstarttimeseconds),
                    SecondsToReferenceTime(discstarttimeseconds + spanTotalSeconds),
                    chapter.srcFile,
                    totalDiscs,
                    usableDiscCapacityBytes,
                    sizekB,
                    chapter.Duration,
                    imagedir, tempdir);
                returnQueue.Enqueue(vol);

                LogEnd(string.Format("Calculating volume {0}", totalDiscs), opStartTime);
                logger.WriteInfoMessage("Calculated span {0} at duration {1:D2}:{2:D2}:{3:F4} and size {4} kB",
                    totalDiscs, spanHours, spanMinutes, spanSeconds, sizekB);

                // Less time is left and the next start moves forward by the measured span.
                timeleftseconds -= spanTotalSeconds;
                discstarttimeseconds += spanTotalSeconds;
                prevSizekB = sizekB;
            } while (timeleftseconds > 0);

            returnQueue.ToList().ForEach(v => logger.WriteInfoMessage("Volume: {0}, {1}, {2}, {3}",
                v.VolumeName, v.VolumeTargetDir, v.MediaStartTime, v.MediaEndTime));

            logger.WriteInfoMessage("Discs in set: {0}", totalDiscs);

            return returnQueue;
        }

        /// <summary>
        /// Builds the ISO on a worker thread, because CreateDiscFromDirectory blocks, and returns
        /// the path from IsoPath.
        /// </summary>
        public async Task<string> CreateVolumeImage(VolumeInfo vol, CancellationToken cancel)
        {
            var imagedir = vol.ImageSourceDir;
            var tempdir = vol.TempDir;

            var discCreator = new DataDiscCreator();
            discCreator.BurnToIso = true;
            discCreator.IsoPath = System.IO.Path.Combine(tempdir, string.Format("{0}.iso", vol.VolumeName));
            var mkisoprog = new Progress<DataDiscCreatorProgressArgs>(
                (DataDiscCreatorProgressArgs args) =>
                {
                    // The creator's percentage is passed on unchanged.
                    OnProgressChanged(args.ProgressPercentage);
                });
            // this is a blocking call (despite the appearence of being async below)
            await Task.Run(() => discCreator.CreateDiscFromDirectory(imagedir, vol.VolumeName, mkisoprog, cancel));
            return discCreator.IsoPath;
        }
        #endregion

        #region private methods
        /// <summary>
        /// Copying the delegate to a local means a handler removed between the null check and the
        /// call cannot cause a null invocation.
        /// </summary>
        private void OnProgressChanged(int v)
        {
            var progress = this.ProgressChanged;
            if (progress != null)
                progress(this, new ProgressChangedEventArgs(v, null));
        }
        /// <summary>
        /// Reference time counts 10,000,000 units per second; e.g. 18,000,000,000 gives 1800.0.
        /// </summary>
        private static double ReferenceTimeToSeconds(long rt)
        {
            return rt / 10000000.0;
        }

        /// <summary>
        /// The cast truncates toward zero, dropping fractions of one unit.
        /// </summary>
        private static long SecondsToReferenceTime(double secs)
        {
            return (long)(secs * 10000000);
        }
        private void LogEnd(string op, DateTime opStartTime)
        {
            // {1:c} prints the elapsed TimeSpan in constant format.
            logger.WriteInfoMessage("End {0}; Elapsed Time: {1:c}", op, DateTime.Now.Subtract(opStartTime));
        }
        private void LogStart(string op)
        {
            logger.WriteInfoMessage("Start " + op);
        }
        #endregion

    }
}
