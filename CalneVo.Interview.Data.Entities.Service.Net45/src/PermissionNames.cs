/*
 * Holds the permission name strings as constants, each equal to its own identifier, and two
 * methods that return them as arrays. OriginalPermissionNames returns the first thirteen, ending
 * with ConfigureSystem. AllPermissionNames returns all sixteen, adding StartStopWebRecording,
 * PlayRecording and DeleteAnyRecording.
 */
namespace CalneVo.Interview.Data.Entities.Service.Net45.Models
{
    public class PermissionNames
    {
        public const string CreateRecording = "CreateRecording";
        public const string ViewRecording = "ViewRecording";
        public const string EditRecording = "EditRecording";
        public const string DeleteRecording = "DeleteRecording";
        public const string ExportRecording = "ExportRecording";
        public const string CreateBookmark = "CreateBookmark";
        public const string DeleteBookmark = "DeleteBookmark";
        public const string EditBookmark = "EditBookmark";
        public const string ViewAllRecordings = "ViewAllRecordings";
        public const string TakeOwnership = "TakeOwnership";
        public const string AssignOwnership = "AssignOwnership";
        public const string AdministrateSystem = "AdministrateSystem";
        public const string ConfigureSystem = "ConfigureSystem";
        public const string StartStopWebRecording = "StartStopWebRecording";
        public const string PlayRecording = "PlayRecording";
        public const string DeleteAnyRecording = "DeleteAnyRecording";

        /// <summary>
        /// Builds a new array on each call, so a caller can change the result without affecting
        /// later calls or other callers.
        /// </summary>
        public static string[] OriginalPermissionNames()
        {
            return new string[]
            {
                CreateRecording,
                ViewRecording,
                EditRecording,
                DeleteRecording,
                ExportRecording,
                CreateBookmark,
                DeleteBookmark,
                EditBookmark,
                ViewAllRecordings,
                TakeOwnership,
                AssignOwnership,
                AdministrateSystem,
                ConfigureSystem
            };

        }

        /// <summary>
        /// Lists every constant in the class: the thirteen names from OriginalPermissionNames in
        /// the same order, then the three others, sixteen in all. A constant added to the class is
        /// returned here only if it is also listed in this array.
        /// </summary>
        public static string[] AllPermissionNames()
        {
            return new string[]
            {
                CreateRecording,
                ViewRecording,
                EditRecording,
                DeleteRecording,
                ExportRecording,
                CreateBookmark,
                DeleteBookmark,
                EditBookmark,
                ViewAllRecordings,
                TakeOwnership,
                AssignOwnership,
                AdministrateSystem,
                ConfigureSystem,
                StartStopWebRecording,
                PlayRecording,
                DeleteAnyRecording
            };
        }

    }
}
