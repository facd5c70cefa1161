/*
 * Lets XAML bind an ICommand to a Slider's PreviewMouseDown event. The change callback hooks or
 * unhooks one static handler as the property becomes non-null or null. The handler then fetches
 * the command stored on that slider and executes it with the MouseButtonEventArgs. Because this is
 * a tunnelling preview event, the command runs before the slider itself handles the press. Objects
 * other than Slider store the value but get no handler.
 */
namespace CalneVo.Interview.Behaviors
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    /// <summary>
    /// Provides an attached command that is executed on the <see cref="UIElement.PreviewMouseDown"/> event of a
    /// <see cref="Slider"/>, set via the <see cref="MouseDownCommandProperty"/> property.
    /// </summary>
    public class SliderMouseDownCommandBehavior
    {
        public static ICommand GetMouseDownCommand(DependencyObject dpo)
        {
            return (ICommand)dpo.GetValue(MouseDownCommandProperty);
        }

        public static void SetMouseDownCommand(DependencyObject dpo, ICommand value)
        {
            dpo.SetValue(MouseDownCommandProperty, value);
        }


        /// <summary>
        /// Identifies the MouseDownCommand attached property.
        /// </summary>
        public static readonly DependencyProperty MouseDownCommandProperty =
            System.Windows.DependencyProperty.RegisterAttached(
            "MouseDownCommand", typeof(ICommand), typeof(SliderMouseDownCommandBehavior),
            new UIPropertyMetadata(OnMouseDownCommandPropertyChanged));


        /// <summary>
        /// The old value is unhooked first, so swapping commands never leaves two handlers and the
        /// command runs once per press.
        /// </summary>
        private static void OnMouseDownCommandPropertyChanged(DependencyObject dpo, DependencyPropertyChangedEventArgs args)
        {
            var viewer = dpo as Slider;
            if (viewer != null)
            {
                if (args.OldValue != null){ viewer.PreviewMouseDown -= OnPreviewMouseDown;}
                if (args.NewValue != null) { viewer.PreviewMouseDown += OnPreviewMouseDown;}
            }
        }

        private static void OnPreviewMouseDown(Object sender, MouseButtonEventArgs args)
        {
            if (sender is Slider)
            {
                var viewer = sender as DependencyObject;
                if (viewer != null)
                {
                    var command = (ICommand)viewer.GetValue(MouseDownCommandProperty);
                    // The parameter is the event args, not the slider, so the command can read
                    // which button was pressed and where; the media behaviors pass the sender
                    // instead.
                    command.Execute(args);
                }
            }
        }

    }
}
