/*
 * Writes each exception that Web API passes to Log into the "General" logger at error level, with
 * no other handling.
 */
using System.Web.Http.ExceptionHandling;
using Common.Logging;

namespace CalneVo.Interview.Data.WebApi.ErrorHandling
{
    public class UnhandledExceptionLogger : ExceptionLogger
    {
        private ILog logger = LogManager.GetLogger("General");

        public override void Log(ExceptionLoggerContext context)
        {
            logger.Error(context.Exception);
        }
    }
}
