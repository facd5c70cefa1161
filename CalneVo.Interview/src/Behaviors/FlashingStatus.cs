using System.Windows;

namespace CalneVo.Interview.Behaviors
{
    /// <summary>
    /// Provides an attached property to indicate visually that the attached element should be flashed.
    /// </summary>
    public class FlashingStatus : DependencyObject
    {
        /// <summary>
        /// Defaults to false. An element is not flagged as flashing until this value is set on it.
        /// </summary>
        public static readonly DependencyProperty IsFlashingProperty =
            DependencyProperty.RegisterAttached("IsFlashing", typeof(bool), typeof(FlashingStatus), new PropertyMetadata(false));
        public static bool GetSecurityId(DependencyObject d)
        {
            return (bool)d.GetValue(IsFlashingProperty);
        }

        public static void SetIsFlashing(DependencyObject d, bool value)
        {
            d.SetValue(IsFlashingProperty, value);
        }

    }
}
