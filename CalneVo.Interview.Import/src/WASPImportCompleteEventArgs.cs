/*
 * Completion event arguments that WASPRecordingImportJob raises when an import finishes, adding a
 * Job property that anyone can read but only this class can set.
 */
using CalneVo.AsynchJobQueue;

namespace CalneVo.Interview.Import
{
    public class WASPImportCompleteEventArgs : CalneVo.AsynchJobQueue.AsynchronousJobCompletedEventArgs
    {
        public WASPImportCompleteEventArgs()
        {
            
        }

        public IRecordingImportJob Job { get; private set; }
    }
}
