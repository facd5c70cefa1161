using CalneVo.AsynchJobQueue;

namespace CalneVo.Interview.Import
{
    /// <summary>
    /// Progress carrying both the phase percentage and the weighted overall percentage.
    /// </summary>
    public class RecordingImportJobProcessArgs : AsynchronousJobProgressArgs
    {
        public int PhasePct { get; set; }
        public ImportPhase Phase { get; set; }
        public int PhaseWeight { get; set; } // proportional weight of phase (for a recording duration the job is to import); 

        public int Percent { get; set; }

    }
}
