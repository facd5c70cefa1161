using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace CalneVo.Interview.VideoExport
{
    /// <summary>The client's chunked export (DoExport with a chunk size).</summary>
    public static class ChunkedExport
    {
        /// <summary>
        /// Writes baseName2_001.ext, _002, ... of at most chunkSizeMB until they reach the end of
        /// the recording; chunkStarting gets each name before the piece is written, chunkWritten
        /// once it is complete. Returns the piece count.
        /// </summary>
        public static async Task<int> ExportChunksAsync(IChunkedVideoExporter chunkedExporter, string exportFilePath, string baseName2, string extension,
            int chunkSizeMB, double durationMS, CancellationToken cancel, IProgress<int> progress, Action<string> chunkStarting, Action<string> chunkWritten)
        {
            const int chunkOverlapMS = 10000;
            // the Matroska and MPEG exporters write a start to a tenth of a second
            const int startResolutionMS = 100;
            double chunkStartPosMS = 0;
            int fileCounter = 0;
            do
            {
                fileCounter += 1;
                string fileName = Path.ChangeExtension($"{baseName2}_{fileCounter.ToString("D3")}", extension);
                chunkStarting(fileName);
                // the start as every exporter writes it
                chunkStartPosMS = Math.Round(chunkStartPosMS / startResolutionMS, MidpointRounding.AwayFromZero) * startResolutionMS;

                // Do the chunked export
                var chunkInfo = await chunkedExporter.ExportVideoChunkAsync(exportFilePath,
                    chunkStartPosMS, chunkSizeMB, fileName, durationMS, cancel, progress);
                // A chunk no longer than the overlap would leave the start
                // position unchanged or moving backwards, and the loop would
                // never finish.
                if (chunkInfo.Duration <= chunkOverlapMS)
                    throw new ApplicationException("Could not determine duration of last chunk!");
                // Each chunk after the first starts 10 s before the previous
                // one ended, so pieces overlap. Example: a first chunk of
                // 600000 ms moves the start to 590000 ms.
                chunkStartPosMS = chunkStartPosMS + chunkInfo.Duration - chunkOverlapMS;
                chunkWritten(fileName);
                // the piece just written ended one overlap after the next start; the pieces
                // reach the end once it is less than one start step away
            } while (chunkStartPosMS + chunkOverlapMS + startResolutionMS < durationMS);
            return fileCounter;
        }
    }
}
