namespace CalneVo.Interview.Data.WebApi.Hubs
{
    /// <summary>The calls InterviewerHub makes on its clients.</summary>
    public interface IInterviewerHub
    {
        void recordingServiceError();

        void recorderRecycling(int recorderId, bool isScheduled);

        void recorderRecycled(int recorderId);
    }
}
