/*
 * Lets a bound ICommand run when an SBESourceElement reports MediaFailed. Setting the attached
 * property hooks the element's MediaFailed event to one shared static handler. When the event
 * fires, the handler queues the command on the element's dispatcher and passes the element as the
 * parameter. Elements of any other type ignore the property.
 */
using CalneVo.Interview.WPFMediaKitExtensions.Controls;
using System;
using System.Windows;
using System.Windows.Input;

namespace CalneVo.Interview.Behaviors
{
    /// <summary>
    /// Provides an attached property that allows a command to be provided to an SBE
    /// source element to be invoked when the element has failed or a media file and
    /// provides the source for the media.
    /// </summary>
    public static class MediaFailedCommandBehavior
    {

        public static readonly DependencyProperty MediaFailedCommandProperty =
         DependencyProperty.RegisterAttached(
             "MediaFailedCommand", typeof(ICommand), typeof(MediaFailedCommandBehavior),
             new UIPropertyMetadata(OnMediaFailedCommandPropertyChanged));
        public static ICommand GetMediaFailedCommand(DependencyObject dpo)
        {
            return (ICommand)dpo.GetValue(MediaFailedCommandProperty);
        }

        public static void SetMediaFailedCommand(DependencyObject dpo, ICommand value)
        {
            dpo.SetValue(MediaFailedCommandProperty, value);
        }

        /// <summary>
        /// Runs on every change of the attached value, so replacing one command with another moves
        /// the same static handler off and back on, and clearing it to null only detaches.
        /// </summary>
        private static void OnMediaFailedCommandPropertyChanged(DependencyObject dpo, DependencyPropertyChangedEventArgs args)
        {
            SBESourceElement sbes = dpo as SBESourceElement;
            if (sbes is null)
            {
                return;
            }
            // Detaching before attaching keeps a single subscription per element, so the command
            // does not run twice per failure after a command is replaced.
            if (args.OldValue is ICommand)
            {
                sbes.MediaFailed -= OnMediaFailed;
            }
            if (args.NewValue is ICommand)
            {
                sbes.MediaFailed += OnMediaFailed;
            }
        }

        private static void OnMediaFailed(object sender, EventArgs args)
        {
            if (sender is SBESourceElement)
            {
                DependencyObject dpo = sender as DependencyObject;

                if (dpo is null)
                {
                    return;
                }
                // BeginInvoke runs the command later on the element's own UI thread, whatever
                // thread raised MediaFailed; the command is read at that moment, so a later
                // replacement is the one that runs.
                dpo.Dispatcher.BeginInvoke(new Action(() =>
                {
                    ICommand cmd = (ICommand)dpo.GetValue(MediaFailedCommandProperty);
                    // Passes the failed element itself, so the command can inspect its media
                    // source.
                    cmd.Execute(sender);
                }));
            }
        }
    }
}
