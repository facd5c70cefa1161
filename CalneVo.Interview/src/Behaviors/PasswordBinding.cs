namespace CalneVo.Interview.Behaviors
{
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Provides an attached Password value for a <see cref="PasswordBox"/>, which has no bindable
    /// password: what the user types is copied to it, so it can be bound to a view model.
    /// </summary>
    public static class PasswordBinding
    {
        public static readonly DependencyProperty PasswordProperty =
            DependencyProperty.RegisterAttached("Password", typeof(string), typeof(PasswordBinding),
                new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnPasswordChanged));

        public static string GetPassword(DependencyObject d)
        {
            return (string)d.GetValue(PasswordProperty);
        }

        public static void SetPassword(DependencyObject d, string value)
        {
            d.SetValue(PasswordProperty, value);
        }

        private static void OnPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is PasswordBox box)
            {
                box.PasswordChanged -= OnPasswordBoxChanged;
                if (box.Password != (string)e.NewValue)
                    box.Password = (string)e.NewValue ?? string.Empty;
                box.PasswordChanged += OnPasswordBoxChanged;
            }
        }

        private static void OnPasswordBoxChanged(object sender, RoutedEventArgs e)
        {
            var box = (PasswordBox)sender;
            SetPassword(box, box.Password);
        }
    }
}
