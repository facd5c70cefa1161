using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CalneVo.Interview.AudioExport;
using CalneVo.Interview.FileExporter;
using ErrorLog;

namespace CalneVo.Interview.VideoExport
{
    /// <summary>
    /// The client's exporters of a recording file, optionally hashing the source first. Where
    /// 020 has an exporter for the conversion, it does the work; the others run ffmpeg with their
    /// own output options.
    /// </summary>
    public abstract class FFmpegExporterBase : IVideoExporter
    {
        private readonly FileHelper fileHelper;
        private readonly IVideoExporter served;

        protected FFmpegExporterBase(FileHelper fileHelper, IVideoExporter served = null)
        {
            this.fileHelper = fileHelper ?? new FileHelper();
            this.served = served;
        }

        /// <summary>Whether the graphics card's H.264 encoder may be used; 020's exporters and the MPEG-2 encoder choose their own.</summary>
        public bool CanUseHWAccel { get; set; }

        public byte[] Hash { get; private set; }

        public event EventHandler Completed;

        protected virtual string OutputOptions { get { return null; } }

        public Task ExportVideoAsync(string videoFile, string outputFile, bool hashSourceFile, CancellationToken cancel, IProgress<int> progress)
        {
            return ExportVideoAsync(videoFile, outputFile, hashSourceFile, null, cancel, progress);
        }

        public async Task ExportVideoAsync(string videoFile, string outputFile, bool hashSourceFile, double? duration, CancellationToken cancel, IProgress<int> progress)
        {
            if (hashSourceFile)
                Hash = await fileHelper.HashFileAsync(videoFile, cancel, null);
            if (served != null)
                await served.ExportVideoAsync(videoFile, outputFile, false, duration, cancel, progress);
            else
                await FFmpegTool.RunAsync($"-i \"{videoFile}\" {OutputOptions} \"{outputFile}\"", false, cancel, progress, null);
            Completed?.Invoke(this, EventArgs.Empty);
        }

        public Task<bool> ValidateExportAsync(string outputFile, CancellationToken cancel, IProgress<int> progress)
        {
            if (served != null)
                return served.ValidateExportAsync(outputFile, cancel, progress);
            return Task.FromResult(System.IO.File.Exists(outputFile) && new System.IO.FileInfo(outputFile).Length > 0);
        }

        public void Dispose()
        {
            served?.Dispose();
        }
    }

    /// <summary>MPEG-2 program stream, streams copied.</summary>
    public class FFmpegMPGFileCopyExporter : FFmpegExporterBase
    {
        public FFmpegMPGFileCopyExporter(FileHelper fileHelper) : base(fileHelper) { }

        protected override string OutputOptions { get { return "-c copy -f vob"; } }
    }

    /// <summary>MPEG-2 program stream, re-encoded.</summary>
    public class FFMPEGToMPGExporter : FFmpegExporterBase
    {
        public FFMPEGToMPGExporter() : base(null) { }

        protected override string OutputOptions { get { return "-c:v mpeg2video -q:v 2 -c:a mp2 -f vob"; } }
    }

    /// <summary>MP4 with the video copied into the new container (020's MOV exporter, MP4 mode).</summary>
    public class FFmpegMP4ContainerOnlyConversionExporter : FFmpegExporterBase
    {
        public FFmpegMP4ContainerOnlyConversionExporter(FileHelper fileHelper) : base(fileHelper, new MOVVideoExporter(MOVExportMode.MP4, null, false)) { }
    }

    /// <summary>MP4 as H.264 and AAC (020's MOV exporter, standard mode).</summary>
    public class FFmpegMP4TranscodeExporter : FFmpegExporterBase
    {
        public FFmpegMP4TranscodeExporter(FileHelper fileHelper) : base(fileHelper, new MOVVideoExporter(MOVExportMode.Standard, null, false)) { }
    }

    /// <summary>QuickTime movie keeping the recording's streams (020's MOV exporter, original video settings).</summary>
    public class MovieKitExporter : FFmpegExporterBase
    {
        public MovieKitExporter(FileHelper fileHelper, ErrorLogger logger) : base(fileHelper, new MOVVideoExporter(MOVExportMode.OriginalVideoSettings, logger, false)) { }
    }

    /// <summary>What ffprobe tells of a recording file. Status: 0 readable, -1 unreadable (corrupt), -2 encrypted.</summary>
    public class MKVFileInfo
    {
        public int Status { get; set; } = -3;
        public string[] Streams { get; set; } = new string[0];
    }

    public static class FFMpegHelpers
    {
        public static async Task<MKVFileInfo> GetMKVInfoEx(string file, string password, ErrorLogger logger, bool isOriginalRecording)
        {
            var result = await ProcUtils.ProcUtils.RunCommand(FFmpegTool.ExePath("ffprobe"),
                $"-v error -show_entries stream=codec_type,codec_name:stream_tags=encryption -of csv=p=0 \"{file}\"", default, logger);
            var lines = result.StandardOutput ?? new string[0];
            int status = result.ExitCode != 0 ? -1 : lines.Any(l => l.Split(',').Length > 2 && l.Split(',')[2].Length > 0) ? -2 : 0;
            return new MKVFileInfo { Status = status, Streams = lines };
        }
    }
}

namespace CalneVo.Interview.Services.Helpers
{
    public static class HWAccel
    {
        /// <summary>True when ffmpeg offers the graphics card's H.264 encoder.</summary>
        public static bool CanUseHWAccelForEncode()
        {
            try
            {
                var result = ProcUtils.ProcUtils.RunCommand(CalneVo.Interview.AudioExport.FFmpegTool.ExePath("ffmpeg"), "-hide_banner -encoders").GetAwaiter().GetResult();
                return result.ExitCode == 0 && (result.StandardOutput ?? new string[0]).Any(l => l.Contains("h264_nvenc"));
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
