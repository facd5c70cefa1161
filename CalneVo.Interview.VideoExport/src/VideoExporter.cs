/*
 * Declares the contracts for exporting recordings. IVideoExporter converts a whole file, with an
 * optional duration, progress reporting and a Completed event, and can check an output.
 * IChunkedVideoExporter exports one size-limited piece from a start offset and returns its
 * measured duration and size as ChunkInfo, which ChunkedExportFlags can restrict to measurement
 * only.
 */
using System;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using ErrorLog;

namespace CalneVo.Interview.VideoExport
{
    public interface IVideoExporter : IDisposable
    {
        event EventHandler Completed;

        byte[] Hash { get; }

        Task ExportVideoAsync(string videoFile, string outputFile, bool hashSourceFile, CancellationToken cancel, IProgress<int> progress);
        Task ExportVideoAsync(string videoFile, string outputFile, bool hashSourceFile, double? duration, CancellationToken cancel, IProgress<int> progress);
        Task<bool> ValidateExportAsync(string outputFile, CancellationToken cancel, IProgress<int> progress);
    }

    public class ChunkInfo
    {
        public double Duration { get; set; }
        public int SizeKb { get; set; }
    }

    [Flags]
    public enum ChunkedExportFlags
    {
        None = 0x00,
        /// <summary>
        /// Callers test this with a bitwise AND, so it can be combined with other bits.
        /// </summary>
        CalculateOnly = 0x01,
    }

    public interface IChunkedVideoExporter : IDisposable
    {
        Task<ChunkInfo> ExportVideoChunkAsync(string videoFile, double startOffsetMS, int chunkSizeMB, string outputFile, double fullDurationMS, CancellationToken cancel, IProgress<int> progress, ChunkedExportFlags flags = 0);
    }
}
