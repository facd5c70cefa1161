using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using CalneVo.Interview.FileExporter;

namespace CalneVo.Interview.VideoExport
{
    /// <summary>
    /// Implements the copy + pray method of video export, basically hash the source, copy it over, hash the target
    /// and make sure they match. 
    /// </summary>
    public class FileCopyExporter : IVideoExporter, IDisposable
    {
        public byte[] Hash { get; private set; }

        private FileHelper fileHelper = new FileHelper();

        /// <summary>
        /// Adding a handler always throws, so callers must not subscribe to completion on this
        /// exporter.
        /// </summary>
        public event EventHandler Completed
        {
            add { throw new NotSupportedException(); }
            remove { }
        }

        public FileCopyExporter()
        {
        }

        public FileCopyExporter(FileHelper fileHelper)
        {
            this.fileHelper = fileHelper;
        }

        public async Task ExportVideoAsync(string inputFile, string outputFile, bool hashSourceFile, CancellationToken cancelToken, IProgress<int> progress)
        {
            await ExportVideoAsync(inputFile, outputFile, hashSourceFile, null, cancelToken, progress);
        }

        public async Task ExportVideoAsync(string inputFile, string outputFile, bool hashSourceFile, double? duration, CancellationToken cancelToken, IProgress<int> progress)
        {
            // Hash is set only on this path. Otherwise it stays cleared, so no value from an earlier
            // export on the same instance remains.
            Hash = null;
            if (hashSourceFile)
                Hash = await fileHelper.CopyFileAndHashSrcAsync(inputFile, outputFile, cancelToken, progress);
            else
                await fileHelper.CopyFileAsync(inputFile, outputFile, cancelToken, progress);
        }

        public async Task<bool> ValidateExportAsync(string outputFile, CancellationToken cancel, IProgress<int> progress)
        {
            // With no source hash there is nothing to compare, so the export is taken as valid.
            if (Hash == null || Hash.Length == 0)
                return true;

            // hash and compare, report error
            Task<byte[]> getTgtHashTask = fileHelper.HashFileAsync(outputFile, cancel, progress);

            await getTgtHashTask;
            // Byte-by-byte comparison, so the target must match the source hash exactly in length
            // and content.
            return Hash.SequenceEqual(getTgtHashTask.Result);
        }
        
        public void Dispose() { }
    }
}
