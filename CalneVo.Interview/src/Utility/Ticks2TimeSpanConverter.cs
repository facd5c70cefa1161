using System;
using System.Windows;
using System.Globalization;
using System.Windows.Data;

namespace CalneVo.Interview.Utility
{
    /// <summary>
    /// Converts TimeSpan.Ticks to a TimeSpan value and vice versa.
    /// </summary>
    [ValueConversion(typeof(long), typeof(TimeSpan))]
    public class Ticks2TimeSpanConverter : IValueConverter
    {
        /// <summary>
        /// When true, Convert and ConvertBack swap directions.
        /// </summary>
        private bool _inverted = false;
        
        /// <summary>
        /// Whether or not we should convert TimeSpan to .Ticks instead of .Ticks to TimeSpan.
        /// </summary>
        public bool Inverted
        {
            get { return _inverted; }
            set { _inverted = value; }
        }
        
        /// <summary>
        /// Converts TimeSpan.Ticks to a TimeSpan value.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter,
            CultureInfo culture)
        {
            try
            {
                // UnsetValue lets the binding fall back to its FallbackValue or default instead of
                // failing.
                if (value == null)
                    return DependencyProperty.UnsetValue;
                
                if (Inverted)
                    return ((TimeSpan)value).Ticks;
                
                // The unboxing cast needs a boxed long exactly, so a boxed int throws and yields
                // UnsetValue. One tick is 100 ns, so 10,000,000 ticks is one second.
                return new TimeSpan((long)value);
                
            } catch (InvalidCastException) {
                return DependencyProperty.UnsetValue;
            } catch (Exception) {
                return DependencyProperty.UnsetValue;
            }
        }
        
        /// <summary>
        /// Converts TimeSpan value to TimeSpan.Ticks.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter,
            CultureInfo culture)
        {
            // There is no null check here: unboxing null throws, and the general catch turns that
            // into UnsetValue.
            try
            {
                if (Inverted)
                    return new TimeSpan((long)value);
                
                return ((TimeSpan)value).Ticks;
            } catch (InvalidCastException) {
                return DependencyProperty.UnsetValue;
            } catch (Exception) {
                return DependencyProperty.UnsetValue;
            }
        }
    }
}
