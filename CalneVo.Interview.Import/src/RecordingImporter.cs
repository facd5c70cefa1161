/*
 * Specializes the asynchronous job queue only to write a debug log line when the queue starts and
 * when it shuts down, using the shared ErrorLogger instance.
 */
using ErrorLog;
using CalneVo.AsynchJobQueue;

namespace CalneVo.Interview.Import
{
    public class RecordingImporter : AsynchronousJobQueue
    {
        public ErrorLogger Logger { get; set; }

        public RecordingImporter(string recordingRepositoryPath)
        {
            Logger = ErrorLogger.GetLogger();
        }

        protected override void OnQueueStarted()
        {
            Logger.WriteDebugMessage("Import job queue started");
        }

        protected override void OnQueueShutdown()
        {
            Logger.WriteDebugMessage("Import job queue shutting down");
        }
    }
}
