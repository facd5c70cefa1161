/*
 * Raises a Timeout event when no keyboard or mouse input reaches WPF for Interval milliseconds
 * while enabled. A single shared instance, created on first read of Current, hooks the input
 * manager for life. Enabling subscribes to dispatcher idle, the first idle moment creates a
 * System.Timers.Timer, and each key or mouse input restarts it. When the timer fires it tears
 * itself down and raises Timeout, after which no new timer is created until Enabled goes false and
 * back to true.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Collections.Generic;
using System.Timers;

namespace CalneVo.Interview.Utility
{
    public class InactivityMonitor : IDisposable
    {

        #region Fields

        private static InactivityMonitor monitor;

        private bool enabled;
        private double interval;
        private Timer timer;
        private bool disposed;
        private List<Window> hookedWindows = new List<Window>();

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Default interval is 120000 ms, two minutes; the input hook is added once here and never
        /// removed.
        /// </summary>
        private InactivityMonitor()
        {
            Interval = 120000;

            InputManager.Current.PreProcessInput += Current_PreProcessInput;
        }

        #endregion Constructors

        #region Methods

        private void Current_PreProcessInput(object sender, PreProcessInputEventArgs e)
        {
            if (Enabled)
            {
                // Input only restarts a timer that already exists, so input before the first idle
                // moment has no effect.
                if (e.StagingItem.Input is KeyboardEventArgs || e.StagingItem.Input is MouseEventArgs)
                {
                    ResetTimer();
                }
            }
        }

        private void ThreadIdleHandler(object o, EventArgs e)
        {
            // Guarded by timer == null because ThreadIdle fires repeatedly; an Interval of zero or
            // less never starts a timer.
            if (Enabled && (timer == null) && (Interval > 0))
            {
                timer = new Timer();
                timer.Interval = Interval;
                timer.Elapsed += timer_Elapsed;
                timer.Start();
            }
        }

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, so Timeout handlers run off
        /// the UI thread.
        /// </summary>
        private void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (Enabled)
            {
                timer.Stop();
                timer.Elapsed -= timer_Elapsed;
                // Unhooking idle stops a new timer from being built, so one inactivity period
                // raises Timeout once; Enabled stays true, which makes a later Start a no-op.
                ComponentDispatcher.ThreadIdle -= ThreadIdleHandler;
                timer = null;
                EventHandler<InactivityMonitorEventArgs> timeout = Timeout;
                if (timeout != null)
                    timeout(this, new InactivityMonitorEventArgs());
            }
        }

        #endregion Methods

        #region Properties

        public static InactivityMonitor Current
        {
            get
            {
                if (monitor == null)
                    monitor = new InactivityMonitor();
                return monitor;
            }
        }

        public bool Enabled
        {
            get { return enabled; }
            set
            {
                // Setting the current value returns early, so repeated Start calls do not add
                // duplicate idle handlers.
                if (value == enabled)
                    return;
                enabled = value;
                if (enabled)
                {
                    if (timer == null)
                    {
                        ComponentDispatcher.ThreadIdle += ThreadIdleHandler;
                        return;
                    }
                }
                else
                {
                    if (!enabled)
                    {
                        if (timer != null)
                        {
                            timer.Stop();
                            timer.Dispose();
                            timer = null;
                        }
                        ComponentDispatcher.ThreadIdle -= ThreadIdleHandler;
                    }
                }
            }
        }

        public double Interval
        {
            get { return interval; }
            set
            {
                if (value == interval)
                    return;
                interval = value;
                // Dropping the running timer lets the next idle event build one with the new
                // interval, provided the idle hook is still attached.
                if (timer != null)
                {
                    timer.Stop();
                    timer.Dispose();
                    timer = null;
                }
            }
        }

        public event EventHandler<InactivityMonitorEventArgs> Timeout;

        #endregion Properties

        public void Start()
        {
            Enabled = true;
        }

        public void Stop()
        {
            Enabled = false;

            // Disable resets the timer as well
            if (timer != null)
            {
                timer.Stop();
                timer.Dispose();
                timer = null;
            }

            ComponentDispatcher.ThreadIdle -= ThreadIdleHandler;
        }

        /// <summary>
        /// Stop followed by Start restarts the countdown from the full interval.
        /// </summary>
        private void ResetTimer()
        {
            if (timer != null)
            {
                timer.Stop();
                timer.Start();
            }
        }

        #region Finalizer + IDisposable

        ~InactivityMonitor()
        {
            Dispose(false);
        }

        private void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (timer != null)
                        timer.Dispose();
                }
                disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
