/*
 * Declares the entity sets of the interview data store, so code can work with recordings,
 * bookmarks, users, roles, permissions, traces, exports and media files without depending on the
 * concrete context.
 */
namespace CalneVo.Interview.Data.Service.EF.Contexts
{
    using CalneVo.Interview.Data.Entities.Service.Net45.Models;
    using System.Data.Entity;

    public interface IInterviewerDataContext
    {
        IDbSet<Recording> Recordings { get; set; } // Recordings
        /// <summary>
        /// Seed adds a row here only when the set is empty.
        /// </summary>
        IDbSet<UIConfiguration> UIConfiguration { get; set; }
        IDbSet<Bookmark> Bookmarks { get; set; } // Bookmarks
        IDbSet<Permission> Permissions { get; set; } // Permissions
        IDbSet<Role> Roles { get; set; } // Roles
        IDbSet<Trace> Traces { get; set; } // Traces
        IDbSet<User> Users { get; set; } // Users
        IDbSet<Export> Exports { get; set; } // Exports
        IDbSet<ExportItem> ExportItems { get; set; } // ExportItems
        IDbSet<MediaFile> MediaFiles { get; set; } // MediaFiles
    }

}
