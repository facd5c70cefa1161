/*
 * A WPF element that drives an SBEPlayer, which it creates in OnRequestMediaPlayer, and keeps
 * dependency properties in step with it. Settings move from the UI thread to the player: each is
 * read into a local on the UI thread and then posted with BeginInvoke to the player's dispatcher.
 * Values come back the other way: position, duration and current format are read from the player
 * and posted to the element's Dispatcher. EndInit sends all settings except ClockSource once, and
 * after that most change callbacks forward only when HasInitialized is true. MediaPosition is
 * two-way, and a flag keeps a position reported by the player from being sent back as a seek.
 */
using System;
using Microsoft.Win32.SafeHandles;
using WPFMediaKit.DirectShow.Interop;
using System.Windows;
using WPFMediaKit.DirectShow.MediaPlayers;
using CalneVo.Interview.WPFMediaKitExtensions.MediaPlayers;
using ErrorLog;

namespace CalneVo.Interview.WPFMediaKitExtensions.Controls
{
    public class SBESourceElement : WPFMediaKit.DirectShow.Controls.MediaElementBase
    {
        ErrorLogger logger;
        /// <summary>
        /// Set by OnRequestMediaPlayer. GoLive and SetVUMetersCallback use this field directly,
        /// while all other members reach the player through SbePlayer.
        /// </summary>
        private SBEPlayer player;

        public SBESourceElement()
        {
            logger = ErrorLogger.GetLogger();
        }

        #region SBE Specific

        #region MediaPositionProperty
        /// <summary>
        /// Defaults to 0. A value set from outside seeks the player through OnMediaPositionChanged.
        /// Values reported by the player arrive through SetMediaPositionInternal and do not seek.
        /// </summary>
        public static readonly DependencyProperty MediaPositionProperty =
            DependencyProperty.Register("MediaPosition", typeof(long), typeof(SBESourceElement),
            new FrameworkPropertyMetadata((long)0, OnMediaPositionChanged));

        public long MediaPosition
        {
            get { return (long)GetValue(MediaPositionProperty); }
            set { SetValue(MediaPositionProperty, value); }
        }

        /// <summary>
        /// Set only inside SetMediaPositionInternal, and cleared by whichever change callback
        /// consumes it. Both the MediaPosition and ClockSource callbacks check it.
        /// </summary>
        private bool m_ignorePropertyChangedCallback;
        private static void OnMediaPositionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        { ((SBESourceElement)d).OnMediaPositionChanged(e); }
        protected virtual void OnMediaPositionChanged(DependencyPropertyChangedEventArgs e)
        {
            // The value came from the player, so the flag is consumed and nothing is posted back.
            if (m_ignorePropertyChangedCallback)
            {
                m_ignorePropertyChangedCallback = false;
                return;
            }

            PlayerSetMediaPosition();
        }

        protected void SetMediaPositionInternal(long value)
        {
            m_ignorePropertyChangedCallback = true;
            MediaPosition = value;
            // Setting an equal value raises no change callback, so the flag would still be set at
            // this point. Clearing it here stops it from swallowing the next real change.
            m_ignorePropertyChangedCallback = false;
        }

        private void PlayerSetMediaPosition()
        {
            // The value is read here on the UI thread, because the dependency property can only be
            // read there. The closure captures only the local.
            long temp = MediaPosition;

            // A dispatcher that has shut down or is shutting down would not run the posted work,
            // so in that case the change is dropped.
            if (base.MediaPlayerBase.Dispatcher.Shutdown || base.MediaPlayerBase.Dispatcher.ShuttingDown)
                return;
            base.MediaPlayerBase.Dispatcher.BeginInvoke(new Action(() =>
            {
                SbePlayer.MediaPosition = temp;
            }));
        }
        #endregion

        #region ClockSourceProperty
        public static readonly DependencyProperty ClockSourceProperty =
            DependencyProperty.Register("ClockSource", typeof(ClockSourceEnum), typeof(SBESourceElement),
            new FrameworkPropertyMetadata(ClockSourceEnum.Default, OnClockSourceChanged));

        public ClockSourceEnum ClockSource
        {
            get { return (ClockSourceEnum)GetValue(ClockSourceProperty); }
            set { SetValue(ClockSourceProperty, value); }
        }

        private static void OnClockSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        { ((SBESourceElement)d).OnClockSourceChanged(e); }
        protected virtual void OnClockSourceChanged(DependencyPropertyChangedEventArgs e)
        {
            if (m_ignorePropertyChangedCallback)
            {
                m_ignorePropertyChangedCallback = false;
                return;
            }

            PlayerSetClockSource();
        }

        private void PlayerSetClockSource()
        {
            // Captured on the UI thread for the same reason as in PlayerSetMediaPosition. The
            // ClockSource callback is the only path that sends this value, since EndInit does not.
            ClockSourceEnum clockSource = ClockSource;

            if (base.MediaPlayerBase.Dispatcher.Shutdown || base.MediaPlayerBase.Dispatcher.ShuttingDown)
                return;
            base.MediaPlayerBase.Dispatcher.BeginInvoke(new Action(() =>
            {
                SbePlayer.ClockSource = clockSource;
            }));
        }
        #endregion

        #region MediaDurationProperty
        /// <summary>
        /// Read-only to callers. It changes only through SetMediaDuration, on the UI thread: when
        /// the player opens, after a format change, when a position report carries a new duration,
        /// and it is reset to 0 on failure.
        /// </summary>
        public long MediaDuration
        {
            get { return (long)GetValue(MediaDurationProperty); }
        }

        protected void SetMediaDuration(long value)
        {
            SetValue(MediaDurationPropertyKey, value);
        }

        private static readonly DependencyPropertyKey MediaDurationPropertyKey =
            DependencyProperty.RegisterReadOnly("MediaDuration", typeof(long), typeof(SBESourceElement), new FrameworkPropertyMetadata((long)0));
        public static readonly DependencyProperty MediaDurationProperty = MediaDurationPropertyKey.DependencyProperty;
        #endregion

        #region CurrentPositionFormatProperty
        /// <summary>
        /// The format the player reports it is using, which can differ from PreferedPositionFormat.
        /// It is refreshed after opening and after every preference change.
        /// </summary>
        public MediaPositionFormat CurrentPositionFormat
        {
            get { return (MediaPositionFormat)GetValue(CurrentPositionFormatProperty); }
        }

        protected void SetCurrentPositionFormat(MediaPositionFormat value)
        {
            SetValue(CurrentPositionFormatPropertyKey, value);
        }

        private static readonly DependencyPropertyKey CurrentPositionFormatPropertyKey =
            DependencyProperty.RegisterReadOnly("CurrentPositionFormat", typeof(MediaPositionFormat), typeof(SBESourceElement),
            new FrameworkPropertyMetadata(MediaPositionFormat.None));
        public static readonly DependencyProperty CurrentPositionFormatProperty = CurrentPositionFormatPropertyKey.DependencyProperty;
        #endregion

        #region PreferedPositionFormatProperty
        public static readonly DependencyProperty PreferedPositionFormatProperty =
            DependencyProperty.Register("PreferedPositionFormat", typeof(MediaPositionFormat), typeof(SBESourceElement),
            new FrameworkPropertyMetadata(MediaPositionFormat.MediaTime, OnPreferedPositionFormatChanged));

        public MediaPositionFormat PreferedPositionFormat
        {
            get { return (MediaPositionFormat)GetValue(PreferedPositionFormatProperty); }
            set { SetValue(PreferedPositionFormatProperty, value); }
        }

        private static void OnPreferedPositionFormatChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        { ((SBESourceElement)d).OnPreferedPositionFormatChanged(e); }
        protected virtual void OnPreferedPositionFormatChanged(DependencyPropertyChangedEventArgs e)
        {
            if (base.HasInitialized)
            {
                PlayerSetPreferedPositionFormat();
            }
        }

        private void PlayerSetPreferedPositionFormat()
        {
            MediaPositionFormat
               format = PreferedPositionFormat;

                // This is a round trip. The preference is applied on the player's dispatcher, the
                // resulting format and duration are read back there, and both are posted to the UI
                // thread, because read-only dependency properties must be set on the thread that
                // owns them.
                SbePlayer.Dispatcher.BeginInvoke(new Action(
            
                    () =>
                    {
                        SbePlayer.PreferedPositionFormat = format;
                        MediaPositionFormat currentFormat = SbePlayer.CurrentPositionFormat;
                        long duration = SbePlayer.Duration;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            SetCurrentPositionFormat(currentFormat);
                            SetMediaDuration(duration);
                        }));
                    }
               ));
        }
        #endregion

        #region SpeedRatioProperty
        public static readonly DependencyProperty SpeedRatioProperty =
            DependencyProperty.Register("SpeedRatio", typeof(double), typeof(SBESourceElement),
            new FrameworkPropertyMetadata((double)1, OnSpeedRatioChanged));

        public double SpeedRatio
        {
            get { return (double)GetValue(SpeedRatioProperty); }
            set { SetValue(SpeedRatioProperty, value); }
        }

        private static void OnSpeedRatioChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        { ((SBESourceElement)d).OnSpeedRatioChanged(e); }
        protected virtual void OnSpeedRatioChanged(DependencyPropertyChangedEventArgs e)
        {
            if (base.HasInitialized)
            {
                PlayerSetSpeedRatio();
            }
        }

        private void PlayerSetSpeedRatio()
        {
            double temp = SpeedRatio;

                // The UI-thread value is captured in a local so that the player's dispatcher never
                // reads the dependency property.
                SbePlayer.Dispatcher.BeginInvoke(new Action(() =>
                {
                        SbePlayer.SpeedRatio = temp;
                })
               );
        }
        #endregion

        /// <summary>
        /// Null when MediaPlayerBase is not an SBEPlayer. InitializeMediaPlayer throws in that
        /// case, so members that run after initialization use it without checks.
        /// </summary>
        protected CalneVo.Interview.WPFMediaKitExtensions.MediaPlayers.SBEPlayer SbePlayer
        {
            get { return MediaPlayerBase as CalneVo.Interview.WPFMediaKitExtensions.MediaPlayers.SBEPlayer; }
        }
        #endregion

        /// <summary>
        /// Duration and position are reset on the UI thread. MediaPosition is set through the
        /// public setter, so unless it is already 0 its callback also posts a seek to 0.
        /// </summary>
        protected override void OnMediaPlayerFailed(MediaFailedEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                SetMediaDuration(0);
                MediaPosition = 0;
            }));
            base.OnMediaPlayerFailed(e);
        }

        protected override void InitializeMediaPlayer()
        {
            base.InitializeMediaPlayer();

            // The cast to object forces a plain reference comparison.
            if ((object)SbePlayer == null)
                throw new Exception("MediaSeekingPlayer is null or does not inherit MediaSeekingPlayer");
            // The subscription is made after base initialization, because the player must exist
            // before its events can be subscribed to.
            SbePlayer.MediaPositionChanged += new EventHandler(OnMediaPlayerPositionChangedPrivate);
        }

        private void OnMediaPlayerPositionChangedPrivate(object sender, EventArgs e)
        {
            OnMediaPlayerPositionChanged();
        }

        /// <summary>
        /// Position and duration are read from the player when it raises MediaPositionChanged, then
        /// applied on the UI thread. Duration is written only when it differs. Position goes
        /// through SetMediaPositionInternal, so it is not echoed back as a seek.
        /// </summary>
        protected virtual void OnMediaPlayerPositionChanged()
        {
            long position;

            position = SbePlayer.MediaPosition;
            long duration = SbePlayer.Duration;
            base.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (MediaDuration != duration)
                {
                    SetMediaDuration(duration);
                }
                SetMediaPositionInternal(position);
            }));
        }

        /// <summary>
        /// Three hops. Duration and format are read from the player, then posted to the UI thread,
        /// which publishes them and reads SpeedRatio and Volume. Those two are then posted back to
        /// the player's dispatcher. The initial values of 1 are always overwritten before they are
        /// used.
        /// </summary>
        protected override void OnMediaPlayerOpened()
        {
            logger.WriteDebugMessage("OnMediaPlayerOpened");
            long duration = SbePlayer.Duration;
            long position = 0;
            double rate = 1;
            double volume = 1;
            
            MediaPositionFormat positionFormat = SbePlayer.CurrentPositionFormat;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                position = MediaPosition;
                SetCurrentPositionFormat(positionFormat);
                SetMediaDuration(duration);

                rate = SpeedRatio;
                volume = Volume;

                SbePlayer.Dispatcher.BeginInvoke(new Action(() =>
                {
                    SbePlayer.SpeedRatio = rate;
                    MediaPlayerBase.Volume = volume;
                }));           
      
            }));
            base.OnMediaPlayerOpened();
        }

        #region VideoRendererProperty
        /// <summary>
        /// Defaults to EnhancedVideoRenderer. Besides being sent when it changes, it is sent again
        /// with every Source change.
        /// </summary>
        public static readonly DependencyProperty VideoRendererProperty =
            DependencyProperty.Register("VideoRenderer", typeof(VideoRendererType), typeof(SBESourceElement),
            new FrameworkPropertyMetadata(VideoRendererType.EnhancedVideoRenderer, OnVideoRendererChanged));

        public VideoRendererType VideoRenderer
        {
            get { return (VideoRendererType)GetValue(VideoRendererProperty); }
            set { SetValue(VideoRendererProperty, value); }
        }

        private static void OnVideoRendererChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        { ((SBESourceElement)d).OnVideoRendererChanged(e); }
        protected virtual void OnVideoRendererChanged(DependencyPropertyChangedEventArgs e)
        {
            if (base.HasInitialized)
            {
                PlayerSetVideoRenderer();                
            }
        }

        private void PlayerSetVideoRenderer()
        {
            VideoRendererType videoRendererType = VideoRenderer;

            base.MediaPlayerBase.Dispatcher.BeginInvoke(new Action(() =>
            {
                SbePlayer.VideoRenderer = videoRendererType;
            })
           );
        }
        #endregion

        #region AudioRendererProperty
        /// <summary>
        /// A device name string, with "Default DirectSound Device" as the default.
        /// </summary>
        public static readonly DependencyProperty AudioRendererProperty =
            DependencyProperty.Register("AudioRenderer", typeof(string), typeof(SBESourceElement),
            new FrameworkPropertyMetadata("Default DirectSound Device", OnAudioRendererChanged));

        public string AudioRenderer
        {
            get { return (string)GetValue(AudioRendererProperty); }
            set { SetValue(AudioRendererProperty, value); }
        }

        private static void OnAudioRendererChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        { ((SBESourceElement)d).OnAudioRendererChanged(e); }
        protected virtual void OnAudioRendererChanged(DependencyPropertyChangedEventArgs e)
        {
            if (base.HasInitialized)
            {
                PlayerSetAudioRenderer();                
            }
        }

        private void PlayerSetAudioRenderer()
        {
            string audioDevice = this.AudioRenderer;

            SbePlayer.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        SbePlayer.AudioRenderer = audioDevice;
                    })
                );
       
        }
        #endregion

        #region SourceProperty
        /// <summary>
        /// Defaults to null. Once initialized, each change sends the current renderer and the new
        /// source to the player.
        /// </summary>
        public Uri Source
        {
            get { return (Uri)GetValue(SourceProperty); }
            set { SetValue(SourceProperty, value); }
        }

        public static readonly DependencyProperty SourceProperty =
            DependencyProperty.Register("Source", typeof(Uri), typeof(SBESourceElement),
            new FrameworkPropertyMetadata(null, OnSourceChanged));

        private static void OnSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        { ((SBESourceElement)d).OnSourceChanged(e); }
        protected void OnSourceChanged(DependencyPropertyChangedEventArgs e)
        {
            if (base.HasInitialized)
            {
                PlayerSetSource();                
            }
        }

        private void PlayerSetSource()
        {

                Uri source = Source;
                VideoRendererType rendererType = VideoRenderer;

                base.MediaPlayerBase.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // On the player's dispatcher the renderer is assigned before Source, so the
                    // player already holds the current renderer choice when the source arrives.
                    SbePlayer.VideoRenderer = rendererType;
                    SbePlayer.Source = source;

                    // After the source is set, control returns to the UI thread, and
                    // LoadedBehavior is applied only if the element is already loaded.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (IsLoaded)
                        {
                            base.ExecuteMediaState(base.LoadedBehavior);
                        }
                    }));

                })); 
        }
        #endregion


        #region LoopProperty
        /// <summary>
        /// Defaults to false and is forwarded unchanged to SbePlayer.Loop.
        /// </summary>
        public static readonly DependencyProperty LoopProperty =
            DependencyProperty.Register("Loop", typeof(bool), typeof(SBESourceElement),
            new FrameworkPropertyMetadata((bool)false, OnLoopChanged));

        public bool Loop
        {
            get { return (bool)GetValue(LoopProperty); }
            set { SetValue(LoopProperty, value); }
        }

        private static void OnLoopChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        { ((SBESourceElement)d).OnLoopChanged(e); }
        protected virtual void OnLoopChanged(DependencyPropertyChangedEventArgs e)
        {
            if (base.HasInitialized)
            {
                PlayerSetLoop();                
            }
        }

        private void PlayerSetLoop()
        {

                bool loop = Loop;

                base.MediaPlayerBase.Dispatcher.BeginInvoke(new Action(() =>
                {
                    SbePlayer.Loop = loop;
                }));
  
        }
        #endregion


        /// <summary>
        /// Each call posts its own work item to the same player dispatcher, and items posted at the
        /// same priority run in order. So the video renderer, audio renderer and loop are on the
        /// player before Source, and position, preferred format and speed are applied after it.
        /// ClockSource is not sent here.
        /// </summary>
        public override void EndInit()
        {
            PlayerSetVideoRenderer();
            PlayerSetAudioRenderer();
            PlayerSetLoop();
            PlayerSetSource();
            PlayerSetMediaPosition();
            PlayerSetPreferedPositionFormat();
            PlayerSetSpeedRatio();

            base.EndInit();
        }

        public override void Play()
        {
            EnsurePlayerThread();
            base.Play();
        }


        public override void Pause()
        {
            EnsurePlayerThread();
            base.Pause();
        }

        /// <summary>
        /// Before stopping, the video surface is replaced with a zero pointer and the image is
        /// invalidated.
        /// </summary>
        public override void Stop()
        {
            SetBackBuffer(IntPtr.Zero);
            InvalidateVideoImage();
            base.Stop();
        }

        /// <summary>
        /// The instance is also kept in the player field, which GoLive and SetVUMetersCallback use.
        /// </summary>
        protected override MediaPlayerBase OnRequestMediaPlayer()
        {
            //Create the player instance
            player = new SBEPlayer();

            return player;
        }

        public void GoLive()
        {
            // Does nothing if the player has not been created yet.
            if (player != null) {
                player.GoLive();
            }
        }

        /// <summary>
        /// Requires OnRequestMediaPlayer to have run, because the delegate is passed straight to
        /// the player field.
        /// </summary>
        public void SetVUMetersCallback(VUMeterCallbackMgr.SendLevelsToAppDelegate theDelegate)
        {     
                player.SetVUMetersCallback( theDelegate);      
        }
    }
}
