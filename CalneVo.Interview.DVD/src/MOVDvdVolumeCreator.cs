/*
 * Splits a single-chapter recording into DVD-sized volumes and builds a disc image for each,
 * writing MOV or MP4 depending on the configured format and the source extension. CalculateVolumes
 * runs the MOV exporter in calculate-only mode to find each size-capped chunk, and returns a queue
 * of VolumeInfo time ranges in which each later range starts volumeOverlapSec before the previous
 * one ended. For each volume, AuthorVolume then writes the media file into its ImageSourceDir, and
 * CreateVolumeImage packs that directory into an ISO under TempDir, so the two must run in that
 * order. Every stage reports its progress through ProgressChanged.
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
using System.Runtime.InteropServices;

namespace CalneVo.Interview.DVD
{
    public class MovDvdVolumeCreator : IDvdVolumeCreator
    {
        ErrorLogger logger;
        bool dumpReports;

        /// <summary>
        /// Seconds that each volume after the first repeats from the end of the previous one; the
        /// constructor replaces this default.
        /// </summary>
        int volumeOverlapSec=30;
        int volumeCalcTimeoutSec=300;
        int authorTitleTimeoutSec=1800;
        int authorTOCTimeoutSec=300;
        /// <summary>
        /// Chooses both the export mode and the output extension; the constructor overwrites this
        /// default.
        /// </summary>
        DVDFormats dvdFormat = DVDFormats.MovDVD;

        public event ProgressChangedEventHandler ProgressChanged;

        public MovDvdVolumeCreator(DVDFormats dvdFormat, ErrorLogger logger, int volumeOverlapSec, int volumeCalcTimeoutSec, int authorTitleTimeoutSec, int authorTOCTimeoutSec, bool dumpReports)
        {
            this.logger = logger;
            this.volumeOverlapSec = volumeOverlapSec;
            this.volumeCalcTimeoutSec = volumeCalcTimeoutSec;
            this.authorTitleTimeoutSec = authorTitleTimeoutSec;
            this.authorTOCTimeoutSec = authorTOCTimeoutSec;
            this.dumpReports = dumpReports;
            this.dvdFormat = dvdFormat;
        }

        /// <summary>
        /// Exports the volume's slice of the source into its own file. Start and length are
        /// converted from reference time to milliseconds, and the size cap is passed in MB.
        /// </summary>
        public async Task AuthorVolume(VolumeInfo vol, CancellationToken cancel, bool isFirstDisc, bool isLastDisc)
        {
            var dvddir = vol.ImageSourceDir;
            var parentdir = vol.TempDir;
            // Both directories are deleted and recreated, so a retry never mixes in files from an
            // earlier attempt.
            if (Directory.Exists(dvddir))
                Directory.Delete(dvddir, true);
            Directory.CreateDirectory(dvddir);
            if (Directory.Exists(parentdir))
                Directory.Delete(parentdir, true);
            Directory.CreateDirectory(parentdir);

            // Lowercased because GetExportMode matches only lowercase extensions.
            string ext = Path.GetExtension(vol.SourceFile).ToLower();
            var mode = GetExportMode(dvdFormat, ext);
            IChunkedVideoExporter exporter = new MOVVideoExporter(mode, logger, dumpReports);
            // Progress<int> raises its callback on the context captured here, so ProgressChanged
            // fires on the thread that called this method.
            var progress = new Progress<int>(p => { OnProgressChanged(p); });

            // create media target filename
            var targetFilename = Path.GetFileNameWithoutExtension(vol.SourceFile);
            // Example: source "show.wtv" and volume 3 give "show_03", which becomes "show_03.mov"
            // for MovDVD.
            targetFilename += string.Format("_{0:D2}", vol.VolumeNumber);
            // MovDVD output is a .mov file; every other format that gets this far is written
            // as .mp4.
            targetFilename = Path.ChangeExtension(targetFilename, dvdFormat==DVDFormats.MovDVD?"mov":"mp4");
            var targetDir = dvddir;
            var targetFile = Path.Combine(targetDir, targetFilename);
            Directory.CreateDirectory(targetDir);

            // Bytes are divided by 1,048,576, so a capacity of 4,700,000,000 becomes a 4482 MB
            // cap. The duration is End minus Start, which reaches the chapter end for a merged
            // last volume.
            await exporter.ExportVideoChunkAsync(vol.SourceFile, ReferenceTimeToSeconds(vol.MediaStartTime) * 1000,
                (int)(vol.UsableDiscCapacityBytes / (1024 * 1024)),
                targetFile,
                ReferenceTimeToSeconds(vol.MediaEndTime - vol.MediaStartTime) * 1000, cancel, progress, ChunkedExportFlags.None);
        }

        /// <summary>
        /// Maps format and source extension to an exporter mode. Any extension not listed,
        /// including uppercase ones, throws ArgumentException, as does any format other than MovDVD
        /// and Mp4DVD.
        /// </summary>
        private MOVExportMode GetExportMode(DVDFormats targetDVDFormat, string sourceExtension)
        {
            switch (targetDVDFormat)
            {
                case DVDFormats.MovDVD:
                    switch (sourceExtension)
                    {
                        case ".dvr-ms":
                        case ".wtv":
                            return MOVExportMode.MOV_STREAMBUFFER_TO_MOV_MPEG;
                        case ".mkv":
                        case ".vob":
                        case ".mp4":
                            return MOVExportMode.MOV_MKV_TO_MOV_MPEG;
                        default:
                            throw new ArgumentException("Unexpected source extension");
                    }
                    break;
                case DVDFormats.Mp4DVD:
                    switch (sourceExtension)
                    {
                        case ".dvr-ms":
                        case ".wtv":
                        case ".mkv":
                        case ".vob":
                            return MOVExportMode.MOV_STREAMBUFFER_TO_MP4_MPEG2;
                        case ".mp4":
                            return MOVExportMode.MOV_MP4_TO_MP4_MPEG2;
                        default:
                            throw new ArgumentException("Unexpected source extension");
                    }
                    break;
                default:
                    throw new ArgumentException("Unexpected dvdFormat for MOV export");
            }
        }

        /// <summary>
        /// Requires exactly one chapter. Each pass measures one chunk that starts at
        /// discstarttimeseconds, then moves forward by its duration, until secondsleft reaches zero
        /// or below. The do-while runs at least once, so even a zero-length chapter gives one
        /// volume.
        /// </summary>
        public async Task<Queue<VolumeInfo>> CalculateVolumes(string jobDir, DVDTitle title, long usableDiscCapacityBytes, CancellationToken cancel)
        {
            if (title.Chapters.Count != 1)
            {
                throw new Exception("unexpected chapter count");
            }
            var chapter = title.Chapters[0];

            string ext = Path.GetExtension(chapter.srcFile).ToLower();
            var returnQueue = new Queue<VolumeInfo>();
            long chapterDurationRT = chapter.Duration;
            double chapterDurationSec = ReferenceTimeToSeconds(chapterDurationRT);
            double discstarttimeseconds = 0;
            long prevSizekB = 0;
            double secondsleft = chapterDurationSec;

            int totalDiscs = 0;

            var progress = new Progress<int>(p => { OnProgressChanged(p); });

            OnProgressChanged(0);

            // One exporter serves every pass, all with the same mode derived from the chapter's
            // file.
            IChunkedVideoExporter movExporter = new MOVVideoExporter(GetExportMode(dvdFormat, ext), logger, dumpReports);

            do
            {
                var opStartTime = DateTime.Now;
                LogStart(string.Format("Calculating volume {0}", totalDiscs + 1));

                // increment the disc number
                ++totalDiscs;

                // Not applied to the first volume. Example: after a 3600 s first chunk, the second
                // volume starts at 3570 s, and 30 s is added back to secondsleft so that the
                // repeated part is still counted.
                if (discstarttimeseconds > 0)
                {
                    secondsleft += volumeOverlapSec;
                    discstarttimeseconds -= volumeOverlapSec;
                }

                // With CalculateOnly and no target file, this only measures the chunk; its
                // Duration comes back in milliseconds.
                var chunkInfo = await movExporter.ExportVideoChunkAsync(chapter.srcFile, discstarttimeseconds * 1000, (int)(usableDiscCapacityBytes / 1048576), null, chapterDurationSec * 1000, cancel, progress, ChunkedExportFlags.CalculateOnly);

                double chunkDuration = chunkInfo.Duration / 1000.0;
                long chunkSizeKb = chunkInfo.SizeKb;
                // Splits the duration for logging, e.g. 3725.5 s gives h1=1, m1=2, s1=5.5.
                var h1 = (int)(chunkDuration / 3600);
                var rem1 = chunkDuration - h1 * 60 * 60;
                var m1 = (int)(rem1 / 60);
                var s1 = rem1 - m1 * 60;

                // If this chunk and the previous one together would still fit under the capacity,
                // the leftover is merged by stretching the last volume to the chapter end instead
                // of adding a disc. Sizes are in kB of 1024 bytes, hence the factor of 1024.
                if (totalDiscs > 1 && 1024 * (prevSizekB + chunkSizeKb) < usableDiscCapacityBytes)
                {
                    totalDiscs--;
                    returnQueue.Last().MediaEndTime = chapter.Duration;
                    logger.WriteInfoMessage("Merged leftover volume of duration {0:D2}:{1:D2}:{2:F4} and size {3} kB into volume {4}", h1, m1, s1, chunkSizeKb, totalDiscs);
                    break;
                }

                string targetDir = Path.Combine(jobDir, string.Format("disc-{0}", totalDiscs));
                string dvdDir = Path.Combine(targetDir, "DVD");
                string tempDir = Path.Combine(targetDir, "TMP");
                // Start and end are converted back to reference time; the VolumeInfo fields read
                // later by AuthorVolume are set here.
                var vol = new VolumeInfo(string.Format("DVD Volume {0}", totalDiscs), targetDir, SecondsToReferenceTime(discstarttimeseconds), SecondsToReferenceTime(discstarttimeseconds + chunkDuration), chapter.srcFile, totalDiscs, usableDiscCapacityBytes, chunkSizeKb, chapter.Duration, dvdDir, tempDir);
                returnQueue.Enqueue(vol);

                LogEnd(string.Format("Calculating volume {0}", totalDiscs), opStartTime);
                logger.WriteInfoMessage("Calculated span {0} at duration {1:D2}:{2:D2}:{3:F4} and size {4} kB", totalDiscs, h1, m1, s1, chunkSizeKb);

                // The overlap was already added to secondsleft, so only the measured duration is
                // taken off.
                secondsleft -= chunkDuration;
                discstarttimeseconds += chunkDuration;
                prevSizekB = chunkSizeKb;
            } while (secondsleft > 0.0);
            returnQueue.ToList().ForEach(v => logger.WriteInfoMessage("Volume: {0}, {1}, {2}, {3}", v.VolumeName, v.VolumeTargetDir, v.MediaStartTime, v.MediaEndTime));
            logger.WriteInfoMessage("Discs in set: {0}", totalDiscs);

            return returnQueue;
        }

        /// <summary>
        /// Packs the files that AuthorVolume wrote into an ISO and returns its path.
        /// </summary>
        public async Task<string> CreateVolumeImage(VolumeInfo vol, CancellationToken cancel)
        {
            var dvddir = vol.ImageSourceDir;
            var parentdir = vol.TempDir;

            DataDiscCreator discCreator = new DataDiscCreator();
            discCreator.BurnToIso = true;
            // The ISO is named after the volume, e.g. TempDir\DVD Volume 2.iso.
            discCreator.IsoPath = Path.Combine(parentdir, string.Format("{0}.iso", vol.VolumeName));
            var progress = new Progress<DataDiscCreatorProgressArgs>(args => { OnProgressChanged(args.ProgressPercentage); });
            // The disc creator is called synchronously, so it runs on a pool thread to keep the
            // caller free.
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

        /// <summary>
        /// Reference time counts in 100 ns units, so 36,000,000,000 gives 3600 s.
        /// </summary>
        private static double ReferenceTimeToSeconds(long rt)
        {
            return rt / 1e7;
        }

        /// <summary>
        /// Truncates toward zero; 1.23456789 s gives 12,345,678.
        /// </summary>
        private static long SecondsToReferenceTime(double secs)
        {
            return (long)(secs * 1e7);
        }

        private void LogEnd(string op, DateTime opStartTime)
        {
            // The "c" format prints the elapsed time as hh:mm:ss.fffffff.
            logger.WriteInfoMessage("End {0}; Elapsed Time: {1:c}", op, DateTime.Now.Subtract(opStartTime));
        }

        private void LogStart(string op)
        {
            logger.WriteInfoMessage("Start " + op);
        }
    }
}
