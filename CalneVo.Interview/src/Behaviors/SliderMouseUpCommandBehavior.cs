/*
 * Lets XAML bind an ICommand to a Slider's PreviewMouseUp event. The change callback hooks or
 * unhooks one static handler as the property becomes non-null or null. The handler then fetches
 * the command stored on that slider and executes it with the MouseButtonEventArgs. Because this is
 * a tunnelling preview event, the command runs before the slider itself handles the release.
 * Objects other than Slider store the value but get no handler.
 */
namespace CalneVo.Interview.Behaviors
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    /// <summary>
    /// Provides an attached command that is executed on the <see cref="UIElement.PreviewMouseUp"/> event of a
    /// <see cref="Slider"/>, set via the <see cref="MouseUpCommandProperty"/> property.
    /// </summary>
    public class SliderMouseUpCommandBehavior
    {
        public static ICommand GetMouseUpCommand(DependencyObject dpo)
        {
            return (ICommand)dpo.GetValue(MouseUpCommandProperty);
        }

        public static void SetMouseUpCommand(DependencyObject dpo, ICommand value)
        {
            dpo.SetValue(MouseUpCommandProperty, value);
        }


        /// <summary>
        /// Identifies the MouseUpCommand attached property.
        /// </summary>
        public static readonly DependencyProperty MouseUpCommandProperty =
            System.Windows.DependencyProperty.RegisterAttached(
            "MouseUpCommand", typeof(ICommand), typeof(SliderMouseUpCommandBehavior),
            new UIPropertyMetadata(OnMouseUpCommandPropertyChanged));


        /// <summary>
        /// The old value is unhooked first, so swapping commands never leaves two handlers and the
        /// command runs once per release.
        /// </summary>
        private static void OnMouseUpCommandPropertyChanged(DependencyObject dpo, DependencyPropertyChangedEventArgs args)
        {
            var viewer = dpo as Slider;
            if (viewer != null)
            {
                if (args.OldValue != null){ viewer.PreviewMouseUp -= OnPreviewMouseUp;}
                if (args.NewValue != null) { viewer.PreviewMouseUp += OnPreviewMouseUp;}
            }
        }

        private static void OnPreviewMouseUp(Object sender, MouseButtonEventArgs args)
        {
            if (sender is Slider)
            {
                var viewer = sender as DependencyObject;
                if (viewer != null)
                {
                    var command = (ICommand)viewer.GetValue(MouseUpCommandProperty);
                    // The parameter is the event args, not the slider, so the command can read
                    // which button was released and where.
                    command.Execute(args);
                }
            }
        }

    }
}
