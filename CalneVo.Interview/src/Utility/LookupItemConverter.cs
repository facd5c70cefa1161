/*
 * Turns a list of lookup items and an integer ID, supplied by a multi-binding in that order, into
 * the matching item's Description, or an empty string when no item has that ID.
 */
using CalneVo.Interview.Data.Entities.Client.Portable.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace CalneVo.Interview.Utility
{
    public class LookupItemConverter  : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            List<LookupItem> lookupItems = (List<LookupItem>) values[0];
            int id = (int) values[1];
            // SingleOrDefault throws if two items share the ID.
            var lookupItem = lookupItems.SingleOrDefault(l => l.ID == id);
            if (lookupItem == null)
            {
                lookupItem = new LookupItem();
                lookupItem.Description = "";
            }



            return lookupItem.Description;
        }

        public object[] ConvertBack(object value, Type[] targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
