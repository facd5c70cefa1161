/*
 * Maps an enum binding value to another enum through a parameter array of match/result pairs,
 * falling back to its last element; ConvertBack always throws.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;


namespace CalneVo.Interview.Utility
{
    [ValueConversion(typeof(Enum), typeof(Enum))]
    public class EnumConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Enum[] p = parameter as Enum[];

            if (p == null)
            {
                throw new ArgumentException("Must pass array of enums as parameter");
            }

            int l = p.GetLength(0);

            // Length must be odd and at least 3, e.g. {A, X, B, Y, Z}: value B returns Y, anything
            // else returns Z.
            if (l < 3 || l % 2 != 1)
            {
                throw new ArgumentException("Must pass one or more pair of enums followed by a default return value");
            }

            // A null or non-enum value, or an enum of another type, throws inside the try and so
            // yields the default.
            try
            {
                for (int i = 0; i < l - 1; i += 2)
                {
                    if (((Enum)value).CompareTo(p[i]) == 0)
                    {
                        return p[i + 1];
                    }
                }
            }
            catch (Exception)
            {
            }

            return p[l - 1];
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
