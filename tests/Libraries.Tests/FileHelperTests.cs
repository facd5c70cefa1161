/*
 * Tests the file helper's copy, hash, move and cancelled move, checking results against an MD5 of
 * the source computed here. Each test gets its own temporary folder, made in the constructor and
 * deleted with its contents in Dispose, and writes its input there as in.bin.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using CalneVo.Interview.FileExporter;
using Xunit;

namespace Libraries.Tests
{
    public class FileHelperTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own GUID-named folder.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "filehelper-" + Guid.NewGuid().ToString("N"));

        public FileHelperTests() { Directory.CreateDirectory(dir); }
        public void Dispose() { Directory.Delete(dir, true); }

        private string MakeFile(int size)
        {
            var data = new byte[size];
            // Seeding Random with the size gives the same bytes on every run for a given size.
            new Random(size).NextBytes(data);
            string path = Path.Combine(dir, "in.bin");
            File.WriteAllBytes(path, data);
            return path;
        }

        /// <summary>
        /// Keeps only the last reported value; a finished copy is expected to end at 100.
        /// </summary>
        private class Collect : IProgress<int> { public int Last = -1; public void Report(int v) { Last = v; } }

        [Fact]
        public async Task CopyAndHash_CopiesEveryByteAndReturnsTheSourceMd5()
        {
            // Larger than the 1 MiB double buffer, so the read/write/hash pipeline turns over.
            string src = MakeFile(2 * 1048576 + 12345);
            string dst = Path.Combine(dir, "out.bin");
            var progress = new Collect();

            byte[] hash = await new FileHelper().CopyFileAndHashSrcAsync(src, dst, CancellationToken.None, progress);

            // The two files must match byte for byte, and the returned hash must equal one
            // computed here from the source.
            Assert.Equal(File.ReadAllBytes(src), File.ReadAllBytes(dst));
            using (var md5 = MD5.Create())
                Assert.Equal(md5.ComputeHash(File.ReadAllBytes(src)), hash);
            Assert.Equal(100, progress.Last);
        }

        [Fact]
        public async Task HashOnly_WritesNothingAndHashesASmallFile()
        {
            string src = MakeFile(1000);
            byte[] hash = await new FileHelper().HashFileAsync(src, CancellationToken.None, null);
            using (var md5 = MD5.Create())
                Assert.Equal(md5.ComputeHash(File.ReadAllBytes(src)), hash);
            // The folder still holds only in.bin, so hashing created no file.
            Assert.Single(Directory.GetFiles(dir));
        }

        [Fact]
        public async Task MoveAndHash_LeavesOnlyTheDestination()
        {
            // Just over 1 MiB, so the data spans more than one 1 MiB block.
            string src = MakeFile(1048576 + 7);
            // Read before the move, since the source is gone afterwards.
            byte[] data = File.ReadAllBytes(src);
            string dst = Path.Combine(dir, "moved.bin");

            byte[] hash = await new FileHelper().MoveFileAndHashSrcAsync(src, dst, CancellationToken.None, null);

            Assert.False(File.Exists(src));
            Assert.Equal(data, File.ReadAllBytes(dst));
            using (var md5 = MD5.Create())
                Assert.Equal(md5.ComputeHash(data), hash);
        }

        [Fact]
        public async Task Cancelled_MoveStopsAndKeepsTheSource()
        {
            string src = MakeFile(3 * 1048576);
            var cts = new CancellationTokenSource();
            // Cancelled before the call, so the move must stop without moving the file;
            // ThrowsAnyAsync also accepts TaskCanceledException, which derives from
            // OperationCanceledException.
            cts.Cancel();
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
                new FileHelper().MoveFileAsync(src, Path.Combine(dir, "out.bin"), cts.Token, null));
            Assert.True(File.Exists(src));
        }
    }
}
