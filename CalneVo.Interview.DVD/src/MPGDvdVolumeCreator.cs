/*
 * Splits a single-chapter recording into DVD-sized volumes of .mpg files and turns each volume
 * directory into an ISO image. CalculateVolumes writes each chunk to disc-N/DVD as it measures it,
 * using one MPGVideoExporter that is shared by all calls, and tracks positions in integer
 * reference time. When the recording ends with a small leftover, that leftover becomes part of the
 * last volume, whose file is exported again to the chapter end. CreateVolumeImage later packs the
 * directory that CalculateVolumes filled into an ISO, and progress from every stage goes out
 * through ProgressChanged.
 */
using ErrorLog;
using IMAPI2Interop;
using CalneVo.Interview.StreamBufferSrcInfo;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CalneVo.Interview.VideoExport;

namespace CalneVo.Interview.DVD
{
    public class MpgDvdVolumeCreator : IDvdVolumeCreator
    {
        ErrorLogger logger;
        bool dumpReports;

        int volumeOverlapSec=30;
        int volumeCalcTimeoutSec=300;
        int authorTitleTimeoutSec=1800;
        int authorTOCTimeoutSec=300;

        /// <summary>
        /// Created once in the constructor and reused by every export, including the merge
        /// re-exports.
        /// </summary>
        MPGVideoExporter exporter;

        public event ProgressChangedEventHandler ProgressChanged;

        public MpgDvdVolumeCreator(ErrorLogger logger, int volumeOverlapSec, int volumeCalcTimeoutSec, int authorTitleTimeoutSec, int authorTOCTimeoutSec, bool dumpReports)
        {
            this.logger = logger;
            this.volumeOverlapSec = volumeOverlapSec;
            this.volumeCalcTimeoutSec = volumeCalcTimeoutSec;
            this.authorTitleTimeoutSec = authorTitleTimeoutSec;
            this.authorTOCTimeoutSec = authorTOCTimeoutSec;
            this.dumpReports = dumpReports;

            exporter = new MPGVideoExporter(logger, dumpReports);
        }

        public async Task AuthorVolume(VolumeInfo vol, CancellationToken cancel, bool isFirstDisc, bool isLastDisc)
        {
            var dvddir = vol.ImageSourceDir;
            var parentdir = vol.TempDir;
            await Task.Delay(0);
        }

        /// <summary>
        /// Requires exactly one chapter. Each pass writes the next size-capped chunk starting at
        /// discStartTimeRT and moves forward by the chunk's length. The loop stops when a leftover
        /// is merged, when the exporter reports the chunk as too small, or when remainingRT reaches
        /// zero.
        /// </summary>
        public async Task<Queue<VolumeInfo>> CalculateVolumes(string jobDir, DVDTitle title, long usableDiscCapacityBytes, CancellationToken cancel)
        {
            if (title.Chapters.Count != 1)
            {
                throw new Exception("unexpected chapter count");
            }
            var chapter = title.Chapters[0];

            var returnQueue = new Queue<VolumeInfo>();
            long chapterDurationRT = chapter.Duration;
            // The start, the remaining time and the chunk lengths are all long reference time, so
            // subtracting the chunks leaves exactly zero at the chapter end.
            long discStartTimeRT = 0;
            long prevSizekB = 0;
            long remainingRT = chapterDurationRT;

            int totalDiscs = 0;
            var progress = new Progress<int>(p => { OnProgressChanged(p); });

            OnProgressChanged(0);
            do
            {
                ++totalDiscs;

                // Each volume after the first starts volumeOverlapSec earlier, e.g. 30 s becomes
                // 300,000,000 RT, and the same amount is added back to remainingRT.
                if (discStartTimeRT > 0)
                {
                    remainingRT += SecondsToReferenceTime(volumeOverlapSec);
                    discStartTimeRT -= SecondsToReferenceTime(volumeOverlapSec);
                }

                // Example: source "show.wtv" and disc 2 give the file disc-2\DVD\show_02.mpg.
                var sFile = Path.GetFileNameWithoutExtension(chapter.srcFile);
                sFile += string.Format("_{0:D2}", totalDiscs);
                sFile = Path.ChangeExtension(sFile, "mpg");
                string targetDir = Path.Combine(jobDir, string.Format("disc-{0}", totalDiscs));
                string dvdDir = Path.Combine(targetDir, "DVD");
                string sourcePath = Path.Combine(dvdDir, sFile);
                Directory.CreateDirectory(dvdDir);
                ChunkInfo chunkInfo;
                try
                {
                    // The full chapter duration is passed as the length for every chunk, and the
                    // MB cap is derived as in the MOV path.
                    chunkInfo = await exporter.ExportVideoChunkAsync(chapter.srcFile, ReferenceTimeToMilliseconds(discStartTimeRT),
                    (int)(usableDiscCapacityBytes / (1024 * 1024)), sourcePath,
                    ReferenceTimeToMilliseconds(chapterDurationRT), cancel, progress, ChunkedExportFlags.None);
                }
                catch (ChunkTooSmallException ex)
                {
                    // Takes back the overlap added at the top of this pass, so remainingRT holds
                    // only the time not yet covered, which the block after the loop then merges.
                    remainingRT -= SecondsToReferenceTime(volumeOverlapSec);
                    break;
                }
                // convert back to reference time for these calculations because
                // we want to avoid any edge issues due to double rounding.
                long chunkDurationRT = MillisecondsToReferenceTime(chunkInfo.Duration);
                long chunkSizekB = chunkInfo.SizeKb;
                var durationFormatted = FormatReferenceTime(chunkDurationRT);

                // Subtracted before the merge check, so a merge leaves this value at zero or
                // below.
                remainingRT -= chunkDurationRT;

                // A leftover that fits with the previous chunk under the capacity is folded into
                // the last volume, whose file is exported again to the chapter end, and
                // remainingRT is cleared so the merge after the loop does not run again.
                if (totalDiscs > 1 && 1024 * (prevSizekB + chunkSizekB) < usableDiscCapacityBytes)
                {
                    totalDiscs--;
                    returnQueue.Last().MediaEndTime = chapter.Duration;
                    await ExportMergedVolume(returnQueue.Last(), chapter, cancel, progress);
                    logger.WriteInfoMessage("Merged leftover volume of duration {0} and size {1} kB into volume {2}", durationFormatted, chunkSizekB, totalDiscs);
                    remainingRT = 0;
                    break;
                }

                string tempDir = Path.Combine(targetDir, "TMP");
                // Time ranges are stored directly in reference time, with no round trip through
                // double.
                var vol = new VolumeInfo(string.Format("DVD Volume {0}", totalDiscs), targetDir, discStartTimeRT,
                    discStartTimeRT + chunkDurationRT, chapter.srcFile, totalDiscs,
                    usableDiscCapacityBytes, chunkSizekB, chapter.Duration, dvdDir, tempDir);
                returnQueue.Enqueue(vol);

                logger.WriteInfoMessage("Calculated span {0} at duration {1} and size {2} kB", totalDiscs, durationFormatted, chunkSizekB);

                // Next start is the previous end; the overlap is applied at the top of the next
                // pass.
                discStartTimeRT += chunkDurationRT;
                prevSizekB = chunkSizekB;
            } while (remainingRT > 0);
            // Only reached after ChunkTooSmallException leaves time uncovered. The last volume is
            // extended to the chapter end, its file exported again, and the leftover size is not known.
            if (remainingRT > 0)
            {
                returnQueue.Last().MediaEndTime = chapter.Duration;
                await ExportMergedVolume(returnQueue.Last(), chapter, cancel, progress);
                logger.WriteInfoMessage("Merged leftover volume of duration {0} and size {1} kB into volume {2}", FormatReferenceTime(remainingRT), "<unknown>", returnQueue.Count);
            }
            returnQueue.ToList().ForEach(v => logger.WriteInfoMessage("Volume: {0}, {1}, start={2} ({3}), end={4} ({5}), duration={6} ({7}), sizeKb={8}, sourceDuraitonRT={9}", 
                v.VolumeName, v.VolumeTargetDir, FormatReferenceTime(v.MediaStartTime), v.MediaStartTime, FormatReferenceTime(v.MediaEndTime), v.MediaEndTime, FormatReferenceTime(v.MediaEndTime - v.MediaStartTime), v.MediaEndTime - v.MediaStartTime, v.SizeKB, v.SourceDurationRT));
            logger.WriteInfoMessage("Discs in set: {0}", returnQueue.Count);
            return returnQueue;
        }
        /// <summary>
        /// Exports the volume's .mpg again from its start to the end of the recording, with no size
        /// cap, so the leftover merged into it is on the disc.
        /// </summary>
        private Task<ChunkInfo> ExportMergedVolume(VolumeInfo vol, DVDChapter chapter, CancellationToken cancel, IProgress<int> progress)
        {
            // Single() throws unless exactly one .mpg exists in the volume's ImageSourceDir; the
            // export overwrites that file.
            return exporter.ExportVideoChunkAsync(chapter.srcFile, ReferenceTimeToMilliseconds(vol.MediaStartTime), -1,
                Directory.GetFiles(vol.ImageSourceDir, "*.mpg").Single(), ReferenceTimeToMilliseconds(chapter.Duration), cancel, progress, ChunkedExportFlags.None);
        }

        /// <summary>
        /// TimeSpan ticks are also 100 ns, so 37,255,000,000 formats as 01:02:05.5000000.
        /// </summary>
        private static string FormatReferenceTime(long timeRT)
        {
            return TimeSpan.FromTicks(timeRT).ToString();
        }

        /// <summary>
        /// Packs the .mpg that CalculateVolumes wrote into an ISO named after the volume in
        /// TempDir, and returns its path.
        /// </summary>
        public async Task<string> CreateVolumeImage(VolumeInfo vol, CancellationToken cancel)
        {
            var dvddir = vol.ImageSourceDir;
            var parentdir = vol.TempDir;

            DataDiscCreator discCreator = new DataDiscCreator();
            discCreator.BurnToIso = true;
            discCreator.IsoPath = Path.Combine(parentdir, string.Format("{0}.iso", vol.VolumeName));
            var progress = new Progress<DataDiscCreatorProgressArgs>(args => { OnProgressChanged(args.ProgressPercentage); });
            // The synchronous disc creation runs on a pool thread, and its percentage is forwarded
            // to ProgressChanged.
            await Task.Run(() => discCreator.CreateDiscFromDirectory(dvddir, vol.VolumeName, progress, cancel));
            return discCreator.IsoPath;
        }

        /// <summary>
        /// Raises ProgressChanged with percentage v and no user state; nothing happens when there
        /// are no subscribers.
        /// </summary>
        private void OnProgressChanged(int v)
        {
            var handler = ProgressChanged;
            if (handler != null)
                ProgressChanged(this, new ProgressChangedEventArgs(v, null));
        }

        private static double ReferenceTimeToSeconds(long rt)
        {
            return rt / 1e7;
        }
        /// <summary>
        /// Example: 36,000,000,000 RT gives 3,600,000 ms.
        /// </summary>
        private static double ReferenceTimeToMilliseconds(long rt)
        {
            return rt / 10000.0;
        }

        /// <summary>
        /// Takes a value in seconds, e.g. 30 gives 300,000,000 RT, truncated toward zero.
        /// </summary>
        private static long SecondsToReferenceTime(double ms)
        {
            return (long)(ms * 1e7);
        }
        /// <summary>
        /// Truncates, so 1234.56789 ms gives 12,345,678 RT.
        /// </summary>
        private static long MillisecondsToReferenceTime(double ms)
        {
            return (long)(ms * 10000);
        }
    }
}
