/*
 * Runs an event once a day at the time of day taken from the given DateTime, its date part being
 * ignored. Start arms a one-shot System.Threading.Timer for the next occurrence; when it fires,
 * handlers run on a thread-pool thread and the timer is armed again for the following day whether
 * or not they succeed.
 */
using System;
using System.Threading;
using ErrorLog;

namespace CalneVo.Interview.Utility
{
    public class ScheduledTask : IDisposable 
    {
        private Timer timer;
        private DateTime timeToRun;
        private string name;
        private ErrorLogger logger;
        bool disposed = false;

        public event ScheduledTaskEventHandler scheduledTaskEventHandler;

        public ScheduledTask(DateTime _timeToRun, ScheduledTaskEventHandler _scheduledTaskEventHandler, string _name, ErrorLogger _logger)
        {
            this.timeToRun = _timeToRun;
            this.scheduledTaskEventHandler += _scheduledTaskEventHandler;
            this.name = _name;
            this.logger = _logger;
        }

        public void Start()
        {
            SetTimer();
        }
        private void SetTimer()
        {
            DateTime timeToRun = System.DateTime.Today + this.timeToRun.TimeOfDay;
            // If today's time has passed, the run moves to tomorrow: for 02:30 at 14:00 the delay
            // is 12.5 hours, 45,000,000 ms; the delay never exceeds a day, 86,400,000 ms, so the
            // int cast fits.
            if (System.DateTime.Now > timeToRun)
            {
                timeToRun = timeToRun.AddDays(1);
            }
            if (logger != null)
            {
                logger.WriteDebugMessage(string.Format("Scheduled task '{0}' set to fire at {1}", this.name, timeToRun));
            }

            this.timer = new Timer(TimerAction);
            // A period of -1 disables repetition, so each firing goes through the rearm in
            // TimerAction.
            this.timer.Change((int)(timeToRun - System.DateTime.Now).TotalMilliseconds, -1);
        }
        private void TimerAction(object state)
        {
            try
            {
                OnScheduledTaskEvent(new EventArgs());
            }
            catch (Exception)
            {
            }
            finally
            {
                // Rearming in finally keeps the daily schedule even when a handler throws; the
                // exception itself is discarded.
                SetTimer();
            }
        }

        private void OnScheduledTaskEvent(EventArgs eventArgs)
        {
            if (scheduledTaskEventHandler != null)
            {
                if (logger != null)
                {
                    logger.WriteDebugMessage(string.Format("Scheduled task '{0}' executing", this.name));
                }

                scheduledTaskEventHandler(this, eventArgs);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
           if(!this.disposed)
           {
               if(disposing)
               {
                   if (this.timer != null)
                       this.timer.Dispose();
               }
           }
           disposed = true;
        }
    }
}
