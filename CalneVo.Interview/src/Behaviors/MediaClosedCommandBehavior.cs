/*
 * Lets XAML bind an ICommand to the MediaClosed event of an SBESourceElement without code-behind.
 * Setting the attached property runs the change callback, which hooks or unhooks one static
 * handler. When the event fires, the handler reads the command stored on that element and executes
 * it with the element as its parameter. Setting the property on any other kind of object stores
 * the value but hooks no event.
 */
namespace CalneVo.Interview.Behaviors
{
    using System;
    using System.Windows;
    using System.Windows.Input;

    using CalneVo.Interview.WPFMediaKitExtensions.Controls;

    /// <summary>
    /// Provides an attached command that is executed when an <see cref="SBESourceElement"/>
    /// raises its MediaClosed event, set via the <see cref="MediaClosedCommandProperty"/> property.
    /// </summary>
    public static class MediaClosedCommandBehavior
    {

        public static ICommand GetMediaClosedCommand(DependencyObject dpo)
        {
            return (ICommand) dpo.GetValue(MediaClosedCommandProperty);
        }

        public static void SetMediaClosedCommand(DependencyObject dpo, ICommand value)
        {
            dpo.SetValue(MediaClosedCommandProperty, value);
        }


        /// <summary>
        /// Identifies the MediaClosedCommand attached property.
        /// </summary>

        public static readonly DependencyProperty MediaClosedCommandProperty =
            DependencyProperty.RegisterAttached(
                "MediaClosedCommand", typeof (ICommand), typeof (MediaClosedCommandBehavior),
                new UIPropertyMetadata(OnMediaClosedCommandPropertyChanged));


        /// <summary>
        /// Unhooking the old value before hooking the new one keeps at most one subscription per
        /// element, so swapping commands still runs the command once per event, and setting null
        /// only unhooks.
        /// </summary>
        private static void OnMediaClosedCommandPropertyChanged(DependencyObject dpo, DependencyPropertyChangedEventArgs args)
        {
            if (dpo is SBESourceElement viewer)
            {
                if (args.OldValue != null){ viewer.MediaClosed -= OnMediaClosed;}
                if (args.NewValue != null){ viewer.MediaClosed += OnMediaClosed;}
            }
        }

        private static void OnMediaClosed(Object sender, EventArgs args)
        {
            if (sender is SBESourceElement)
            {
                if (sender is DependencyObject viewer)
                {
                    // The command is read when the event fires, so whichever command is set at the
                    // moment the media closes is the one executed.
                    var command = (ICommand) viewer.GetValue(MediaClosedCommandProperty);
                    command.Execute(sender);
                }
            }
        }

    }
}
