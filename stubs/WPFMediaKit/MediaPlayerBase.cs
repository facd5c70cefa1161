// Stand-in for WPFMediaKit's DirectShow player base (not served). A player owns a worker thread
// (its Dispatcher) on which every graph call runs, raises its events from there, and polls the
// graph on a timer once a graph is set up. No renderer or device is created here: on Windows the
// real package builds and renders the DirectShow graph.
using System;
using System.Threading;
using DirectShowLib;
using WPFMediaKit.DirectShow.Interop;

namespace WPFMediaKit.DirectShow.MediaPlayers
{
    public enum MediaPositionFormat { None, MediaTime, Frame, Byte, Field, Sample }

    public enum VideoRendererType { EnhancedVideoRenderer, VideoMixingRenderer9 }

    public enum MediaState { Manual, Play, Pause, Stop }

    public class MediaFailedEventArgs : EventArgs
    {
        public MediaFailedEventArgs(string message, Exception exception)
        {
            Message = message;
            Exception = exception;
        }

        public string Message { get; }

        public Exception Exception { get; }
    }

    public abstract class MediaPlayerBase
    {
        private const int GRAPH_TIMER_INTERVAL_MS = 100;
        private IFilterGraph graph;
        private Timer graphTimer;

        protected MediaPlayerBase()
        {
            Dispatcher = new WorkDispatcher("MediaPlayer");
        }

        /// <summary>The player's own thread; graph calls are posted to it.</summary>
        public WorkDispatcher Dispatcher { get; }

        public bool HasVideo { get; protected set; }

        public virtual double Volume { get; set; } = 1;

        public event EventHandler MediaOpened;
        public event EventHandler MediaClosed;
        public event EventHandler MediaEnded;
        public event EventHandler<MediaFailedEventArgs> MediaFailed;

        /// <summary>Throws unless called on the player's thread.</summary>
        public void VerifyAccess()
        {
            Dispatcher.VerifyAccess();
        }

        public virtual void Play()
        {
            VerifyAccess();
            (graph as IMediaControl)?.Run();
        }

        public virtual void Pause()
        {
            VerifyAccess();
            (graph as IMediaControl)?.Pause();
        }

        public virtual void Stop()
        {
            VerifyAccess();
            StopInternal();
        }

        /// <summary>Stops the graph without the thread check.</summary>
        protected void StopInternal()
        {
            (graph as IMediaControl)?.Stop();
        }

        /// <summary>Takes the built graph and starts polling it.</summary>
        protected void SetupFilterGraph(IFilterGraph graph)
        {
            this.graph = graph;
            graphTimer?.Dispose();
            graphTimer = new Timer(_ => Dispatcher.BeginInvoke(new Action(() =>
            {
                if (this.graph != null) OnGraphTimerTick();
            })), null, GRAPH_TIMER_INTERVAL_MS, GRAPH_TIMER_INTERVAL_MS);
        }

        protected virtual void OnGraphTimerTick() { }

        protected virtual void OnMediaEvent(EventCode code, IntPtr lparam1, IntPtr lparam2)
        {
            if (code == EventCode.Complete)
                InvokeMediaEnded(null);
        }

        protected virtual void FreeResources()
        {
            graphTimer?.Dispose();
            graphTimer = null;
            graph = null;
            HasVideo = false;
        }

        /// <summary>Adds the device of the category with that friendly name (stand-in: none is enumerated).</summary>
        protected IBaseFilter AddFilterByName(IGraphBuilder graphBuilder, Guid deviceCategory, string friendlyName)
        {
            return null;
        }

        /// <summary>Creates and adds the video renderer (stand-in: there is none, null is returned).</summary>
        protected IBaseFilter CreateVideoRenderer(VideoRendererType rendererType, IGraphBuilder graphBuilder, int streamCount)
        {
            return null;
        }

        protected void InvokeMediaOpened() { MediaOpened?.Invoke(this, EventArgs.Empty); }

        protected void InvokeMediaClosed(EventArgs e) { MediaClosed?.Invoke(this, e ?? EventArgs.Empty); }

        protected void InvokeMediaEnded(EventArgs e) { MediaEnded?.Invoke(this, e ?? EventArgs.Empty); }

        protected void InvokeMediaFailed(MediaFailedEventArgs e) { MediaFailed?.Invoke(this, e); }
    }

    public static class DirectShowUtil
    {
        /// <summary>Removes every filter from the graph (stand-in: its graphs hold none).</summary>
        public static void RemoveFilters(IGraphBuilder graphBuilder) { }
    }
}
