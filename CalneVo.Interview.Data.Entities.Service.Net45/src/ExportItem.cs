/*
 * One output file of an Export, stored in the ExportItems table and tied to its parent through
 * ExportID.
 */
using CalneVo.Interview.Data.Entities;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.Spatial;
using TrackableEntities;
using TrackableEntities.Common;

namespace CalneVo.Interview.Data.Entities.Service.Net45.Models
{
    public class ExportItem : ITrackable, IMergeable
    {
        public int ExportItemID { get; set; }
        public int ExportID { get; set; }
        public Export Export { get; set; }
        public ExportFileType ExportFileType { get; set; }
        public string Target { get; set; }
        /// <summary>
        /// ExportItemMap ignores DownloadURI, so it is never saved to or loaded from the database.
        /// </summary>
        public string DownloadURI { get; set; }
        public ICollection<string> ModifiedProperties { get; set; }
        public TrackableEntities.TrackingState TrackingState { get; set; }
        public Guid EntityIdentifier { get; set; }
    }
}
