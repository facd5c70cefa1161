/*
 * Plays recorded stream-buffer files (.dvr-ms, .stub, .wtv), .vob and .mp4 files inside a
 * WPFMediaKit player by building a DirectShow filter graph that sends audio through a decoder and
 * a VU meter filter. Setting Source calls OpenSource, which records the path as pendingSource
 * under a lock and queues OpenSourceAsync on the dispatcher. OpenSourceAsync frees the old graph,
 * builds a new one and passes the source filter to SetupFilterGraph, which picks the seeking
 * interface. The stream-buffer seeking interface is used ahead of the graph's IMediaSeeking, and
 * every seeking member checks them in that order. bBusy and pendingSource let a Source change made
 * during a build be picked up when that build ends, and each graph timer tick polls the position
 * to raise MediaPositionChanged.
 */
using DirectShowLib;
using DirectShowLib.SBE;
using ErrorLog;
using Interop.VUMeter;
using Microsoft.Win32;
using CalneVo.Interview.WPFMediaKitExtensions.Controls;
using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Windows.Threading;
using WPFMediaKit.DirectShow.MediaPlayers;

namespace CalneVo.Interview.WPFMediaKitExtensions.MediaPlayers
{
    // Overall control for playing back recorded SB and SBE streams

    public class SBEPlayer :
        MediaPlayerBase        // WPFMediaKit base class object
    {
        /// <summary>
        /// Used as the result code when neither seeking interface exists, so the position setter
        /// and the timer tick treat the call as failed.
        /// </summary>
        private const int E_NOINTERFACE = unchecked((int)0x80004002);
        /// <summary>
        /// Thrown through DsError by Play when the graph never reports Running after all its
        /// retries.
        /// </summary>
        private const int E_UNEXPECTED = unchecked((int)0x8000FFFF);
        /// <summary>
        /// Created by AddVUMeterFilter and set to null by FreeResources, so an application delegate
        /// given to SetVUMetersCallback only takes effect while a graph with a VU meter is open.
        /// </summary>
        private VUMeterCallbackMgr m_vuCallbackMgr = null;
        /// <summary>
        /// Name given to the VU meter filter when it is added to the graph.
        /// </summary>
        private const string VUMETER_FILTER_NAME = "VUMeter Filter";

        // render warning codes
        private const int VFW_S_AUDIO_NOT_RENDERED = 0x00040258;
        /// <summary>
        /// RenderPins turns these positive RenderEx results into warning text; any other positive
        /// code is logged with an empty description.
        /// </summary>
        private const int VFW_S_DUPLICATE_NAME = 0x0004022D;
        private const int VFW_S_VIDEO_NOT_RENDERED = 0x00040257;
        private const int VFW_S_PARTIAL_RENDER = 0x00040242;

        /// <summary>
        /// Both flags default to false; Boolean.TryParse also writes false when the setting cannot
        /// be parsed, so only a parseable "true" turns a flag on.
        /// </summary>
        public SBEPlayer()
        {
            logger = ErrorLogger.GetLogger();

            // enableDebug decides whether the graph is registered in the Running Object Table and
            // whether FreeResources removes that entry.
            String configStr = ConfigurationManager.AppSettings["SBEPlayer.EnableDebug"];
            if (!String.IsNullOrEmpty(configStr))
                Boolean.TryParse(configStr, out enableDebug);

            useLeadToolsDecoder = false;
            String useSolutionDecoderStr = ConfigurationManager.AppSettings["SBEPlayer.UseLeadToolsMPEG2Decoder"];
            if (!String.IsNullOrEmpty(useSolutionDecoderStr))
                Boolean.TryParse(useSolutionDecoderStr, out useLeadToolsDecoder);
        }

        // The duration of the currently playing media if it is known, default value is 0
        // Implemention detail: 1 second equals 10000000
        public virtual long Duration
        {
            // With stream-buffer seeking the result is the stop of the available range, not its
            // length. For example, an available range from 20 s to 80 s in MediaTime returns
            // 800000000, not 600000000. GoLive relies on this value being the newest seekable
            // point.
            get
            {
                // Seeking Interface
                if (null != m_sbeMediaSeeking)
                {
                    // Get the availability range (visible duration)

                    long tStart, tStop;
                    int hr = m_sbeMediaSeeking.GetAvailable(out tStart, out tStop);

                    // Any failure code, or having no seeking interface at all, gives a duration of
                    // 0 rather than an exception.
                    if (hr == 0)
                    {
                        return tStop;
                    }
                    else
                    {
                        this.logger.WriteDebugMessage("IStreamBufferMediaSeeking2.GetAvailable failed - assuming zero duration ");
                        return 0;
                    }
                }
                else if (null != m_mediaSeeking)
                {
                    long d = 0;
                    int hr = m_mediaSeeking.GetDuration(out d);

                    if (hr != 0)
                    {
                        return 0;
                    }
                    else
                    {
                        return d;
                    }
                }
                else
                    return 0;
            }
        }

        /// <summary>
        /// Get the SBE media speed
        /// </summary>
        public double SpeedRatio
        {
            // rat starts at 1.0 and the GetRate result codes are not checked, so with no seeking
            // interface the getter reports normal speed.
            get
            {
                double rat = 1.0;

                if (m_sbeMediaSeeking != null)
                {
                    m_sbeMediaSeeking.GetRate(ref rat);
                }
                else if (m_mediaSeeking != null)
                {
                    m_mediaSeeking.GetRate(out rat);
                }

                return rat;
            }
            // With no seeking interface the new rate is dropped without a log entry, and the
            // SetRate result is not checked.
            set
            {
                double newVal = value;

                if (m_sbeMediaSeeking != null)
                {
                    m_sbeMediaSeeking.SetRate(newVal);
                }
                else if (m_mediaSeeking != null)
                {
#pragma warning disable 0618  // disable "method is deprecated" warnings
                    m_mediaSeeking.SetRate(newVal);
#pragma warning restore 0618
                }
            }
        }

        /// <summary>
        /// Gets/sets the media's position within the duration in terms of the current PositionFormat.
        /// </summary>
        public virtual long MediaPosition
        {
            // Returns the cached position kept by the setter and by OnGraphTimerTick; the graph is
            // not queried here. VerifyAccess limits access to the dispatcher thread.
            get
            {
                VerifyAccess();
                return m_currentPosition;
            }
            set
            {
                VerifyAccess();
                // The cache is written before the seek is tried, so a failed seek still reports
                // the requested value until a timer tick reads a different real position and
                // raises MediaPositionChanged.
                m_currentPosition = value;
                int hr = 0;
                if (null != m_sbeMediaSeeking)
                {
                    // Only the current position moves; the stop flag NoPositioning makes the
                    // interface ignore the zero stop value.
                    hr = m_sbeMediaSeeking.SetPositions(
                        new DsLong(m_currentPosition), AMSeekingSeekingFlags.AbsolutePositioning,
                        new DsLong(0), AMSeekingSeekingFlags.NoPositioning);
                }
                else if (null != m_mediaSeeking)
                {
                    hr = m_mediaSeeking.SetPositions(
                        new DsLong(m_currentPosition), AMSeekingSeekingFlags.AbsolutePositioning,
                        new DsLong(0), AMSeekingSeekingFlags.NoPositioning);
                }
                else
                    hr = E_NOINTERFACE;

                // The result is only logged; the setter throws no exception and raises no event on
                // failure.
                if (hr == 0)
                {
                    this.logger.WriteDebugMessage(
                        "Media position set to value: " + m_currentPosition.ToString());
                }
                else
                {
                    this.logger.WriteDebugMessage(
                        "Could not set media position to value: " + m_currentPosition.ToString());
                }
            }
        }

        // A description of the current MediaPositionFormat used by the MediaPlayer.
        public virtual MediaPositionFormat CurrentPositionFormat
        {
            get { return m_currentPositionFormat; }
            protected set { m_currentPositionFormat = value; }
        }

        /// <summary>
        /// Gets/sets the prefered position formats to use when seeking withing the media
        /// </summary>
        /// <remarks>The child class will try to use the prefered position format since
        /// this property affects initialization</remarks>
        public virtual MediaPositionFormat PreferedPositionFormat
        {
            // With a graph open, the new format is applied again through the active seeking
            // interface and CurrentPositionFormat is updated to what the interface accepted. With
            // no graph the value is only stored and is used when the next open calls
            // SetupFilterGraph.
            get { return m_preferedPositionFormat; }
            set
            {
                m_preferedPositionFormat = value;

                if (m_sbeMediaSeeking != null)
                {
                    this.SetSBEMediaSeekingInterface(m_sbeMediaSeeking);
                }
                else if (m_mediaSeeking != null)
                {
                    this.SetMediaSeekingInterface(m_mediaSeeking);
                }
                else
                {
                    this.logger.WriteDebugMessage(
                        "Could not set preferred position format to value: " + m_preferedPositionFormat.ToString());
                }
            }
        }

        // Indicates when the MediaPosition has changed.
        public event EventHandler MediaPositionChanged;
        /// <summary>
        /// The handler is copied into a local first so that a handler removed on another thread
        /// cannot turn null between the check and the call.
        /// </summary>
        protected void InvokeMediaPositionChanged(EventArgs e)
        {
            EventHandler positionChanged = this.MediaPositionChanged;
            if (positionChanged != null)
                positionChanged(this, e);
        }

        // build the filter graph using the seeking interface of the source,
        // or the graph's IMediaSeeking interface if unavailable.
        protected void SetupFilterGraph(IFilterGraph graph, IBaseFilter srcFilter)
        {
            // StreamBufferSource provides this interface. For .vob the filter passed in is the
            // demuxer and for .mp4 it is the async reader, so those paths normally fall back to
            // the graph's IMediaSeeking.
            IStreamBufferMediaSeeking2 iSBSeeking = srcFilter as IStreamBufferMediaSeeking2;
            
            if (iSBSeeking != null)
            {
                this.SetSBEMediaSeekingInterface(iSBSeeking);
            }
            else
            {
                // The graph object itself is cast, so m_mediaSeeking refers to the same runtime
                // wrapper as m_graph; FreeResources checks for this before releasing it.
                this.SetMediaSeekingInterface(graph as IMediaSeeking);
            }

            // SetupFilterGraph(...) will start invoking methods, start on the correct thread.
            base.SetupFilterGraph(graph);
        }

        // Frees COM objects related to the current media
        protected override void FreeResources()
        {
            // Runs at the start of every open attempt, again after a failed attempt, and when
            // Source is cleared, so it has to handle the case where nothing is open.
            this.logger.WriteDebugMessage("Enter SBEPlayer::FreeResources");

            // The ROT entry only exists when enableDebug is set; disposing it removes the graph
            // from the table.
            if (this.enableDebug && this.m_dsRotEntry != null)
            {
                this.m_dsRotEntry.Dispose();
                this.m_dsRotEntry = null;
            }

            // Stop the graph from playing before freeing any interfaces.
            // An exception will occur if the graph is freed while it is still playing.
            base.StopInternal();

            // release the IMediaSeeking(obj) and IStreamBufferMediaSeeking2(obj) interface(s)
            if (null != m_sbeMediaSeeking)
            {
                // The interface pointers are released while the graph is stopped, but before its
                // filters are removed.
                Marshal.ReleaseComObject(m_sbeMediaSeeking);
            }
            // When the seeking interface came from casting the graph, it is skipped here; the
            // graph's own release below handles that wrapper, so it is not released twice.
            if (null != m_mediaSeeking && !object.ReferenceEquals(m_mediaSeeking, m_graph))
            {
                Marshal.ReleaseComObject(m_mediaSeeking);
            }
            m_sbeMediaSeeking = null;
            m_mediaSeeking = null;

            // The callback manager is dropped together with the graph, so SetVUMetersCallback has
            // to be called again after the next open.
            m_vuCallbackMgr = null;

            // Resetting the cache means the first timer tick after a reopen raises
            // MediaPositionChanged for any non-zero position.
            this.m_currentPosition = 0;

             // MediaClosed is raised only when a graph existed. When a failed build calls
             // FreeResources twice in a row, the event is raised once for that graph.
             if (null != m_graph)
            {
                // All filters are removed before the graph is released, which drops the graph's
                // references to them.
                DirectShowUtil.RemoveFilters(m_graph);

                Marshal.ReleaseComObject(m_graph);
                this.m_graph = null;
                base.FreeResources();

                base.InvokeMediaClosed(new EventArgs());
            }
            else
            {
                base.FreeResources();
            }

            this.logger.WriteDebugMessage("Exit SBEPlayer::FreeResources");
        }

        // Called on each graph timer tick to refresh the current position
        protected override void OnGraphTimerTick()
        {
            // Polls the active seeking interface and raises MediaPositionChanged, with null event
            // args, only when the read succeeds and the value differs from the cache.
            long currentPosition = 0;
            int hr = 0;
            if (null != m_sbeMediaSeeking)
            {
                hr = m_sbeMediaSeeking.GetCurrentPosition(out currentPosition);
            }
            else if (null != m_mediaSeeking)
            {
                hr = m_mediaSeeking.GetCurrentPosition(out currentPosition);
            }
            else
                hr = E_NOINTERFACE;

            if (hr == 0 && currentPosition != m_currentPosition)
            {
                m_currentPosition = currentPosition;
                this.InvokeMediaPositionChanged(null);
            }

            base.OnGraphTimerTick();
        }

        // Convert from the WPFMediaKit time format units to DirectShow time format units
        protected static Guid ConvertPositionFormat(MediaPositionFormat positionFormat)
        {
            // Unknown WPFMediaKit formats map to TimeFormat.None, which the seeking interface is
            // then asked to use.
            Guid timeFormat;
            switch (positionFormat)
            {
                case MediaPositionFormat.MediaTime:
                    timeFormat = TimeFormat.MediaTime;
                    break;
                case MediaPositionFormat.Frame:
                    timeFormat = TimeFormat.Frame;
                    break;
                case MediaPositionFormat.Byte:
                    timeFormat = TimeFormat.Byte;
                    break;
                case MediaPositionFormat.Field:
                    timeFormat = TimeFormat.Field;
                    break;
                case MediaPositionFormat.Sample:
                    timeFormat = TimeFormat.Sample;
                    break;
                default:
                    timeFormat = TimeFormat.None;
                    break;
            }
            return timeFormat;
        }

        // Convert from DirectShow time format units to the WPFMediaKit time format units
        protected static MediaPositionFormat ConvertPositionFormat(Guid positionFormat)
        {
            // Any GUID outside the five known time formats maps to MediaPositionFormat.None.
            MediaPositionFormat mediaPositionFormat;
            if (positionFormat == TimeFormat.Byte)
                mediaPositionFormat = MediaPositionFormat.Byte;
            else if (positionFormat == TimeFormat.Field)
                mediaPositionFormat = MediaPositionFormat.Field;
            else if (positionFormat == TimeFormat.Frame)
                mediaPositionFormat = MediaPositionFormat.Frame;
            else if (positionFormat == TimeFormat.MediaTime)
                mediaPositionFormat = MediaPositionFormat.MediaTime;
            else if (positionFormat == TimeFormat.Sample)
                mediaPositionFormat = MediaPositionFormat.Sample;
            else
                mediaPositionFormat = MediaPositionFormat.None;
            return mediaPositionFormat;
        }

        // Sets the seeking interface and sets the time format to the prefered

        protected void SetSBEMediaSeekingInterface(IStreamBufferMediaSeeking2 mediaSeeking)
        {
            // The field is stored before the null check, so passing null clears the stream-buffer
            // interface and sets the format to None.
            m_sbeMediaSeeking = mediaSeeking;
            if (mediaSeeking == null)
            {
                CurrentPositionFormat = MediaPositionFormat.None;
            }
            else
            {
                // try to set the seeking interface time format
                Guid converted = ConvertPositionFormat(
                    PreferedPositionFormat);

                // The SetTimeFormat result is ignored. If the interface rejects the preferred
                // format it keeps its old one, and reading it back below makes
                // CurrentPositionFormat match that. For example, a rejected Frame request on a
                // MediaTime interface leaves CurrentPositionFormat at MediaTime.
                mediaSeeking.SetTimeFormat(converted);

                // update the player's description of the position format in use
                Guid current = Guid.Empty;
                mediaSeeking.GetTimeFormat(ref current);

                CurrentPositionFormat = ConvertPositionFormat(current);
            }
        }

        /// <summary>
        /// Same steps as SetSBEMediaSeekingInterface for the graph's IMediaSeeking; the converted
        /// variable is reused to hold the format read back from the interface.
        /// </summary>
        protected void SetMediaSeekingInterface(IMediaSeeking mediaSeeking)
        {
            m_mediaSeeking = mediaSeeking;

            if (mediaSeeking == null)
            {
                CurrentPositionFormat = MediaPositionFormat.None;
            }
            else
            {
                // try to set the seeking interface time format
                Guid converted = ConvertPositionFormat(
                    PreferedPositionFormat);

#pragma warning disable 0618  // disable "method is deprecated" warnings
                mediaSeeking.SetTimeFormat(converted);
                mediaSeeking.GetTimeFormat(out converted);
#pragma warning restore 0618

                // update the player's description of the position format in use
                CurrentPositionFormat = ConvertPositionFormat(converted);
            }
        }

        /// <summary>
        /// Every set starts a new open, even for the same URI; a null URI or an empty string frees
        /// the current graph instead.
        /// </summary>
        public Uri Source
        {
            get
            {
                VerifyAccess();
                return m_sourceUri;
            }
            set
            {
                VerifyAccess();
                this.m_sourceUri = value;
                this.OpenSource();
            }
        }

        /// <summary>
        /// Read only when a graph is built, so a change takes effect on the next Source assignment.
        /// </summary>
        public VideoRendererType VideoRenderer { get; set; }

        /// <summary>
        /// Null or empty values become this name, and InsertAudioRenderer looks the name up in the
        /// audio renderer category when the next graph is built.
        /// </summary>
        private const string DEFAULT_AUDIO_RENDERER_NAME = "Default DirectSound Device";
        public string AudioRenderer
        {
            get
            {
                VerifyAccess();
                return m_audioRenderer;
            }
            set
            {
                VerifyAccess();
                if (string.IsNullOrEmpty(value))
                    value = DEFAULT_AUDIO_RENDERER_NAME;

                this.m_audioRenderer = value;
            }
        }

        /// <summary>
        /// When true, a Complete event rewinds to zero without raising MediaEnded.
        /// </summary>
        public bool Loop { get; set; }

        /// <summary>
        /// Codes at or above OUT_OF_MEMORY are treated as stream-buffer events and named by their
        /// offset from it, in the order listed. For example, OUT_OF_MEMORY + 3 is logged as
        /// BAD_INDEX, and an offset above 5 is logged as hexadecimal.
        /// </summary>
        protected override void OnMediaEvent(EventCode code, IntPtr lparam1, IntPtr lparam2)
        {
            string eventString = code.ToString();

            if ((int)code >= (int)StreamBufferEventCode.OUT_OF_MEMORY)
            {
                StreamBufferEventCode sbCode = (StreamBufferEventCode)code;
                switch ((int)code - (int)StreamBufferEventCode.OUT_OF_MEMORY)
                { 
                    case 0:
                        eventString = StreamBufferEventCode.OUT_OF_MEMORY.ToString();
                        break;
                    case 1:
                        eventString = StreamBufferEventCode.OUT_OF_DISK_SPACE.ToString();
                        break;
                    case 2:
                        eventString = StreamBufferEventCode.OBSOLETE_TUNING_STATE_CHANGE.ToString();
                        break;
                    case 3:
                        eventString = StreamBufferEventCode.BAD_INDEX.ToString();
                        break;
                    case 4:
                        eventString = StreamBufferEventCode.TIMEHOLE.ToString();
                        break;
                    case 5:
                        eventString = StreamBufferEventCode.ERROR_RECORDING.ToString();
                        break;
                    default:
                        eventString = ((int)code).ToString("x");
                        break;
                }
            }

            this.logger.WriteDebugMessage("SBEPlayer::OnMediaEvent - code = " + eventString);

            switch (code)
            {
                // Complete is handled here and is not passed to the base class. The rewind goes
                // through the MediaPosition setter, so it seeks the graph and updates the cache.
                case EventCode.Complete:
                    // SBE Stub files can complete before the position is set to 0

                    this.logger.WriteDebugMessage("SBEPlayer::OnMediaEvent - setting media position to zero");
                    this.MediaPosition = 0;

                    if (!this.Loop)
                        this.InvokeMediaEnded(null);

                    break;

                default:
                    // Every other event code goes to the WPFMediaKit base handling.
                    base.OnMediaEvent(code, lparam1, lparam2);
                    break;
            }
        }

        /// <summary>
        /// Virtual so a subclass can change how the audio renderer is chosen. It does nothing
        /// before a graph exists; OpenSourceAsync calls it right after creating the graph.
        /// </summary>
        protected virtual void InsertAudioRenderer(string audioDeviceName)
        {
            if (null == this.m_graph)
                return;

            AddFilterByName(this.m_graph, FilterCategory.AudioRendererCategory, audioDeviceName);
        }

        /// <summary>
        /// A change applies right away to an open graph and is otherwise used by SetGraphClock when
        /// the next graph is built.
        /// </summary>
        public ClockSourceEnum ClockSource
        {
            get
            {
                VerifyAccess();
                return m_clockSource;
            }
            set
            {
                VerifyAccess();
                m_clockSource = value;

                // change the graph clock if the graph is already created
                if (null != m_graph)
                    SetGraphClock();
            }
        }

        /// <summary>
        /// Guards pendingSource and bBusy, which are shared between OpenSource and the
        /// OpenSourceAsync loop.
        /// </summary>
        private readonly object pendingSourceLock = new object();

        /// <summary>
        /// Queued on the dispatcher, then seeks to Duration; with stream-buffer seeking that is the
        /// end of the available range, which is the newest recorded point.
        /// </summary>
        public void GoLive()
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                this.MediaPosition = this.Duration;
            }));
        }

        //  Stops the media if it is running.
        public override void Stop()
        {
            this.logger.WriteDebugMessage("SBEPlayer::Stop()");
            base.Stop();
        }

        // Runs the media from its current position.
        public override void Play()
        {
           
            // The explicit cast of a null graph gives null, so Play does nothing when no source is
            // open.
            this.logger.WriteDebugMessage("SBEPlayer::Play()");
            VerifyAccess();

            IMediaControl mediaControl = (IMediaControl)this.m_graph;
            if (null != mediaControl)
            {
                try
                {
                    FilterState state;

                    // From Microsoft DS sample
                    int runRetries = 10;
                    // Up to 10 Run calls are made. After each one the state is polled up to 11
                    // times (innerRetries is checked from 10 down to 0), with a 33 ms sleep after
                    // every poll that does not see Running. In the worst case this is about 10 ×
                    // 11 × 33 ms, roughly 3.6 s, before giving up.
                    do
                    {
                        // run the graph
                        DsError.ThrowExceptionForHR(mediaControl.Run());

                        // Make sure the graph doesn't immediately return an intermediate state
                        int innerRetries = 10;

                        // GetState is called with a zero timeout, so it returns at once. An
                        // intermediate state is a success code and does not throw; it only leads
                        // to another poll.
                        do
                        {
                            // Wait until the state is really running.
                            DsError.ThrowExceptionForHR(mediaControl.GetState(0, out state));

                            this.logger.WriteDebugMessage(String.Format(
                                "state = {0}, innerRetries = {1}, runRetries={2}", state, innerRetries, runRetries));
                            if (state != FilterState.Running)
                                Thread.Sleep(33);

                        } while ((state != FilterState.Running) && (innerRetries-- > 0));

                        if (state == FilterState.Running)
                            break;

                    } while (--runRetries > 0);

                    // Leaving both loops without Running throws E_UNEXPECTED as a COMException,
                    // which the catch logs and rethrows to the caller.
                    if (state != FilterState.Running)
                    {
                        // cause an error - we couldn't run
                        DsError.ThrowExceptionForHR(E_UNEXPECTED);
                    }

                    this.logger.WriteDebugMessage("Running playback graph");
                }
                catch (Exception ex)
                {
                    // Critical error, assume the user no longer has a working player
                    this.logger.WriteException(ex);
                    throw;
                }
                finally
                {
                    // Only clears the local variable; the graph itself is released by
                    // FreeResources.
                    mediaControl = null;
                }
            }
        }

        /// <summary>
        /// The first caller sets bBusy and queues a build. Callers that arrive while a build is
        /// running only overwrite pendingSource, and the running loop picks up the last value. For
        /// example, if A is opening and B and then C are set, C is opened next and B never is.
        /// </summary>
        protected void OpenSource()
        {
            if (null != this.Source && !string.IsNullOrEmpty(this.Source.OriginalString))
            {
                var currentVal = this.Source.OriginalString;
                lock (this.pendingSourceLock)
                {
                    this.logger.WriteDebugMessage("setting pendingSource to " + currentVal);
                    this.pendingSource = currentVal;
                    if (this.bBusy == true)
                    {
                        this.logger.WriteErrorMessage("can't get mutex - set pendingSource and return");
                        return;
                    }
                    this.bBusy = true;
                }

                this.logger.WriteDebugMessage("invoking OpenSourceAsync with target " + currentVal);
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    OpenSourceAsync(currentVal);
                }));
            }
            else
            {
                // Clearing the source frees the graph on the dispatcher; pendingSource and bBusy
                // are left as they are.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.FreeResources();
                }));
            }
        }

        /// <summary>
        /// Loops until the path it has just built equals pendingSource, rebuilding from scratch
        /// each time, and raises MediaOpened or MediaFailed only for the path that is still wanted.
        /// The finally block clears bBusy on every way out.
        /// </summary>
        private void OpenSourceAsync(string filePath)
        {
            try
            {
                int loopcount = 0;

                while (true)
                {
                    loopcount++;
                    this.logger.WriteDebugMessage("open source - " + loopcount.ToString());

                    try
                    {
                        // Every pass starts by tearing down the previous graph, including one
                        // built for a path that has since been replaced.
                        this.FreeResources();

                        // An empty path ends the loop with the graph freed and no opened or failed
                        // event.
                        if (string.IsNullOrEmpty(filePath))
                        {
                            lock (this.pendingSourceLock)
                            {
                                this.bBusy = false;
                                this.logger.WriteDebugMessage("null target - returning from opensource");
                            }

                            return;
                        }

                        // The no-thread graph does its work on the creating thread, here the
                        // dispatcher, which has to keep pumping messages while it runs.
                        this.m_graph = new FilterGraphNoThread() as IGraphBuilder;

                        if (null == this.m_graph)
                            throw new Exception("Could not create a graph");

                        // The renderers must be in the graph before RenderPins runs, because
                        // RenderEx is limited to renderers that already exist.
                        this.InsertAudioRenderer(this.AudioRenderer);

                        IFilterGraph2 graphBuilder = this.m_graph as IFilterGraph2;
                        if (null == graphBuilder)
                            throw new Exception("Could not QueryInterface for the IFilterGraph2");

                        // When no renderer of the chosen type could be created, the legacy
                        // renderer is added by name, so a video renderer is still present for
                        // RenderPins.
                        var videoRenderFilter = CreateVideoRenderer(VideoRenderer, this.m_graph, 1);
                        if (videoRenderFilter == null)
                            AddFilterByName(this.m_graph, FilterCategory.LegacyAmFilterCategory, "Video Renderer");

                        // add Microsoft DTV-DVD Audio Decoder

                        // instantiate decoder
                        IBaseFilter ac3Converter = null;
                        // For .vob and stream-buffer files, the source's audio pin is later
                        // connected directly to this decoder's first input pin; for .mp4 it is
                        // only available to intelligent connect.
                        AddFilterByCLSID(DTV_DVD_AUDIO_DECODER, "Microsoft DTV-DVD Audio Decoder", out ac3Converter);

                        // instantiate LPCM Converter
                        IBaseFilter pcm2LpcmCommonDecoder = null;
                        // The LPCM converter is added but never connected directly; it is there
                        // for RenderEx to use while rendering.
                        Type comtype = System.Type.GetTypeFromCLSID(PCM2LPCM);
                        if (comtype == null)
                            throw new NotSupportedException("DirectX (8.1 or higher) not installed?");

                        pcm2LpcmCommonDecoder = Activator.CreateInstance(comtype) as IBaseFilter;
                        DsError.ThrowExceptionForHR(graphBuilder.AddFilter(pcm2LpcmCommonDecoder, "LPCM Converter"));

                        // The optional MPEG-2 video decoder is only added to the graph, where
                        // RenderEx can use it when rendering the video pins.
                        if (this.useLeadToolsDecoder)
                        {
                            IBaseFilter mpeg2Decoder = null;
                            AddFilterByCLSID(VIDEO_DECODER_LEADTOOLS_MPEG2, "LEADTOOLS MPEG2 Video Decoder", out mpeg2Decoder);
                        }

                        // Registration happens only when enableDebug is set, and FreeResources
                        // removes the entry under the same condition.
                        if (this.enableDebug)
                        {
                            // For security, we are only enabling this if enableDebug is set to True in App.Config 

                            // register the entry as a read-only graph in the Running Object Table (ROT)
                            m_dsRotEntry = new DsROTEntry(this.m_graph);
                        }
                        IBaseFilter source = null;
                        // The lowercased extension picks the source path; a file with no extension
                        // gives an empty string and ends up in the throwing branch.
                        string lowerExt = Path.GetExtension(filePath).ToLower();

                        // For .mp4 the reader, demuxer and VU meter are only added to the graph;
                        // RenderPins on the reader connects them through the filters already
                        // present. source stays the reader, so seeking falls back to the graph.
                        if (lowerExt == ".mp4")
                        {
                            // Use mp4 demuxer
                            {
                                AsyncReader sourceFilter = new AsyncReader();
                                if (sourceFilter != null)
                                {
                                    DsError.ThrowExceptionForHR((sourceFilter as IFileSourceFilter).Load(filePath, null));

                                    source = sourceFilter as IBaseFilter;
                                    DsError.ThrowExceptionForHR(graphBuilder.AddFilter(source, Path.GetFileName(filePath)));

                                    IBaseFilter mp4demuxer = null;
                                    AddFilterByCLSID(GDCL_MP4_DEMUXER, "GDCL Mpeg-4 Demux", out mp4demuxer);
                                    AddVUMeterFilter(graphBuilder);
                                }
                            }
                        }
                        else
                        {
                            // The capture graph builder is only used for its FindPin helper on
                            // this graph.
                            ICaptureGraphBuilder2 captureGraphBuilder = new CaptureGraphBuilder2() as ICaptureGraphBuilder2;
                            DsError.ThrowExceptionForHR(captureGraphBuilder.SetFiltergraph(graphBuilder));

                            // The reader's output is connected straight to the MPEG-2 demuxer, and
                            // source is then replaced by the demuxer so that the audio lookup and
                            // RenderPins start from its outputs.
                            if (lowerExt == ".vob")
                            {
                                // Use .vob demuxer
                                // First, instantiate an Async Reader and load it with the file
                                {
                                    AsyncReader sourceFilter = new AsyncReader();
                                    if (sourceFilter != null)
                                    { 
                                        DsError.ThrowExceptionForHR((sourceFilter as IFileSourceFilter).Load(filePath, null));

                                        source = sourceFilter as IBaseFilter;
                                        DsError.ThrowExceptionForHR(graphBuilder.AddFilter(source, Path.GetFileName(filePath)));

                                        IBaseFilter mpegDemuxer = null;
                                        AddFilterByCLSID(MPEG2_DEMUX_MICROSOFT, "MS MPEG-2 Demux", out mpegDemuxer);

                                        IPin outPin;
                                        DsError.ThrowExceptionForHR( captureGraphBuilder.FindPin(source, PinDirection.Output, null, null, true, 0, out outPin));
                                        IPin mpegDemuxPin = DsFindPin.ByDirection(mpegDemuxer, PinDirection.Input, 0);
                                        graphBuilder.Connect(outPin, mpegDemuxPin);

                                        source = mpegDemuxer;
                                    }
                                }
                            }
                            else if (lowerExt == ".dvr-ms" || lowerExt == ".stub" || lowerExt == ".wtv")
                            { 
                                // Instantiate the file source filter
                                source = new StreamBufferSource() as IBaseFilter;
                                // The stream buffer object is given its registry key and user SID
                                // before it is added and before Load is called.
                                this.ConfigStreamBuffer(source as IStreamBufferInitialize);
                                DsError.ThrowExceptionForHR(graphBuilder.AddFilter(source, "StreamBufferSource"));

                                this.logger.WriteDebugMessage("File source filter loading video file: " + filePath);
                                DsError.ThrowExceptionForHR((source as IFileSourceFilter).Load(filePath, null));
                            }
                            else
                            {
                                // An unsupported extension is caught below and reported as
                                // MediaFailed if that path is still the one wanted.
                                throw new Exception(String.Format(
                                    "SBEPlayer.OpenSourceAsync can't open extension {0}", lowerExt));
                            }

                            // track rendering audio
                            IPin audioPin;
                            // FindPin only returns an unconnected audio output pin, and it throws
                            // when there is none, so a source without audio fails here.
                            DsError.ThrowExceptionForHR(captureGraphBuilder.FindPin(source,
                                    PinDirection.Output, null, new DsGuid(DirectShowLib.MediaType.Audio), true, 0, out audioPin));

                            // insert source filter output pin to ac3 decoder input pin

                            IPin dec3AcInputPin = DsFindPin.ByDirection(ac3Converter, PinDirection.Input, 0);

                            // The audio path is wired by hand: source audio to decoder, decoder
                            // output to the VU meter, then the meter's outputs are rendered, so
                            // levels are measured on decoded audio.
                            graphBuilder.Connect(audioPin, dec3AcInputPin);

                            // insert VUMeter filter
                            var vuMeterFilter = AddVUMeterFilter(graphBuilder);

                            IPin ac3OutputPin;
                            DsError.ThrowExceptionForHR(captureGraphBuilder.FindPin(ac3Converter,
                                    PinDirection.Output, null, new DsGuid(DirectShowLib.MediaType.Audio), true, 0, out ac3OutputPin));


                            // insert decoder output pin to VUMeter input pin
                            IPin vuInputPin = DsFindPin.ByDirection(vuMeterFilter, PinDirection.Input, 0);

                            graphBuilder.Connect(ac3OutputPin, vuInputPin);

                            // render output of VU meter filter
                            this.RenderPins(graphBuilder, vuMeterFilter);
                        }

                        // The source's audio pin is already connected at this point, so RenderPins
                        // skips it. For .vob and stream-buffer files, at least one other output
                        // must render or the build throws.
                        this.RenderPins(graphBuilder, source);

                        // GRAPH CLOCK GOES HERE
                        this.SetGraphClock();

                        // Use seeking interface, or call the public virtuals from this point to finish initialization
                        this.SetupFilterGraph(this.m_graph, source);

                        // Use this call to save the graph to file for debugging, set the filename as necessary.
                        this.SaveGraphToFile("SBEPlayer.grf");

                        HasVideo = true;
                    }
                    catch (Exception ex)
                    {
                        // After logging and freeing, MediaFailed is raised only if the failed path
                        // is still the wanted one. Otherwise control falls through to the check
                        // below, which moves on to the newer path.
                        this.logger.WriteException(ex);
                        this.FreeResources();

                        lock (this.pendingSourceLock)
                        {
                            if (filePath == this.pendingSource)
                            {
                                this.InvokeMediaFailed(new MediaFailedEventArgs(ex.Message, ex));
                                return;
                            }
                        }
                    }

                    // A new path requested during the build makes the loop start over with it;
                    // otherwise the built graph is announced and the loop ends.
                    lock (this.pendingSourceLock)
                    {
                        if (filePath != this.pendingSource)
                        {
                            this.logger.WriteDebugMessage("orig: " + filePath + "\npending: " + this.pendingSource);
                            filePath = this.pendingSource;
                            continue;
                        }
                        else
                        {
                            // bBusy is cleared under the lock so that a following OpenSource call
                            // starts a new build instead of only setting pendingSource.
                            this.InvokeMediaOpened();
                            this.bBusy = false;
                            this.logger.WriteDebugMessage("returning from opensource");
                            return;
                        }
                    }
                }
            }
            finally
            {
                // Also runs after an exception leaves the method, so bBusy cannot stay set.
                this.bBusy = false;
            }
        }

        /// <summary>
        /// The cast to the interop VUMeterFilter class throws if the created object is not that
        /// type. Each call replaces m_vuCallbackMgr, so only the meter added last reports levels to
        /// the application.
        /// </summary>
        private IBaseFilter AddVUMeterFilter(IFilterGraph2 filterGraph)
        {
            // add VUMeter filter
            var clsid = new Guid("06CEB338-D383-4A59-B825-90C427D60C9F");
            Type t = System.Runtime.InteropServices.Marshal.GetTypeFromCLSID(clsid);
            var vumeter = ((VUMeterFilter)Activator.CreateInstance(t)) as IBaseFilter;
            DsError.ThrowExceptionForHR(filterGraph.AddFilter(vumeter, VUMETER_FILTER_NAME));

            this.m_vuCallbackMgr = new VUMeterCallbackMgr();
            (vumeter as IVUMeterFilter).SetCallback(m_vuCallbackMgr);
            return vumeter;
        }

        /// <summary>
        /// Renders each unconnected output pin of the given filter and throws if none renders.
        /// Input pins and pins that are already connected are skipped, so calling it after manual
        /// wiring only handles the pins that are left.
        /// </summary>
        private void RenderPins(IFilterGraph2 filterGraph, IBaseFilter sourceFilter)
        {
            int hr = 0;                        // results
            bool success = false;             // indicates complete rendering
            IEnumPins pinEnum = null;                // pin enumerator
            try
            {

                // enumerate pins
                hr = sourceFilter.EnumPins(out pinEnum);
                DsError.ThrowExceptionForHR(hr);
                // A zero pointer for the fetched count is allowed because one pin is requested per
                // call.
                IntPtr nextPin = System.IntPtr.Zero;               // has to be zero
                IPin[] pin = new IPin[1];

                // iterate all pins on source filter
                while (pinEnum.Next(1, pin, nextPin) == 0)
                {
                    try
                    {
                        // direction and connected test
                        PinDirection pinDir;         // pin direction
                        pin[0].QueryDirection(out pinDir);
                        IPin conPin = null;
                        pin[0].ConnectedTo(out conPin);

                        // A pin that is already connected or is an input pin is skipped, but it is
                        // still released by the finally block.
                        if (pinDir == PinDirection.Input || null != conPin)
                            continue;
                        else
                        {
                            // render pin (and downstream)
                            hr = filterGraph.RenderEx(pin[0],
                                AMRenderExFlags.RenderToExistingRenderers, System.IntPtr.Zero);

                            // Any non-negative result, even a partial render, counts as success
                            // for the whole filter.
                            if (hr >= 0)
                            {
                                success = true;     // partial rendering success

                                // handle fragile and unknown "warnings" - these don't indicate failure, but may warrant a warning to the user.
                                if (hr > 0)
                                {
                                    {
                                        string warning = "";

                                        switch (hr)
                                        {
                                            case VFW_S_AUDIO_NOT_RENDERED: warning = "Audio not rendered"; break;
                                            case VFW_S_DUPLICATE_NAME: warning = "A filter name was modified to avoid duplication"; break;
                                            case VFW_S_VIDEO_NOT_RENDERED: warning = "Video not rendered"; break;
                                            case VFW_S_PARTIAL_RENDER: warning = "Pin partially rendered"; break;
                                            default: break;
                                        }

                                        // The pin and filter information is looked up only to name
                                        // the pin in the log.
                                        PinInfo ignored;
                                        int hrWarnPin = pin[0].QueryPinInfo(out ignored);

                                        FilterInfo ignored2;
                                        int hrWarnFilter = ignored.filter.QueryFilterInfo(out ignored2);

                                        logger.WriteWarningMessage(String.Format("Pin \'{0}.{1}\' rendered but there was a problem: {2}",
                                            (hrWarnPin == 0) ? ignored2.achName : "<unknown>",
                                            (hrWarnFilter == 0) ? ignored.name : "<unknown>",
                                            warning));
                                    }
                                }
                            }
                            else  // something bad occured
                            {
                                // try to find the output pin's name with pinName
                                PinInfo pinInfo;
                                int hrPin = pin[0].QueryPinInfo(out pinInfo);

                                FilterInfo filterInfo;
                                int hrFilter = pinInfo.filter.QueryFilterInfo(out filterInfo);

                                logger.WriteErrorMessage(String.Format("Unable to render pin: {0}.{1}, hr = 0x{2}",
                                    (hrPin == 0) ? filterInfo.achName : "<unknown>",
                                    (hrFilter == 0) ? pinInfo.name : "<unknown>", hr.ToString("X8")));
                            }
                        }
                    }
                    finally
                    {
                        // release out pin
                        Marshal.ReleaseComObject(pin[0]);
                    }
                }

                // overall success
                if (!success)
                {
                    // Thrown when no pin rendered at all; OpenSourceAsync catches it like any
                    // other build error.
                    string err = "Could not render any streams from the source Uri";

                    throw new Exception(err);
                }
            }
            finally
            {
                // The enumerator is released on every exit, including the throw above.
                if (pinEnum != null)
                    Marshal.ReleaseComObject(pinEnum);
            }
        }

        /// <summary>
        /// Defaults used until ClockSource or AudioRenderer are set.
        /// </summary>
        private ClockSourceEnum m_clockSource = ClockSourceEnum.Default;
        private string m_audioRenderer = DEFAULT_AUDIO_RENDERER_NAME;

        /// <summary>
        /// Default asks the graph to pick its own clock, and System installs a new system clock.
        /// Any other value leaves newClock null, and a null sync source makes DirectShow run the
        /// graph without a reference clock. Failures are logged and the graph keeps its previous
        /// clock.
        /// </summary>
        private void SetGraphClock()
        {
            try
            {
                logger.WriteDebugMessage("SBEPlayer::SetGraphClock - " + this.m_clockSource.ToString());

                var hr = 0;
                if (this.m_clockSource == ClockSourceEnum.Default)
                {
                    // Only called once m_graph exists, either from OpenSourceAsync after the build
                    // or from the ClockSource setter.
                    hr = this.m_graph.SetDefaultSyncSource();
                }
                else
                {
#region "Set graph clock"
                    var graph = this.m_graph as IMediaFilter;
                    IReferenceClock newClock = null;

                    if (this.m_clockSource == ClockSourceEnum.System)
                    {
                        newClock = new SystemClock() as IReferenceClock;
                    }

                    // check to see if the clock has really changed
                    IReferenceClock currentSyncSource = null;
                    graph.GetSyncSource(out currentSyncSource);

                    // This comparison only affects the log line; SetSyncSource is called either
                    // way.
                    if (currentSyncSource != newClock)
                        logger.WriteDebugMessage("Changing graph clock");

                    hr = graph.SetSyncSource(newClock);
#endregion
                }

                DsError.ThrowExceptionForHR(hr);
            }
            catch (System.Runtime.InteropServices.COMException comEx)
            {
                // bummer - the clock could not be changed, the player should already be using the default
                logger.WriteException(comEx);
            }
        }

        /// <summary>
        /// Has no effect until a VU meter filter exists, and has to be called again after every
        /// open because each open creates a new callback manager.
        /// </summary>
        public void SetVUMetersCallback(VUMeterCallbackMgr.SendLevelsToAppDelegate theDelegate)
        {
            if (m_vuCallbackMgr != null)
            {
                m_vuCallbackMgr.AppCallbackDelegate = theDelegate;
            }
        }

        // http://msdn.microsoft.com/en-us/library/aa364011.aspx
        private const Int32 KEY_QUERY_VALUE = 0x01;
        /// <summary>
        /// Access rights combined for RegOpenKeyEx in ConfigStreamBuffer.
        /// </summary>
        private const Int32 KEY_NOTIFY = 0x0010;
        private const Int32 STANDARD_RIGHTS_READ = 0x00020000;
        private const Int32 STANDARD_RIGHTS_WRITE = 0x00020000;
        /// <summary>
        /// Predefined root key handles; ConfigStreamBuffer only uses HKEY_LOCAL_MACHINE.
        /// </summary>
        private static readonly IntPtr HKEY_CLASSES_ROOT = new IntPtr(unchecked((Int32)0x80000000));
        private static readonly IntPtr HKEY_CURRENT_USER = new IntPtr(unchecked((Int32)0x80000001));
        private static readonly IntPtr HKEY_LOCAL_MACHINE = new IntPtr(unchecked((Int32)0x80000002));
        private static readonly IntPtr HKEY_USERS = new IntPtr(unchecked((Int32)0x80000003));
        private static readonly IntPtr HKEY_PERFORMANCE_DATA = new IntPtr(unchecked((Int32)0x80000004));
        private static readonly IntPtr HKEY_CURRENT_CONFIG = new IntPtr(unchecked((Int32)0x80000005));
        private static readonly IntPtr HKEY_DYN_DATA = new IntPtr(unchecked((Int32)0x80000006));

        private const Int32 STREAMPOS_MUTEX_TIMEOUT_MS = 500;

        /// <summary>
        /// The native call is needed because SetHKEY takes a raw key handle, not a managed
        /// RegistryKey.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern int RegOpenKeyEx(IntPtr hKey, string subKey, UInt32 options, int samDesired, out IntPtr phkResult);

        [DllImport("advapi32.dll", SetLastError = true)]
        static extern int RegCloseKey(IntPtr hKey);

        /// <summary>
        /// Opens a fixed subkey under HKEY_LOCAL_MACHINE for reading and gives the handle to the
        /// stream buffer object, then closes this code's own handle. It then passes the current
        /// Windows user's SID through SetSIDs. OpenSourceAsync calls it before Load.
        /// </summary>
        private void ConfigStreamBuffer(IStreamBufferInitialize sbInit)
        {
            var subKey = @"Software\SBERender\{AB05C565-8565-42A8-BF9C-C19A8D7C3253}";
            var hKey = HKEY_LOCAL_MACHINE;
            var hkResult = IntPtr.Zero;
            var status = RegOpenKeyEx(hKey, subKey, 0, STANDARD_RIGHTS_READ | KEY_QUERY_VALUE, out hkResult);

            var hr = sbInit.SetHKEY(hkResult);
            DsError.ThrowExceptionForHR(hr);

            RegCloseKey(hkResult);

            byte[] array = null;
            // LookupAccountName fills the array with the SID bytes of the current user.
            clsLookupAccountName.LookupAccountName(WindowsIdentity.GetCurrent().Name, out array);
            IntPtr[] ppSIDs = new IntPtr[1];
            // The array is pinned so that the address passed to native code stays valid during
            // SetSIDs. The handle is freed before the result is checked, so it is released even
            // when SetSIDs fails.
            GCHandle sidHandle = GCHandle.Alloc(array, GCHandleType.Pinned);
            try
            {
                ppSIDs[0] = sidHandle.AddrOfPinnedObject();
                hr = sbInit.SetSIDs(1, ppSIDs);
            }
            finally
            {
                sidHandle.Free();
            }
            DsError.ThrowExceptionForHR(hr);
        }


        // Create and register a read-only filter graph in the Running Object Table (ROT)
        private DsROTEntry m_dsRotEntry = null;

        /// <summary>
        /// Saves the filter graph to a file for tracing. (Utility)
        /// </summary>
        private void SaveGraphToFile(string filename)
        {
            // When a helper assembly exists in the current directory, its static SaveGraphToFile
            // is called by reflection with the graph and file name. Any failure is swallowed, so a
            // missing or broken helper never stops playback.
            try
            {
                if (File.Exists("GraphUtils.dll"))
                {
                    Type gptype = Assembly.LoadFrom("GraphUtils.dll").GetType(
                        "CalneVo.Interview.GraphUtils.GraphPublisher");

                    gptype.GetMethods();

                    MethodInfo method = gptype.GetMethod("SaveGraphToFile", BindingFlags.Public | BindingFlags.Static);
                    // The target object is ignored because the method is static.
                    method.Invoke("", new Object[] { this.m_graph, filename });
                }
            }
            catch // better to catch nothing, since the application doesn't need the dll
            {
            }
       }

        /// <summary>
        /// Creates the COM object for the CLSID and adds it to m_graph under the given name, so a
        /// graph must already exist. Creation and add errors surface as exceptions that
        /// OpenSourceAsync catches.
        /// </summary>
        protected void AddFilterByCLSID(DsGuid clsid, string name, out IBaseFilter filter)
        {
            logger.WriteDebugMessage(String.Format("Adding filter: {0} ({1})", name, clsid.ToString()));

            Type comtype = System.Type.GetTypeFromCLSID(clsid);
            if (comtype == null)
                throw new NotSupportedException("DirectX (8.1 or higher) not installed?");

            object comobj = Activator.CreateInstance(comtype);
            filter = comobj as IBaseFilter;

            DsError.ThrowExceptionForHR(this.m_graph.AddFilter(filter, name));
        }

        /// <summary>
        /// The last non-empty path passed to OpenSource; OpenSourceAsync compares the path it built
        /// against it to decide whether to rebuild.
        /// </summary>
        private string pendingSource;
        private ErrorLogger logger;

        // The current media's position within its duration in terms of the current PositionFormat.
        private long m_currentPosition = 0;

        // current media seeking interface
        private IMediaSeeking m_mediaSeeking = null;
        /// <summary>
        /// FreeResources clears both fields before each build and SetupFilterGraph then sets one,
        /// so at most one of them is in use for a graph.
        /// </summary>
        private IStreamBufferMediaSeeking2 m_sbeMediaSeeking = null;

        // flags controlling SBEPlayer, set in constructor with AppSettings key
        private bool enableDebug;
        /// <summary>
        /// Read from AppSettings in the constructor and fixed after that.
        /// </summary>
        private bool useLeadToolsDecoder;

        // the position format currently used by the player
        private MediaPositionFormat m_currentPositionFormat = MediaPositionFormat.MediaTime;

        // the prefered position format to use/attempt to use
        private MediaPositionFormat m_preferedPositionFormat = MediaPositionFormat.MediaTime;

        /// <summary>
        /// Class IDs for filters created through GetTypeFromCLSID and Activator.CreateInstance
        /// while the graph is built.
        /// </summary>
        static readonly DsGuid VIDEO_DECODER_LEADTOOLS_MPEG2 = new DsGuid("E2B7DCCA-38C5-11D5-91F6-00104BDB8FF9");
        static readonly DsGuid PCM2LPCM = new DsGuid("A01097DB-E67B-4647-81B2-0D5336D353DB");
        static readonly DsGuid DTV_DVD_AUDIO_DECODER = new DsGuid("E1F1A0B8-BEEE-490D-BA7C-066C40B5E2B9");
        static readonly DsGuid LAV_AUDIO_DECODER = new DsGuid("E8E73B6B-4CB3-44A4-BE99-4F7BCB96E491");

        /// <summary>
        /// Class IDs for the demuxers added on the .mp4 and .vob paths.
        /// </summary>
        static readonly DsGuid GDCL_MP4_DEMUXER = new DsGuid("{025BE2E4-1787-4DA4-A585-C5B2B9EEB57C}");
        static readonly DsGuid MPEG2_DEMUX_MICROSOFT = new DsGuid("AFB6C280-2C41-11D3-8A60-0000F81E0E4A");

        // flags telling active objects when there is work to be done
        private bool bBusy = false;            // prevent more than one call to ProcessRequest

 
       // The media file's current graph
        private IGraphBuilder m_graph = null;

        // The URI that shoud be opened by the current graph.
        private Uri m_sourceUri = null;

    }
}
