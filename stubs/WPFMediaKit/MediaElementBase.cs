// Stand-in for WPFMediaKit's media element base (not served): a WPF element that asks its
// subclass for a player, forwards Play/Pause/Stop and Volume to the player's thread, and raises
// the player's events on the UI thread. It draws no video: on Windows the real package renders
// the DirectShow output into the element.
using System;
using System.Windows;
using WPFMediaKit.DirectShow.MediaPlayers;

namespace WPFMediaKit.DirectShow.Controls
{
    public abstract class MediaElementBase : FrameworkElement
    {
        private MediaPlayerBase mediaPlayer;
        private IntPtr backBuffer;

        protected MediaElementBase()
        {
            Loaded += (s, e) => ExecuteMediaState(LoadedBehavior);
            Dispatcher.ShutdownStarted += (s, e) => mediaPlayer?.Dispatcher.BeginInvokeShutdown();
        }

        public static readonly DependencyProperty VolumeProperty =
            DependencyProperty.Register("Volume", typeof(double), typeof(MediaElementBase),
            new FrameworkPropertyMetadata(1.0, (d, e) => ((MediaElementBase)d).PlayerSetVolume((double)e.NewValue)));

        public double Volume
        {
            get { return (double)GetValue(VolumeProperty); }
            set { SetValue(VolumeProperty, value); }
        }

        public static readonly DependencyProperty LoadedBehaviorProperty =
            DependencyProperty.Register("LoadedBehavior", typeof(MediaState), typeof(MediaElementBase),
            new FrameworkPropertyMetadata(MediaState.Play));

        public MediaState LoadedBehavior
        {
            get { return (MediaState)GetValue(LoadedBehaviorProperty); }
            set { SetValue(LoadedBehaviorProperty, value); }
        }

        public event RoutedEventHandler MediaOpened;
        public event RoutedEventHandler MediaClosed;
        public event RoutedEventHandler MediaEnded;
        public event EventHandler<MediaFailedEventArgs> MediaFailed;

        /// <summary>True once EndInit has run.</summary>
        protected bool HasInitialized { get; private set; }

        protected MediaPlayerBase MediaPlayerBase
        {
            get
            {
                EnsurePlayerThread();
                return mediaPlayer;
            }
        }

        /// <summary>Creates the player (and so its thread) on first use.</summary>
        protected void EnsurePlayerThread()
        {
            if (mediaPlayer == null)
                InitializeMediaPlayer();
        }

        protected abstract MediaPlayerBase OnRequestMediaPlayer();

        protected virtual void InitializeMediaPlayer()
        {
            mediaPlayer = OnRequestMediaPlayer();
            mediaPlayer.MediaOpened += (s, e) => OnMediaPlayerOpened();
            mediaPlayer.MediaClosed += (s, e) => OnMediaPlayerClosed();
            mediaPlayer.MediaEnded += (s, e) => OnMediaPlayerEnded();
            mediaPlayer.MediaFailed += (s, e) => OnMediaPlayerFailed(e);
        }

        public override void EndInit()
        {
            base.EndInit();
            HasInitialized = true;
        }

        public virtual void Play()
        {
            var player = MediaPlayerBase;
            player.Dispatcher.BeginInvoke(new Action(player.Play));
        }

        public virtual void Pause()
        {
            var player = MediaPlayerBase;
            player.Dispatcher.BeginInvoke(new Action(player.Pause));
        }

        public virtual void Stop()
        {
            var player = MediaPlayerBase;
            player.Dispatcher.BeginInvoke(new Action(player.Stop));
        }

        protected void ExecuteMediaState(MediaState state)
        {
            switch (state)
            {
                case MediaState.Play: Play(); break;
                case MediaState.Pause: Pause(); break;
                case MediaState.Stop: Stop(); break;
            }
        }

        /// <summary>Sets the surface the video is drawn from; IntPtr.Zero clears it.</summary>
        protected void SetBackBuffer(IntPtr surface)
        {
            // The pointer is only stored and nothing in this stub reads it, so no frame is shown;
            // in WPFMediaKit the back buffer becomes the surface of the image the element
            // displays.
            backBuffer = surface;
        }

        protected void InvalidateVideoImage()
        {
            InvalidateVisual();
        }

        protected virtual void OnMediaPlayerOpened()
        {
            Dispatcher.BeginInvoke(new Action(() => MediaOpened?.Invoke(this, new RoutedEventArgs())));
        }

        protected virtual void OnMediaPlayerClosed()
        {
            Dispatcher.BeginInvoke(new Action(() => MediaClosed?.Invoke(this, new RoutedEventArgs())));
        }

        protected virtual void OnMediaPlayerEnded()
        {
            Dispatcher.BeginInvoke(new Action(() => MediaEnded?.Invoke(this, new RoutedEventArgs())));
        }

        protected virtual void OnMediaPlayerFailed(MediaFailedEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() => MediaFailed?.Invoke(this, e)));
        }

        private void PlayerSetVolume(double volume)
        {
            var player = MediaPlayerBase;
            player.Dispatcher.BeginInvoke(new Action(() => player.Volume = volume));
        }
    }
}
