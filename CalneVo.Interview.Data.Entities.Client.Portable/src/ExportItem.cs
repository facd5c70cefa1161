/*
 * Describes one item inside an export: its own ID, the ExportID of the export it belongs to, a
 * file type, a target string and a download URI. It has no navigation properties and no explicit
 * constructor, so both strings start null and both IDs start at zero. Each setter skips a value
 * equal to the stored one and otherwise stores it and raises a property-changed notification for
 * that property.
 */
using System.Linq.Expressions;
using TrackableEntities.Client;
using CalneVo.Interview.Data.Entities.Client.Portable.Models;

namespace CalneVo.Interview.Data.Entities.Client.Portable.Models
{
    public class ExportItem : EntityBase
    {
        #region Fields
        private int _ExportItemID;
        private int _ExportID;
        private ExportFileType _ExportFileType;
        private string _Target;
        private string _DownloadURI;
        #endregion
        #region FK Properties
        #endregion
        #region Persistent Properties
         

        #endregion

        #region Navigation Properties
        #region ExportItemID

        public int ExportItemID
        {
            get { return _ExportItemID; }
            set
            {
                if (Equals(value, _ExportItemID)) return;
                _ExportItemID = value;
                NotifyPropertyChanged(() => ExportItemID);
            }
        }
        #endregion  
                  
        #region ExportID

        /// <summary>
        /// There is no Export reference on this side, so the link to the parent export is carried
        /// by this key and by the parent's ExportItems collection.
        /// </summary>
        public int ExportID
        {
            get { return _ExportID; }
            set
            {
                if (Equals(value, _ExportID)) return;
                _ExportID = value;
                NotifyPropertyChanged(() => ExportID);
            }
        }
        #endregion  
                  
        #region ExportFileType

        public ExportFileType ExportFileType
        {
            get { return _ExportFileType; }
            set
            {
                if (Equals(value, _ExportFileType)) return;
                _ExportFileType = value;
                NotifyPropertyChanged(() => ExportFileType);
            }
        }
        #endregion   
                
        #region Target

        public string Target
        {
            get { return _Target; }
            set
            {
                // Strings compare by content through object.Equals, so assigning a separate but
                // equal string raises no notification, and null to null also returns early.
                if (Equals(value, _Target)) return;
                _Target = value;
                NotifyPropertyChanged(() => Target);
            }
        }
        #endregion   
                
        #region DownloadURI

        public string DownloadURI
        {
            get { return _DownloadURI; }
            set
            {
                if (Equals(value, _DownloadURI)) return;
                _DownloadURI = value;
                NotifyPropertyChanged(() => DownloadURI);
            }
        }
        #endregion
        


        #endregion
    }
}
