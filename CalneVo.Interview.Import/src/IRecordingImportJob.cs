/*
 * Contract for a queued recording import: the source recording, the base name, the output paths
 * the job fills (recontainered file, transcoded file, target recording), and a free-space check to
 * call before starting.
 */
using Rec = CalneVo.Interview.Data.Entities.Client.Portable.Models.Recording;
using CalneVo.AsynchJobQueue;

namespace CalneVo.Interview.Import
{
    public interface IRecordingImportJob : IAsynchronousJob
    {
        string RecontaineredFile { get; set; }
        Rec TargetRecording { get; set; }
        string TranscodedFile { get; set; }
        IImportedRecordingInfo RecordingInfo { get; }
        string BaseName { get; set; }

        bool VerifySpaceRequired();
    }
}
