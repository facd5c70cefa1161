/*
 * Turns a bookmark's relative position (0 to 1) and the slider width into a left offset in pixels;
 * any invalid or missing input yields UnsetValue so the binding treats the value as unset.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace CalneVo.Interview.Controls
{
    /// <summary>
    /// Converts a relative bookmark position and the slider width into a horizontal offset
    /// </summary>
    public class SliderBookmarkConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            float position;
            int sliderWidth;
            try
            {
                // Unboxing needs a boxed float exactly; a boxed double or null throws and is
                // turned into UnsetValue below.
                position = (float)values[0];
                if (position < 0 || 1 < position)
                {
                    return DependencyProperty.UnsetValue;
                }
                // Accepts any convertible width, such as a double ActualWidth, which is rounded to
                // a whole number; widths below 1 are rejected.
                sliderWidth = System.Convert.ToInt32(values[1]);
                if (sliderWidth < 1)
                {
                    return DependencyProperty.UnsetValue;
                }
            }
            catch (InvalidCastException)
            {
                return DependencyProperty.UnsetValue;
            }
            catch (Exception)
            {
                return DependencyProperty.UnsetValue;
            }

            // Example: position 0.5 and width 200 give 0.5 × 200 − 3 = 97.
            return (double)(position * sliderWidth - 3f);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            // Returns UnsetValue for both sources, so a two-way binding never writes back.
            return new object[] { DependencyProperty.UnsetValue, DependencyProperty.UnsetValue };
        }
    }
}
