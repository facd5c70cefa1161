/*
 * Contract for the media converter behind an import: rewrapping chunk files into one container and
 * transcoding it, with cancellation and integer percent progress, and disposable so its working
 * files can be removed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CalneVo.Interview.Import
{
    public interface IWASPFileImporter : IDisposable
    {
        void Transcode(string inputFile, string outputFile, long duration, CancellationToken cancelToken,
            IProgress<int> progress);
        Task TranscodeAsync(string inputFile, string outputFile, long duration, CancellationToken cancelToken,
            IProgress<int> progress);

        void RecontainerFiles(List<string> inputFiles, string outputFile, long duration,
            CancellationToken CancelToken, Progress<int> progress);
        void RecontainerFiles(string concatFile, string outputFile, long duration,
            CancellationToken CancelToken, Progress<int> progress);
    }

    /// <summary>
    /// WASPRecordingImportJob weights progress only for Joining, Recontainering and Transcoding;
    /// any other phase falls to its joining weight.
    /// </summary>
    public enum ImportPhase
    {
        Joining,
        Transcoding,
        Recontainering,
        // phases of an import from a portable device (002)
        Downloading,
        Merging
    }
}
