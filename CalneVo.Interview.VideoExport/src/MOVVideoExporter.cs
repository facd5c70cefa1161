using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using CalneVo.Interview.FileExporter;
using CalneVo.Interview.ProcUtils;
using CalneVo.Interview.StreamBufferSrcInfo;

using ErrorLog;


namespace CalneVo.Interview.VideoExport
{
    public class MOVVideoExporter : IVideoExporter, IDisposable, IChunkedVideoExporter
    {
        private const int ticksPerMS = 10000;

        private const string cmdExe = "cmd.exe";

        private string ffmpegExe = String.Empty;     
        private string ffprobeExe = String.Empty;   
        private bool useIntermediateFormat;
        private string TmpPath;
      
        //export options
        private int videoBitRate=160000;
        private DecoderLevelEnum decoderLevel = DecoderLevelEnum.Level4_0;                  // available levels: 3.0, 4.0                              
        private int videoTargetCRF = 20;                    // Constant rate factor - video 
        private double videoScaleFactor = 0.5;                 // % for video scale down
        private double videoBufferFactor = 8;               // buffer size as a multiple of the video bitrate
        private int audioBitRate = 64000;                    // Audio bitrate deafult 64kpbs
        private int audioChannels = 1;                       // Audio Channel Layout for remuxing when using custom settings

        private MOVExportMode mode;
                   
        private VideoProfileEnum videoProfile;
        private IProgress<int> m_progress = null;
        private ErrorLogger logger = null;
        public event EventHandler Completed;
        private bool dumpReports = false;

        /// <summary>
        /// Not supported, this exporter computes no hash
        /// </summary>
        public byte[] Hash
        {
            get { throw new NotSupportedException(); }
        }

        #region Construc/Destruc

        public MOVVideoExporter(MOVExportMode _mode,ErrorLogger logger, bool createFFMpegReports)
        {
            // Each exporter gets its own GUID-named temp folder, so parallel exporters never share
            // a progress file; Dispose deletes it.
            TmpPath = Path.Combine(Path.GetTempPath(), System.Guid.NewGuid().ToString());
            System.IO.Directory.CreateDirectory(TmpPath);

            this.logger = logger;
            dumpReports = createFFMpegReports;

            mode = _mode;
            // These three modes use a fixed 3.3 Mbps Baseline profile with 128 kbps audio in place
            // of the field defaults; Custom values are set by the other constructor after this one
            // runs.
            if (mode == MOVExportMode.LargeConversion || mode == MOVExportMode.LargeMP4 || mode == MOVExportMode.StandardMP4)
            {
                videoBitRate = 3300000;
                videoProfile = VideoProfileEnum.Baseline;
                decoderLevel = DecoderLevelEnum.Level4_0;
                audioBitRate = 128000;
            }
        }
        public MOVVideoExporter(ErrorLogger logger, bool createFFMpegReports, int _videoBitRate, VideoProfileEnum _profile, DecoderLevelEnum _level, int _videoTargetCRF,
            double _videoScaleFactor, int _videoBufferFactor, int _audioBitRate, int _audioChannels) : this( MOVExportMode.Custom,logger,createFFMpegReports)
        {
            videoBitRate = _videoBitRate;
            videoProfile = _profile;
            decoderLevel = _level;
            videoTargetCRF = _videoTargetCRF;
            videoScaleFactor = _videoScaleFactor;                
            videoBufferFactor = _videoBufferFactor;          
            audioBitRate = _audioBitRate;                 
            audioChannels = _audioChannels;                      
        }

        #endregion

        public async Task ExportVideoAsync(string videoFile, string outputFile, bool hashSourceFile, CancellationToken cancelToken, IProgress<int> progress)
        {
            await ExportVideoAsync(videoFile, outputFile, hashSourceFile, null, cancelToken, progress);
        }
        public async Task ExportVideoAsync(string videoFile, string outputFile, bool hashSourceFile, double? duration, CancellationToken cancelToken, IProgress<int> progress)
        {
            await DoExportVideo(videoFile, outputFile,  hashSourceFile, duration, cancelToken, progress);
        }




        public async Task<ChunkInfo> ExportVideoChunkAsync(string videoFile, double startOffsetMS, int chunkSizeMB, string outputFile, double fullDurationMS, CancellationToken cancelToken, IProgress<int> progress, ChunkedExportFlags flags = ChunkedExportFlags.None)
        {
           return  await DoExportVideo(videoFile, outputFile, false, fullDurationMS, cancelToken, progress, startOffsetMS, chunkSizeMB, flags);
        }

        private void OnCompleted() {
            // The handler is copied to a local so a subscriber removed on another thread cannot
            // make the null check and the call see different values.
            var h = Completed;
            if (h != null) h(this, new EventArgs());
        }

        public Task<bool> ValidateExportAsync(string outputFile, CancellationToken cancelToken, IProgress<int> progress)
        {
            return Task.Factory.StartNew<bool>(() => ValidateExport(outputFile, cancelToken, progress)); 
        }
        public bool ValidateExport(string outputFile, CancellationToken cancelToken, IProgress<int> progress)
        {             
            return true;
        }

        private void OnProgress(int i)
        {
            if (m_progress != null)
            {
                m_progress.Report(i);
            }
        }

        #region Dispose

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private bool disposed = false;
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;

            
            // disposed is set only inside this branch, so if the folder is already gone the
            // exporter still accepts exports after Dispose.
            if (disposing && Directory.Exists(TmpPath))
            {
                try
                {
                    // Failures while deleting are ignored, so a locked progress file can leave the
                    // folder behind without Dispose throwing.
                    Directory.Delete(TmpPath,true);
                }
                catch (Exception) 
                {                    
                }

                disposed = true;
            }
        }

        #endregion

        private async Task<ChunkInfo> DoExportVideo(string inputFile, string outputFile,  bool hashSourceFile, double? durationMS, CancellationToken cancelToken, IProgress<int> progress, double startOffsetMS=0, int chunkSizeMB = -1, ChunkedExportFlags flags = ChunkedExportFlags.None)
        {

            // Export paths check disposal first because the temp folder holding the progress file
            // is gone after Dispose.
            if (this.disposed)
                throw new ObjectDisposedException("FFMpegConverter");

            EnsureValidCommandLinePath(inputFile, "inputFile");
            if (flags != ChunkedExportFlags.CalculateOnly)
                EnsureValidCommandLinePath(outputFile, "outputFile");

            // The audio probe runs before the source switch because every transcoding path needs
            // the PCM byte order.
            var audioInfo = await StreamBufferSrcInfo.StreamBufferSrcInfo.GetAudioInfoAsync(inputFile, cancelToken, logger);
            bool isBigEndianAudio = audioInfo.encoding == AudioEncoding.PCM_BE;

            // Progress is stored on the instance for OnProgress, so concurrent exports on one
            // exporter would report to whichever progress object was set last.
            m_progress = progress;

            String inExt = Path.GetExtension(inputFile).ToLower();

            //ensure ffmpeg exists 
            UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
            String path = Uri.UnescapeDataString(uri.Path);
            path = Path.GetDirectoryName(path);

            // DVR-MS and WTV sources use the ffmpeg_asfseek.exe binary; all other sources use
            // ffmpeg.exe. Both are expected in the folder of this assembly.
            ffmpegExe = inExt == ".dvr-ms" || inExt == ".wtv" ? Path.Combine(path, "ffmpeg_asfseek.exe") : Path.Combine(path, "ffmpeg.exe");

            // we always go to H264 video, even for DVR-MS so that we can concat multiple chunks losslessly

            String outType = "mp4";
            if (this.mode == MOVExportMode.LargeMP4 || this.mode == MOVExportMode.Remux || this.mode == MOVExportMode.StandardMP4)
                outType = "mp4";
            else
                outType = "mov";

            string inType = "";

            string args1 = "";
            string args2 = "";
            bool isH264AVC = false;
            useIntermediateFormat = false;

            switch (inExt)
            {
                case ".dvr-ms":
                    {
                        // do not attempt to copy the video stream from DVR-MS. Some stray frames and h264 decoding issues will prevent us from exporting in this way
                        // use mpeg2video decoder to read the MPEG2TS stream and re-encode with h264
                        String codecVideo = "mpeg2video";

                        // Stream copy cannot be used for DVR-MS, so both copy modes are rejected
                        // before any process is started.
                        if (mode == MOVExportMode.Remux || mode == MOVExportMode.Recontainer)
                        {

                            // we need to exit here -- cannot remux properly like this
                            throw new Exception("recontainer/remux mode to MOV/MP4 not supported for DVR-MS");
                        }

                        // We're going to make all DVRMS source first intermediate, then finally transcode it to something better. 
                        inType = "asf";
                        // -itsoffset 1 shifts the input timestamps by one second; a genpts/vsync 0
                        // combination keeps frames without duplication or dropping.
                        args1 = "-fflags +genpts -vcodec " + codecVideo + " -vsync 0 -itsoffset 1";   // needed for asf demuxer                        
                        // PCM byte order follows the probed source encoding, so big-endian PCM
                        // audio is decoded as pcm_s16be rather than being misread.
                        args2 = string.Join(" ", new string[]{ "-acodec", isBigEndianAudio ? "pcm_s16be" : "pcm_s16le"});
                        useIntermediateFormat = true;  // allow ffmpeg to auto choose here - chose a "perfect" IF to transcode from                     
                    }
                    break;

                case ".wtv":
                    { 
                        var hasH264Video = false;
                        String codecVideo = "mpeg2video";
                        if (inExt == ".wtv")
                        {
                            switch (await StreamBufferSrcInfo.StreamBufferSrcInfo.HasH264VideoAsync(inputFile, cancelToken, logger))
                            {
                                case true:
                                    {
                                        hasH264Video = true;
                                        codecVideo = "h264";
                                        inType = "wtv";
                                    }
                                    break;

                                //for all other types (e.g. MPEG-2), continue with default H264 encoding params
                                default:
                                    {
                                        hasH264Video = false;
                                        codecVideo = "mpeg2video";
                                        inType = "wtv";
                                    }
                                    break;
                            }
                        }
                        isH264AVC = hasH264Video;

                        // -itsoffset 1 is added only for MPEG-2 WTV video, matching the DVR-MS
                        // path; H.264 WTV sources get no offset.
                        args1 = String.Format("-fflags +genpts -vcodec {0} -vsync 0{1}", codecVideo, !hasH264Video ? " -itsoffset 1" : "");
                        args2 = string.Join(" ", new string[] { "-acodec", isBigEndianAudio ? "pcm_s16be" : "pcm_s16le" });
                        useIntermediateFormat = true;  // allow ffmpeg to auto choose here - chose a "perfect" IF to transcode from                     
                    }
                    break;
                case ".mkv":
                    {
                        //remux option is meaningless here, we need to transcode always here
                        if (mode == MOVExportMode.LargeConversion)
                        {
                            throw new Exception("legacy export mode not supported for .mkv");
                        } 
                        else // MP4, etc transcodes
                        {
                            inType = "matroska"; 
                            args2 = string.Join(" ",new string[] { "-acodec", isBigEndianAudio ? "pcm_s16be"  : "pcm_s16le"}); 
                            useIntermediateFormat = true;
                        }

                    }
                    break;
                case ".mp4":
                    {
                        inType = "mp4";
                        args1 = "-fflags +genpts -vsync 0";
                    }
                    break;     
                default:
                    {
                        throw new Exception("unsupported MOV export source file type:" + inExt);
                    }
                    
            }

            //ss should always be a stream-level parameter for each input file to make sure we select the same offsets for audio and video
            args1 = string.Concat(args1, " -ss ", (startOffsetMS / 1000.0).ToString("0.######", CultureInfo.InvariantCulture));
                      

            String statsFile = "progress.txt";
            String progressArg = Path.Combine(TmpPath, statsFile);

            String progParam = String.Format("-progress \"{0}\"", progressArg);
                    
            //watch out for ffmpeg parameter loading order - ffmpeg will process and open files in the order specified, so input files must come first
            //any parameters for output files must also be given after input files are given.

            if (mode != MOVExportMode.LargeMP4 && mode != MOVExportMode.StandardMP4)
            {
                // -async 1 goes into the input-side arguments for every mode except the two MP4
                // modes.
                args2 += " -async 1";
            }

            String readsrc = string.Format(" {0} {1} -f {2} -i \"{3}\"", args2, args1, inType, inputFile);

            String audioparams = "";
            String videoparams = "";


            //add codec params from settings, they will override the ones below
            if (mode == MOVExportMode.Custom)
            {
                audioparams = string.Join(" ",new string[] { "-b:a",audioBitRate.ToString(),"-ac",audioChannels.ToString() });
            }
            else if (mode == MOVExportMode.LargeMP4 || mode == MOVExportMode.StandardMP4)
            {              
                audioparams = string.Join(" ", new string[] { "-b:a", audioBitRate.ToString()});
            }    


            String profileOut = "";
            switch (decoderLevel)
            {
                case DecoderLevelEnum.Level3_0: profileOut = "3.0"; break;
                case DecoderLevelEnum.Level4_0: profileOut = "4.0"; break;
            }
             
            switch (mode)
            {
                 case MOVExportMode.Custom: 
                     {
                        // assume avc1 h264 for all custom remux settings exporting of MP4
                         if (inExt == ".mp4")
                        {
                            audioparams = "-acodec copy";
                        }
                        else
                        {
                            audioparams = String.Join(" ", new string[]{ "-acodec", "aac", "-b:a", audioBitRate.ToString(),"-ac", audioChannels.ToString() });
                        }
                        

                        // The width is scaled, halved, truncated and doubled so it is always even,
                        // as H.264 requires; -2 makes the height follow the aspect ratio, also
                        // rounded to even. With a factor of 0.5 and a 1920-wide source:
                        // trunc(960/2)*2 = 960.
                        String videofilter = string.Format(CultureInfo.InvariantCulture, "scale=trunc(iw*{0}/2)*2:-2",this.videoScaleFactor); //resize for hi res videos, note the w/2 is needed to preserve aspect ratio

                        // The buffer size is videoBitRate times videoBufferFactor, so the defaults
                        // give 160000 * 8 = 1280000. Output is forced to 30000/1001 fps with a
                        // matching track timescale so separately exported chunks line up when
                        // concatenated.
                        videoparams = String.Join(" ", new string[]{ "-vcodec libx264 -vf " + videofilter,"-profile:v",videoProfile.ToString().ToLower(),"-level",profileOut,"-crf", this.videoTargetCRF.ToString(),"-maxrate",videoBitRate.ToString(),"-bufsize", (videoBitRate*videoBufferFactor).ToString(),"-r 30k/1001 -video_track_timescale 30k" });
                        break;
                     }

                case MOVExportMode.LargeConversion:
                    {
                        audioparams = "-acodec pcm_s16le"; //force pcm audio for max compatibility
                        videoparams =  string.Join(" ", new string[] { "-vcodec libx264", "-profile:v",videoProfile.ToString().ToLower(),"-level",profileOut,"-b:v" ,videoBitRate.ToString() ,"-r 30k/1001 -video_track_timescale 30k"});                       
                    }
                    break;
                case MOVExportMode.LargeMP4:
                    {
                        audioparams = string.Join(" ", new string[] { "-acodec", "aac", "-b:a", audioBitRate.ToString()});
                        // LargeMP4 copies the video for MKV, DVR-MS and WTV sources whatever their
                        // codec, unlike StandardMP4.
                        if (inExt == ".mkv" || inExt.Equals(".dvr-ms") || inExt.Equals(".wtv"))
                            videoparams = "-vcodec copy";
                        else
                        {
                            videoparams = String.Join(" ", new string[]{ "-vcodec libx264", "-profile:v",videoProfile.ToString().ToLower(),"-level",profileOut,"-b:v" ,videoBitRate.ToString(),"-r 30k/1001 -video_track_timescale 30k"});
                        }
                    }
                    break;
                case MOVExportMode.StandardMP4:
                    {
                        audioparams = string.Join(" ", new string[] { "-acodec", "aac", "-b:a", audioBitRate.ToString()});
                        // The video stream is copied only when the source is already H.264 (MKV,
                        // or WTV whose probe reported H.264); other WTV and DVR-MS sources are
                        // re-encoded with libx264.
                        if (inExt == ".mkv" || (inExt.Equals(".wtv") && isH264AVC))
                        {
                            videoparams = "-vcodec copy";
                        }
                        else
                        {
                             videoparams = String.Join(" ", new string[]{ "-vcodec libx264", "-profile:v",videoProfile.ToString().ToLower(),"-level",profileOut,"-b:v" ,videoBitRate.ToString() ,"-r 30k/1001 -video_track_timescale 30k"});

                        }
                    }
                    break;
                case MOVExportMode.Recontainer: 
                case MOVExportMode.Remux: 
                    {
                        audioparams = "-acodec copy";
                        videoparams = "-vcodec copy";
                    }
                    break;                   
            }


            if (chunkSizeMB > 0)
            {
                // The encoder's -fs limit stops writing once the output reaches this many
                // megabytes, which is what splits an export into chunks; the caller advances
                // startOffsetMS using the returned Duration.
                videoparams += " -fs " + chunkSizeMB.ToString() + "M";
            }

            
            // In a CalculateOnly run the output goes to the NUL device, so the encoder does all
            // the work and reports a size and duration, but no file is written and outputFile is
            // never validated.
            String destString = string.Format(" {0} {1} -f {2}  \"{3}\"", audioparams, videoparams, outType, flags == ChunkedExportFlags.CalculateOnly ? "NUL" : outputFile);

            string cmdstr = "";
            if (useIntermediateFormat)
            {
                // Two encoder processes are piped: the first demuxes the source, copies the video
                // and decodes audio to 16-bit little-endian PCM in NUT on stdout; the second reads
                // stdin, writes the progress file and applies the final audio and video settings.
                // Only the second process gets the -progress argument, so progress tracks the
                // final encode. The piped input is read from its start without a seek (-ss): a
                // seek on the pipe skips to a later syncpoint and loses the first seconds.
                cmdstr = String.Format("\"{0}\" {1} -y -loglevel quiet {3} -acodec pcm_s16le -vcodec copy -f nut - | \"{0}\" -y -loglevel quiet {2} -i - {4} ",
                                            ffmpegExe,
                                            (dumpReports == true ? "-report " : " "),
                                            progParam,
                                            readsrc,
                                            destString
                                            );
            }
            else
            {
                cmdstr = String.Format("\"{0}\" {1} -y -loglevel quiet {2} {3} {4}",
                    ffmpegExe,
                    dumpReports == true ? "-report " : " ",

                    progParam,
                    readsrc,
                    destString
                    );
            }

            
            // The progress file is created empty before the run so the watcher has a file to open
            // before the encoder first writes to it.
            File.Create(progressArg).Close();            
            // cmd.exe strips the first and last quote of a /c string that starts with a quote, so
            // the whole command is wrapped in an extra pair of quotes to keep the quoted encoder
            // path and file paths intact.
            string args = String.Format("/c \"{0} \"", cmdstr);

            if (logger != null)
                logger.WriteDebugMessage(String.Format("FFMpeg command line: {0}", args));            

            IProcessRunner console = new FFMpegRunner(progressArg);

            // Progress is tracked only with a positive duration. The watcher compares the
            // encoder's microsecond counter against durationMS * 1000, so 60000 ms gives a
            // 60000000 µs end point.
            if (durationMS.HasValue && durationMS > 0)
            {
                // when the duration is known, watch the progress file to report progress
                await console.RunCommandWithFFMpegWatcher(cmdExe, args, cancelToken, logger, TmpPath, statsFile, ProcUtils.ProcUtils.ProgressMetric.Microseconds, 0, (long)(1000 * durationMS), -1, OnProgress);                
            }
            else
            {
                await console.RunCommand(cmdExe, args, cancelToken, logger);    
            }


            // Duration and SizeKb come from the runner after the process exits, and give the chunk
            // caller the length and size actually written.
            return new ChunkInfo() { Duration = console.Duration, SizeKb = console.SizeKb };
        }

        // file paths are placed in double quotes on the cmd.exe command line, so they must not contain quotes or other characters invalid in paths
        private static void EnsureValidCommandLinePath(string path, string paramName)
        {
            if (path == null)
                throw new ArgumentNullException(paramName);
            if (path.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
                throw new ArgumentException("Path contains invalid characters: " + path, paramName);
        }




    
    }
}
