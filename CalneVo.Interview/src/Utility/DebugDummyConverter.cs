/*
 * Pass-through value converter for bindings that returns the value unchanged in both directions.
 */
using System;
using System.Diagnostics;
using System.Windows.Data;

namespace CalneVo.Interview.Utility
{
    public class DebugDummyConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Breaking here lets the bound value, target type and parameter be inspected in the
            // debugger before they pass through.
            Debugger.Break();
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            Debugger.Break();
            return value;
        }
    }
}
