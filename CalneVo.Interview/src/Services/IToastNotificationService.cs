/*
 * Declares how toast messages are posted: as plain text, with a header, from a format string, or
 * from a named resource.
 */
namespace CalneVo.Interview.Services
{
    public interface IToastNotificationService
    {
        void Notify(string msg);
        void NotifyWithHeader(string header, string msg);
        void Notify(string fmt, params object[] parms);
        void NotifyResource(string resourceName, params object[] parms);
    }
}
