namespace CalneVo.Interview.FileExporter
{
    using System;
    using System.Security.Cryptography;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading;
    using System.Threading.Tasks;

    public class FileHelper
    {
        private enum Mode { Move, Copy, Hash, HashAndCopy, HashAndMove }

        public event CompletedHandler Completed;
        public delegate void CompletedHandler(object sender, EventArgs e);


        /// <summary>
        /// Calculates an MD5 hash.
        /// </summary>
        /// <param name="inFile">Source file path</param>
        /// <param name="cancel">For cancellation requests</param>
        /// <param name="progress">To report progress back to caller</param>
        /// <returns>MD5 hash</returns>
        public async Task<byte[]> HashFileAsync(String inFile, CancellationToken cancel, IProgress<int> progress)
        {
            return await FileOpAndHashHelperAsync(inFile, null, cancel, progress, Mode.Hash);
        }

        /// <summary>
        /// Copies a file and calculates an MD5 has of the source file.
        /// </summary>
        /// <param name="inFile">Source file path</param>
        /// <param name="outFile">Destination file path</param>
        /// <param name="cancel">For cancellation requests</param>
        /// <param name="progress">To report progress back to caller</param>
        /// <returns>MD5 hash</returns>
        public async Task<byte[]> CopyFileAndHashSrcAsync(String inFile, String outFile, CancellationToken cancel, IProgress<int> progress)
        {
            return await FileOpAndHashHelperAsync(inFile, outFile, cancel, progress, Mode.HashAndCopy);
        }

        /// <summary>
        /// Moves a file and calculates an MD5 has of the source file.
        /// </summary>
        /// <param name="inFile">Source file path</param>
        /// <param name="outFile">Destination file path</param>
        /// <param name="cancel">For cancellation requests</param>
        /// <param name="progress">To report progress back to caller</param>
        /// <returns>MD5 hash</returns>
        public async Task<byte[]> MoveFileAndHashSrcAsync(String inFile, String outFile, CancellationToken cancel, IProgress<int> progress)
        {
            return await FileOpAndHashHelperAsync(inFile, outFile, cancel, progress, Mode.HashAndMove);
        }

        /// <summary>
        /// Copies a file.
        /// </summary>
        /// <param name="inFile">Source file path</param>
        /// <param name="outFile">Destination file path</param>
        /// <param name="cancel">For cancellation requests</param>
        /// <param name="progress">To report progress back to caller</param>
        public async Task CopyFileAsync(String inFile, String outFile, CancellationToken cancel, IProgress<int> progress)
        {
            await FileOpAndHashHelperAsync(inFile, outFile, cancel, progress, Mode.Copy);
        }

        /// <summary>
        /// Moves a file.
        /// </summary>
        /// <param name="inFile">Source file path</param>
        /// <param name="outFile">Destination file path</param>
        /// <param name="cancel">For cancellation requests</param>
        /// <param name="progress">To report progress back to caller</param>
        public async Task MoveFileAsync(String inFile, String outFile, CancellationToken cancel, IProgress<int> progress)
        {
            await FileOpAndHashHelperAsync(inFile, outFile, cancel, progress, Mode.Move);
        }

        /// <summary>
        /// Shared worker for every public operation. It returns the MD5 of the source for the
        /// hashing modes and an empty array otherwise. It raises Completed only when it finishes
        /// without throwing.
        /// </summary>
        private async Task<byte[]> FileOpAndHashHelperAsync(String inFile, String outFile,
            CancellationToken cancel, IProgress<int> progress, Mode mode)
        {
            Boolean doHash = (mode == Mode.HashAndCopy || mode == Mode.HashAndMove || mode == Mode.Hash);
            Boolean doWrite = (mode != Mode.Hash);
            Int32 bufferSize = 1048576; //1Mb
            Byte[][] buffer = { new Byte[bufferSize],
                                new Byte[bufferSize] };
            Int32[] numRead = { 0, 0 };
            Int64 totalIn = 0;
            Int64 totalOut = 0;
            Int64 totalSize = 0;

            FileInfo info = new FileInfo(inFile);
            totalSize = info.Length;
            HashAlgorithm hashAlg = null;
            FileStream inStream = null;
            FileStream outStream = null;
            // Returned unchanged when no hash is requested.
            Byte[] hashResult = new Byte[0];
            
            try
            {
                // FileShare.Read lets other readers keep the source open during the operation.
                inStream = new FileStream(inFile, FileMode.Open, FileAccess.Read,
                   FileShare.Read, bufferSize, FileOptions.SequentialScan);

                if (doWrite)
                {
                    // FileMode.Create replaces any existing destination. FileShare.None keeps
                    // other handles out while writing, and WriteThrough sends writes past the OS
                    // cache.
                    outStream = new FileStream(outFile, FileMode.Create, FileAccess.Write,
                    FileShare.None, bufferSize, FileOptions.SequentialScan | FileOptions.WriteThrough);

                    if (outStream.CanSeek && outStream.CanWrite)
                    {
                        // Setting the final length up front lets the file system reserve the space
                        // before any data is written.
                        outStream.SetLength(totalSize);
                    }
                }
                


                if (doHash)
                {
                    // Created only for the hashing modes. It stays null otherwise, which the
                    // finally block relies on.
                    hashAlg = new MD5CryptoServiceProvider();
                }

                List<Task> taskList = new List<Task>();

                // Asynchronously read the first block.
                Int32 curr = 0;
                Int32 old = 1;
                numRead[curr] = await Task.Factory.FromAsync<byte[], Int32, Int32, int>(
                   inStream.BeginRead, inStream.EndRead,
                   buffer[curr], 0, bufferSize, null);
                totalIn += numRead[curr];
                int progressCounter = 0; //limit progress reporting frequency

                // Double buffering. While the next block is read into buffer[curr], the block
                // already read into buffer[old] is written and hashed. Both of those only read
                // buffer[old], so they can run together.
                while (totalIn < totalSize)
                {
                    // The indices alternate 0 and 1, so old always names the block read on the
                    // previous pass.
                    old = curr;
                    curr = (curr + 1) % 2;
                    // Checked once per block, so cancellation takes effect between blocks rather
                    // than in the middle of a transfer.
                    cancel.ThrowIfCancellationRequested();
                    taskList.Clear();

                    Task<Int32> readTask = Task<Int32>.Factory.FromAsync<byte[], Int32, Int32>(
                                inStream.BeginRead, inStream.EndRead,
                                buffer[curr], 0, bufferSize, null);
                    taskList.Add(readTask);

                    if (doWrite)
                    {
                        taskList.Add(
                            Task.Factory.FromAsync<byte[], Int32, Int32>(
                                outStream.BeginWrite, outStream.EndWrite,
                                buffer[old], 0, numRead[old], null));
                    }

                    if (doHash)
                    {
                        taskList.Add(Task.Factory.StartNew(() =>
                            {
                                hashAlg.TransformBlock(buffer[old], 0, numRead[old], null, 0);
                            }));
                    }

                    // Everything must finish before the indices swap. Otherwise the next read
                    // would overwrite the buffer still being written or hashed.
                    await Task.WhenAll(taskList);
                    numRead[curr] = readTask.Result;

                    totalIn += readTask.Result;
                    totalOut += numRead[old];

                    if (++progressCounter == 1)
                    { //to limit progress reporting frequency
                        progressCounter = 0;
                        if (progress != null)
                        {
                            // The multiply is done in 64 bits, so it does not overflow on large
                            // files. The integer division truncates, so 2 MB of 2.5 MB reports 80.
                            progress.Report((Int32)(100 * totalOut / totalSize));
                        }
                    }
                }


                // After the loop, buffer[curr] holds the last block, and its length is totalSize -
                // totalOut. For example, with a 2.5 MB file the first read gives 1 MB and the loop
                // reads a further 1 MB and then 0.5 MB. The loop then exits with totalOut at 2 MB,
                // leaving 0.5 MB to write from buffer[curr].
                cancel.ThrowIfCancellationRequested();

                taskList.Clear();

                if (doWrite)
                {
                    taskList.Add(
                        Task.Factory.FromAsync<byte[], Int32, Int32>(
                            outStream.BeginWrite, outStream.EndWrite,
                            buffer[curr], 0, (Int32)(totalSize - totalOut), null));
                }

                if (doHash)
                {
                    // TransformFinalBlock is called even with a length of zero, as with an empty
                    // file. This is needed so that hashAlg.Hash can be read afterwards.
                    taskList.Add(Task.Factory.StartNew(() =>
                        hashAlg.TransformFinalBlock(buffer[curr], 0, (Int32)(totalSize - totalOut))
                    ));
                }

                await Task.WhenAll(taskList);
                totalOut = totalSize;

                if (progress != null)
                {
                    // An empty file skips the loop, so totalSize can be zero here and needs the
                    // guard. Inside the loop totalSize is always greater than totalIn, so it is
                    // never zero there.
                    progress.Report(totalSize == 0 ? 100 : (Int32)(100 * totalOut / totalSize));
                }
                
                if (doHash)
                {
                    hashResult = hashAlg.Hash;
                }
            }
            finally
            {
                // Disposal runs on success, on cancellation and on failure alike.
                if (inStream != null)
                    inStream.Dispose();
                if (outStream != null)
                    outStream.Dispose();
                if (hashAlg != null)
                    hashAlg.Dispose();
            }
            // A move removes its source once the copy is complete and both files are closed.
            if (mode == Mode.Move || mode == Mode.HashAndMove)
                File.Delete(inFile);

            // Skipped when an exception or cancellation escapes, so subscribers hear only of
            // completed operations.
            if (Completed != null)
                Completed(this, new EventArgs());

            return hashResult;
        }

    }
}
