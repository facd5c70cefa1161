namespace CalneVo.Interview.DataExporters {
    using Interview.Data.Entities.Client.Portable.Models;
    using System;
    public interface IRecordingReport {
        //Represents the sections of the report that should be included. <see cref="ReportOptionsEnum"/>
        ReportOptionsEnum ReportOptions { get; set; }
        /// <summary>
        /// Returns the finished report as a single string.
        /// </summary>
        string Generate(Recording recording);
    }

    /// <summary>
    /// Values are distinct bits so sections can be combined with |, e.g. 0x03 means both.
    /// </summary>
    [Flags]
    public enum ReportOptionsEnum {
        None = 0x00,
        IncludeNotes = 0x01, 
        IncludeBookmarks = 0x02,
        Create_PDF_and_Word = 0x04
    };
}
