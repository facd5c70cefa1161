namespace CalneVo.Interview.DataExporters {
    using Utility;
    using Interview.Data.Entities.Client.Portable.Models;
    using System.Collections.Generic;
    using System.Text;
    using System;
    using System.Linq;

    /// <summary>
    /// Produces a header line followed by one quoted "time","description" line per bookmark, in
    /// MediaTime order.
    /// </summary>
    public class CSVBookmarkListFormatter : IBookmarkListFormatter {
        /// <summary>
        /// Creates a comma-delimited string containing each member of the collection in the format "TIME","DESCRIPTION", one per line.
        /// Since this text may be used inside a CSV, double quotes are changed to double double quotes.
        /// </summary>
        /// <param name="bookmarks">The bookmarks</param>
        /// <returns>Returns the comma-delimited formatted text of the bookmark values.</returns>
        public string FormatBookmarks(IList<Bookmark> bookmarks) {
            string output = Quote("Timestamp") + "," + Quote("Description") + System.Environment.NewLine;
            // A null list yields just the header line, not an error.
            if (bookmarks == null) {
                return output;
            }

            StringBuilder str = new StringBuilder();
            foreach (var b in bookmarks.OrderBy(b => b.MediaTime).ToList()) {
                str.Append(Quote(MediaTime.FormatMediaTime(b.MediaTime)));
                str.Append(",");
                // Doubling embedded quotes keeps a description containing " inside a single CSV
                // field, e.g. say "hi" becomes "say ""hi""". Newlines in descriptions are left as
                // they are.
                str.Append(Quote(String.IsNullOrEmpty(b.Description) ? "" : b.Description.Replace("\"", "\"\"")));
                str.Append(System.Environment.NewLine);
            }

            return output + str.ToString();
        }

        /// <summary>
        /// Returns a string containing double-quotes around the specified input string.
        /// </summary>
        /// <param name="s">String to quote</param>
        private string Quote(string s) {
            // Does no escaping of its own; callers must double any embedded quotes first.
            return "\"" + s + "\"";
        }
    }
}
