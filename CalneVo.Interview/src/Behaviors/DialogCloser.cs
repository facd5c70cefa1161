namespace CalneVo.Interview.Behaviors
{
    using System.Windows;

    /// <summary>
    /// Provides an attached value that exposes a value for the <see
    /// cref="Window.DialogResult"/> property and provides change
    /// notification via the <see cref="DialogResultProperty"/> property.
    /// </summary>
    public static class DialogCloser
    {
        /// <summary>
        /// <see cref="PropertyChangedCallback"/> handler for <see cref="DialogResultProperty"/>.
        /// </summary>

        private static void DialogResultChanged(DependencyObject d,  DependencyPropertyChangedEventArgs e)
        {
            // Anything that is not a Window is ignored, and a value that is not a bool converts to
            // null. Setting a non-null DialogResult on a window shown with ShowDialog closes it.
            if (d is Window target) target.DialogResult = e.NewValue as bool?;
        }

        /// <summary>
        /// Sets <see cref="DialogResultProperty"/> for the specified <see cref="Window"/>.
        /// </summary>

        public static void SetDialogResult(Window target, bool? value)
        {
            // Setting the same value twice raises no change, so the callback and the close only
            // run when the value actually changes.
            target.SetValue(DialogResultProperty, value);
        }

        /// <summary>
        /// Identifies the <see cref="Window.DialogResult"/> attached property.
        /// </summary>

        public static readonly DependencyProperty DialogResultProperty =
            DependencyProperty.RegisterAttached("DialogResult",
                typeof(bool?), typeof(DialogCloser),
                new UIPropertyMetadata(DialogResultChanged));
    }
}
