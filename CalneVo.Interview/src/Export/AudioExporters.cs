using System;
using System.Threading;
using System.Threading.Tasks;
using ErrorLog;

namespace CalneVo.Interview.AudioExport
{
    public class AudioExporterException : Exception
    {
        public AudioExporterException(string message) : base(message) { }
    }

    /// <summary>Writes the audio of a recording to a file; returns ffmpeg's exit code (0).</summary>
    public interface IAudioExporter : IDisposable
    {
        int ExportAudio(bool hasLPCM, string sourceFile, string outputFile, CancellationToken cancel, IProgress<int> progress);
    }

    /// <summary>Audio as 16-bit PCM WAV.</summary>
    public class WAVAudioExporter : IAudioExporter
    {
        private readonly bool createFFMpegReports;

        public WAVAudioExporter(bool createFFMpegReports)
        {
            this.createFFMpegReports = createFFMpegReports;
        }

        public int ExportAudio(bool hasLPCM, string sourceFile, string outputFile, CancellationToken cancel, IProgress<int> progress)
        {
            return FFmpegTool.RunAsync($"-i \"{sourceFile}\" -vn -acodec pcm_s16le \"{outputFile}\"", createFFMpegReports, cancel, progress, null).GetAwaiter().GetResult();
        }

        public void Dispose() { }
    }

    /// <summary>
    /// Audio compressed in the format the output file's extension names (.wma, .mp3, ...).
    /// LPCM sources are read as big-endian 16-bit PCM.
    /// </summary>
    public class WMAAudioExporter2 : IAudioExporter
    {
        private readonly ErrorLogger logger;
        private readonly bool createFFMpegReports;

        public WMAAudioExporter2(ErrorLogger logger, bool createFFMpegReports)
        {
            this.logger = logger;
            this.createFFMpegReports = createFFMpegReports;
        }

        public int ExportAudio(bool hasLPCM, string sourceFile, string outputFile, CancellationToken cancel, IProgress<int> progress)
        {
            string input = (hasLPCM ? "-acodec pcm_s16be " : "") + $"-i \"{sourceFile}\"";
            return FFmpegTool.RunAsync($"{input} -vn \"{outputFile}\"", createFFMpegReports, cancel, progress, logger).GetAwaiter().GetResult();
        }

        public void Dispose() { }
    }

    /// <summary>Audio of a recording in the format the output file's extension names.</summary>
    public class AudioExporter
    {
        public Task<int> ExportAudioAsync(string sourceFile, string outputFile, CancellationToken cancel, IProgress<int> progress)
        {
            return FFmpegTool.RunAsync($"-i \"{sourceFile}\" -vn \"{outputFile}\"", false, cancel, progress, null);
        }
    }

    /// <summary>Audio of a recording file (a WASP card's Matroska file included).</summary>
    public class FFmpegMKVToAudioExporter
    {
        public Task ExportVideoAsync(string sourceFile, string outputFile, bool hashSourceFile, CancellationToken cancel, IProgress<int> progress)
        {
            return ExportAudioAsync(sourceFile, outputFile, cancel, progress);
        }

        public Task ExportAudioAsync(string sourceFile, string outputFile, CancellationToken cancel, IProgress<int> progress)
        {
            return FFmpegTool.RunAsync($"-i \"{sourceFile}\" -vn \"{outputFile}\"", false, cancel, progress, null);
        }
    }
}
