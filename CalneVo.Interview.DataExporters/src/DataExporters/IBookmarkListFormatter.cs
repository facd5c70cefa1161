/*
 * Declares the contract that turns a list of bookmarks into one formatted string.
 */
namespace CalneVo.Interview.DataExporters {
    using Interview.Data.Entities.Client.Portable.Models;
    using System.Collections.Generic;
    public interface IBookmarkListFormatter {
        string FormatBookmarks(IList<Bookmark> bookmarks);
    }
}
