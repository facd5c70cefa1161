/*
 * Splits a single-chapter video into DVD-sized volumes, then turns each volume into a DVD-Video
 * folder and an ISO image by running the ffmpeg, dvdauthor and mkisofs executables that sit beside
 * the application. CalculateVolumes runs ffmpeg as a dry run into the null device, capped at the
 * usable disc capacity, and reads the final size and time that ffmpeg reports to find where each
 * disc ends. The VolumeInfo queue it returns carries start and end times and directories into
 * AuthorVolume and then CreateVolumeImage, which are called per volume. Times are held in
 * 100-nanosecond reference units and turned into seconds only for command-line arguments, and
 * every stage reports percentages through ProgressChanged.
 */
using ErrorLog;
using CalneVo.Interview.DVD;
using CalneVo.Interview.ProcUtils;
using CalneVo.Interview.StreamBufferSrcInfo;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace CalneVo.Interview.DVD
{
    /// <summary>
    /// The field defaults below are what the parameterless constructor leaves in place; the other
    /// constructor overwrites every one of them.
    /// </summary>
    public class DvdVideoVolumeCreator : IDvdVolumeCreator
    {
        #region member variables
        ErrorLogger logger;
        /// <summary>
        /// Seconds each volume after the first is moved back, so it repeats the end of the previous
        /// volume.
        /// </summary>
        int volumeOverlapSec = 30;
        /// <summary>
        /// Per-process timeouts in seconds for the sizing run, the title authoring pipeline and the
        /// table-of-contents step.
        /// </summary>
        int volumeCalcTimeoutSec = 5 * 60;
        int authorTitleTimeoutSec = 30 * 60;
        int authorTOCTimeoutSec = 5 * 60;
        /// <summary>
        /// When true, every ffmpeg call also gets -report.
        /// </summary>
        bool dumpReports = false;
        public event ProgressChangedEventHandler ProgressChanged;
        #endregion

        #region public methods

        public DvdVideoVolumeCreator() { }

        public DvdVideoVolumeCreator(ErrorLogger logger, int volumeOverlapSec,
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
        /// Requires exactly one chapter and returns the volumes in disc order; the last volume may
        /// be stretched to the chapter end when the leftover is small enough to share the previous
        /// disc.
        /// </summary>
        public async Task<Queue<VolumeInfo>> CalculateVolumes(string jobDir, DVDTitle title, long usableDiscCapacityBytes, CancellationToken cancel)
        {
            if (title.Chapters.Count != 1)
                throw new Exception("unexpected chapter count");

            var chapter = title.Chapters[0];
            var returnQueue = new Queue<VolumeInfo>();

            var audioInfo = await StreamBufferSrcInfo.StreamBufferSrcInfo.GetAudioInfoAsync(chapter.srcFile,
                cancel, logger);
            // LPCM input changes which PCM codecs are chosen for the non-VOB branch below.
            bool hasLPCM = audioInfo.encoding == AudioEncoding.LPCM;

            // -stats keeps ffmpeg's size/time summary on standard error even at fatal log level,
            // and the parse after the run depends on that summary line.
            string mainargs = "-y -loglevel fatal -stats" + (dumpReports ? " -report" : "");
            double discstarttimeseconds = 0;

            int totalDiscs = 0;
            long sizekB = 0, prevSizekB = 0;

            // left over seconds in the video source we still have to calculate
            var timeleftseconds = ReferenceTimeToSeconds(chapter.Duration);
            var progressFileName = "progress.txt";
            var progressFilePath = Path.Combine(jobDir, progressFileName);
            var progressarg = string.Format("-progress \"{0}\"", progressFilePath);
            // Whole-chapter length in microseconds; the watcher uses it as the 100% mark, so
            // percentages span the entire job rather than one volume.
            long durationMicrosecs = (long)(1000000.0 * ReferenceTimeToSeconds(chapter.Duration));

            OnProgressChanged(0);

            do
            {
                ++totalDiscs;
                DateTime opStartTime = DateTime.Now;
                LogStart(string.Format("Calculating volume {0}", totalDiscs));
                // Every volume after the first starts volumeOverlapSec earlier and adds that time
                // back to what is left; e.g. a first span of 1800 s gives a second start of 1770
                // s.
                if (discstarttimeseconds > 0)
                {
                    timeleftseconds += volumeOverlapSec;
                    discstarttimeseconds -= volumeOverlapSec;
                }

                // These output-side options keep the frames before the first keyframe and place
                // output seeking at zero, since the real seek is done on the input.
                string codecSrcArg = "-copyinkf -ss 0";

                // build the pre (input) args
                string tsarg = string.Format("-ss {0:F3}", discstarttimeseconds);
                string ffmpegAudioArgs;
                string ffmpegsnkAudioArgs;
                // .dvr-ms sources use the alternate seeking build; the VOB branch sets the path
                // back to the standard build.
                string ffmpegexe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, chapter.srcFile.EndsWith("dvr-ms", StringComparison.InvariantCultureIgnoreCase) ? "ffmpeg_asfseek.exe" : "ffmpeg.exe");
                if (chapter.srcFile.EndsWith("vob", StringComparison.InvariantCultureIgnoreCase))
                {
                    ffmpegexe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ffmpeg.exe");
                    // VOB audio is decoded as DVD PCM downmixed to stereo and re-encoded as
                    // big-endian 16-bit PCM for the DVD muxer.
                    ffmpegAudioArgs = "-ac 2 -acodec pcm_dvd";
                    ffmpegsnkAudioArgs = "-acodec pcm_s16be";
                }
                else
                {
                    // LPCM sources are read as big-endian and copied through; other sources are
                    // read as little-endian and converted to big-endian on output.
                    ffmpegAudioArgs = "-acodec " + (hasLPCM ? "pcm_s16be" : "pcm_s16le");
                    ffmpegsnkAudioArgs = "-acodec " + (hasLPCM ? "copy" : "pcm_s16be");
                }

                // -ss before -i is an input seek, so each dry run starts decoding at the current
                // disc start.
                string preargs = string.Format("-async 1 {0} -fflags +genpts  {1} -i \"{2}\"", ffmpegAudioArgs, tsarg, chapter.srcFile);
                // -fs stops ffmpeg once the output reaches the disc capacity, and the output goes
                // to NUL because only the reported size and time are needed.
                string postargs = string.Format("{0} -fs {1} -vcodec copy {2} -f dvd NUL", codecSrcArg, usableDiscCapacityBytes, ffmpegsnkAudioArgs);
                var ffmpegargs = progressarg + " " + mainargs + " " + preargs + " " + postargs;

                // clear progress file before we start so we can tail it
                File.Create(progressFilePath).Close();

                var debugLogMsg = string.Format("FFMpeg arguments: {0}", ffmpegargs);

                logger.WriteDebugMessage(debugLogMsg);

                // The watcher tails the progress file written by -progress, offsets it by this
                // disc's start in microseconds and scales against the whole chapter length.
                var results = await ProcUtils.ProcUtils.RunCommandWithTimeoutAndFFMpegWatcher(ffmpegexe, ffmpegargs,
                    cancel, logger, volumeCalcTimeoutSec, jobDir, progressFileName, 
                    ProcUtils.ProcUtils.ProgressMetric.ByTimeMicroSeconds, (long)(discstarttimeseconds * 1000000.0),
                    durationMicrosecs, -1,
                    new Action<int>(OnProgressChanged));

                // parse out the output size and duration from ffmpeg:
                // Lsize= 4616kB time=1000.22 bitrate=1859.0kbits/s
                Regex rgx = new Regex(@"Lsize=\s*(\d+)([km])B time=(\d+):(\d+):(\S+)",
                    RegexOptions.IgnoreCase);

                // Only the last standard-error line is parsed; an empty error stream makes Last()
                // throw.
                var line = results.StandardError.Last();
                var match = rgx.Match(line);
                if (!match.Success)
                    throw new ApplicationException("Could not calculate disc count from video (could not parse size/duration)");

                // Group 1 is the size number and group 2 its unit letter.
                sizekB = long.Parse(match.Groups[1].Value);
                // An 'm' suffix is scaled by 1024 so sizes stay in kB, e.g. "4mB" gives 4096 kB.
                if (char.Parse(match.Groups[2].Value) == 'm')
                    sizekB *= 1024;

                var spanHours = int.Parse(match.Groups[3].Value);
                var spanMinutes = int.Parse(match.Groups[4].Value);
                var spanSeconds = double.Parse(match.Groups[5].Value);
                // Hours, minutes and seconds fold into seconds; e.g. 1:02:05.5 gives 5.5 + 60 × (2
                // + 60 × 1) = 3725.5.
                var spanTotalSeconds = spanSeconds + 60 * (spanMinutes + 60 * spanHours);

                //if there is enough capacity in current disc, to store addition volume as well then merge it with current volume
                if (totalDiscs > 1 && 1024L * (prevSizekB + sizekB) < usableDiscCapacityBytes)
                {
                    --totalDiscs;

                    // update the end time of the last volumn with the max end contained by the job
                    returnQueue.Last().MediaEndTime = chapter.Duration;

                    logger.WriteDebugMessage("Merged leftover volume of duration {0:D2}:{1:D2}:{2:F4} and size {3} kB into volume {4}", spanHours, spanMinutes, spanSeconds, sizekB, totalDiscs);
                    break;
                }
                // Each volume gets disc-N under the job directory, with DVD for the authored image
                // and TMP for scratch files and the ISO.
                string volumedir = Path.Combine(jobDir, string.Format("disc-{0}", totalDiscs));
                string imagedir = Path.Combine(volumedir, "DVD");
                string tempdir = Path.Combine(volumedir, "TMP");

                // The volume end is its start plus the measured span, converted back to reference
                // time.
                var vol = new VolumeInfo(string.Format("DVD Volume {0}", totalDiscs),
                    volumedir,
                    SecondsToReferenceTime(discstarttimeseconds),
                    SecondsToReferenceTime(discstarttimeseconds + spanTotalSeconds),
                    chapter.srcFile, totalDiscs, usableDiscCapacityBytes, sizekB, chapter.Duration,
                    imagedir, tempdir);
                returnQueue.Enqueue(vol);

                LogEnd(string.Format("Calculating volume {0}", totalDiscs), opStartTime);
                logger.WriteInfoMessage("Calculated span {0} at duration {1:D2}:{2:D2}:{3:F4} and size {4} kB",
                    totalDiscs, spanHours, spanMinutes, spanSeconds, sizekB);

                // Less time is left and the next start moves forward by the measured span; the
                // overlap is taken off again at the top of the next pass.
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
        /// Wipes and recreates both volume directories, pipes ffmpeg's DVD mux output into
        /// dvdauthor to build the title set, then runs dvdauthor again for the table of contents,
        /// throwing if the expected files are missing after either step.
        /// </summary>
        public async Task AuthorVolume(VolumeInfo vol, CancellationToken cancel, bool isFirstDisc, bool isLastDisc)
        {
            var imagedir = vol.ImageSourceDir;
            var tempdir = vol.TempDir;

            if (Directory.Exists(imagedir))
                Directory.Delete(imagedir, true);
            Directory.CreateDirectory(imagedir);
            if (Directory.Exists(tempdir))
                Directory.Delete(tempdir, true);
            Directory.CreateDirectory(tempdir);
            var progressFileName = "progress.txt";
            var progressFilePath = Path.Combine(tempdir, progressFileName);
            var progressarg = string.Format("-progress \"{0}\"", progressFilePath);
            // The progress file is created empty before the run so the watcher tails only this
            // run's output.
            File.Create(progressFilePath).Close();

            // The last disc gets no -t and runs to the end of the source, which also covers a
            // merged leftover; e.g. start 1770 s and end 3570 s give "-t 1800.000".
            var durationarg = isLastDisc ? "" : string.Format("-t {0:F3}", ReferenceTimeToSeconds(vol.MediaEndTime) - ReferenceTimeToSeconds(vol.MediaStartTime));
            var audioInfo = await StreamBufferSrcInfo.StreamBufferSrcInfo.GetAudioInfoAsync(vol.SourceFile,
                cancel, logger);
            bool hasLPCM = audioInfo.encoding == AudioEncoding.LPCM;
            // The first disc gets no -ss, so it starts at the very beginning of the source.
            var ssarg = isFirstDisc ? "" : string.Format("-ss {0:F3}", ReferenceTimeToSeconds(vol.MediaStartTime));

            string volcmdline;
            string ffmpegAudioArgs;
            string ffmpegsnkAudioArgs;
            string ffmpegexe;
            var generalargs = "-y -loglevel fatal " + (dumpReports ? "-report " : "");
            // VOB sources use two chained ffmpeg runs: the first seeks, trims and writes NUT to
            // standard output, and the second reads it, resets timestamps to zero, writes the
            // progress file and muxes DVD output.
            if (vol.SourceFile.EndsWith("vob", StringComparison.InvariantCultureIgnoreCase))
            {
                ffmpegexe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ffmpeg.exe");
                ffmpegAudioArgs = "-acodec pcm_dvd";
                ffmpegsnkAudioArgs = "-acodec pcm_s16be";
                string starttimearg = "-copyinkf -copyts -start_at_zero -ss 0";

                volcmdline = string.Format("\"{0}\" {1} {2} -fflags +genpts {3} {4} -i \"{5}\"  {6} -vcodec copy {7} -f nut - " +
                    "| \"{0}\" {1} -async 1 {7} {8} -i - -copyinkf -copyts -start_at_zero -avoid_negative_ts make_zero -acodec copy -vcodec copy -f dvd - ",
                ffmpegexe,
                generalargs,
                ffmpegAudioArgs,
                ssarg,
                durationarg,
                vol.SourceFile,
                starttimearg,
                ffmpegsnkAudioArgs,
                progressarg);
            }
            else
            {
                ffmpegexe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, vol.SourceFile.EndsWith("dvr-ms", StringComparison.InvariantCultureIgnoreCase) ? "ffmpeg_asfseek.exe" : "ffmpeg.exe");
                ffmpegAudioArgs = "-acodec " + (hasLPCM ? "pcm_s16be" : "pcm_s16le");
                ffmpegsnkAudioArgs = "-acodec " + (hasLPCM ? "copy" : "pcm_s16be");

                string starttimearg = "-copyinkf -ss 0";

                // Other sources use a single ffmpeg with the seek before -i and the -t length
                // after it, writing the DVD stream to standard output.
                volcmdline = string.Format("\"{0}\" {1} {2} -async 1 -fflags +genpts {3} -i \"{5}\" {6} {4} -vcodec copy {7} -f dvd - ",
                ffmpegexe,
                generalargs + " " + progressarg,
                ffmpegAudioArgs,
                ssarg,
                durationarg,
                vol.SourceFile,
                starttimearg,
                ffmpegsnkAudioArgs);
            }

            // dvdauthor reads the MPEG stream from standard input and writes a title set into the
            // image directory.
            string dvdauthorargs = string.Format("--nowarnings -t -f - -o \"{0}\" -i post=\"exit;\"",
                imagedir);

            // Progress counts from zero to the volume's own length, because the output timestamps
            // start at zero.
            var trueDurationMicros = (long)(1000000.0 * ReferenceTimeToSeconds(vol.MediaEndTime - vol.MediaStartTime));

            volcmdline += string.Format(" | \"{0}\" {1}", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dvdauthor.exe"), dvdauthorargs);

            var debugLogMsg = string.Format("dvdauthor command: {0}", volcmdline);

            logger.WriteDebugMessage(debugLogMsg);

            // we have to use cmd.exe here so that the pipe works properly
            //  fork all three processes at once and give pipe behavior
            volcmdline = "/c \"" + volcmdline + "\"";
            await ProcUtils.ProcUtils.RunCommandWithTimeoutAndFFMpegWatcher("cmd.exe", volcmdline, cancel, logger, authorTitleTimeoutSec,
                tempdir, progressFileName, ProcUtils.ProcUtils.ProgressMetric.ByTimeMicroSeconds, 0L, trueDurationMicros, 100, OnProgressChanged);

            if (!FilesExist(Path.Combine(imagedir, "VIDEO_TS"),
                new string[] { "VTS_01_0.BUP", "VTS_01_0.IFO", "VTS_01_1.VOB" }))
                throw new ApplicationException("Expected files not created while authoring title");

            // -T writes the table of contents and needs the title set from the previous step to
            // already exist in the image directory.
            var dvdauthor2args = "--nowarnings -T " + "-o \"" + imagedir + "\"";
            await ProcUtils.ProcUtils.RunCommandWithTimeout(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dvdauthor.exe"),
                dvdauthor2args, cancel, logger, authorTOCTimeoutSec);

            if (!FilesExist(Path.Combine(imagedir, "VIDEO_TS"), new string[] { "VIDEO_TS.BUP", "VIDEO_TS.IFO" }))
                throw new ApplicationException("Expected files not created while authoring table of contents");
        }

        /// <summary>
        /// Builds a DVD-Video ISO from the image directory into the temp directory, named after the
        /// volume, and returns its path.
        /// </summary>
        public async Task<string> CreateVolumeImage(VolumeInfo vol, CancellationToken cancel)
        {
            var imagedir = vol.ImageSourceDir;
            var tempdir = vol.TempDir;
            var isoFile = Path.Combine(tempdir, string.Format("{0}.iso", vol.VolumeName));

            // this explicitly doesn't add the "-v" to output progress. because otherwise we'd have to scrape every last byte of output.
            // instead we have a regex for matching progress id
            var progressRgx = new Regex(@"^\s+([0-9]{1,3})\.?[0-9]*%"); // 0 to 100% -- splitting the multbyte check as a 'just-in-case' if matching EOL
            // The volume name doubles as the disc volume label.
            var mkisofsargs = string.Format("-dvd-video -V \"{2}\" -publisher \"Ralrodor, Inc\" -A \"CalneVo Interviewer\" -o \"{0}\" \"{1}\"", isoFile, imagedir,
                vol.VolumeName);
            var mkisofscmd = string.Format("{0} {1}", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mkisofs.exe"), mkisofsargs);
            logger.WriteDebugMessage(mkisofscmd);
            await ProcUtils.ProcUtils.RunCommandWithTimeout(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mkisofs.exe"),
                mkisofsargs, cancel, logger, authorTitleTimeoutSec, null,
                new Action<string>(s =>
                {
                    // Each output line is tested; e.g. "  45.23% done" yields group 1 "45" and
                    // reports 45.
                    if (progressRgx.IsMatch(s))
                    {
                        Int32 progress = 0;
                        if (Int32.TryParse(progressRgx.Match(s).Groups[1].Value, out progress))
                            OnProgressChanged(progress);
                    }
                }));
            return isoFile;
        }
        #endregion

        #region private methods

        /// <summary>
        /// Raises ProgressChanged on the calling thread with no user state.
        /// </summary>
        private void OnProgressChanged(int percent)
        {
            if (ProgressChanged != null)
                ProgressChanged(this, new ProgressChangedEventArgs(percent, null));
        }

        /// <summary>
        /// Reference time counts 10,000,000 units per second; e.g. 36,000,000,000 gives 3600.0.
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

        /// <summary>
        /// Returns false at the first missing file, and true for an empty list.
        /// </summary>
        private bool FilesExist(string rootDir, string[] paths)
        {
            foreach (var p in paths)
            {
                if (!File.Exists(Path.Combine(rootDir, p)))
                    return false;
            }
            return true;
        }

        private void LogEnd(string op, DateTime opStartTime)
        {
            // {1:c} prints the elapsed TimeSpan in constant format, e.g. 00:02:05.1234567.
            logger.WriteInfoMessage("End {0}; Elapsed Time: {1:c}", op, DateTime.Now.Subtract(opStartTime));
        }
        private void LogStart(string op)
        {
            logger.WriteInfoMessage("Start " + op);
        }
        #endregion

    }
}
