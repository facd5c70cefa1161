namespace CalneVo.Interview.DataExporters {
    using Utility;
    using Interview.Data.Entities.Client.Portable.Models;
    using System.IO;
    using HtmlAgilityPack;
    using System.Linq;
    using System;

    /// <summary>
    /// Builds the report as an HtmlAgilityPack document and returns its markup; which optional
    /// sections appear is controlled by ReportOptions.
    /// </summary>
    public class HTMLRecordingReport : IRecordingReport {

        /// <summary>
        /// Gets or sets the report options enum. Represents the sections of the report to include.
        /// </summary>
        /// <value>The report options.</value>
        public ReportOptionsEnum ReportOptions { get; set; }
        /// <summary>
        /// Gets or sets the name of the CSS file.
        /// </summary>
        /// <value>The name of the CSS file.</value>
        public string CSSFileName { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:CalneVo.Interview.DataExporters.HTMLRecordingReport"/> class.
        /// </summary>
        public HTMLRecordingReport() {
            // By default both optional sections are on; the header table and title are always
            // written regardless of these flags.
            ReportOptions = ReportOptionsEnum.IncludeNotes | ReportOptionsEnum.IncludeBookmarks;
            // This is a relative path, so it is resolved against the process's current directory,
            // not the assembly folder.
            CSSFileName = "RecordingReport.css";
        }
        /// <summary>
        /// Fallback stylesheet, used only when CSSFileName does not name an existing file; a
        /// present file replaces it entirely rather than adding to it.
        /// </summary>
        public string defaultCss = @"
         body { width: 90%; 
                font-family: sans-serif;}

         h1.reportTitle { text-align: center; 
                          border-style: solid;
         }

         table { 
                 border-width: thin; 
                 border-collapse: collapse;}

         table.bookmarksTable { width: 100%;
                 border-width: thin; 
                 border-collapse: collapse;}


         td { 
            text-align: left; 
            border-style: solid;
            border-width: thin; 
         }

         th { 
            text-align: left; 
            border-style: solid;
            border-width: medium; 
         }

         th.timestampCol { 
            width: 20%;
         }

         p.notes {
            border: thin;
            border-style: None;
         }
         ";

        /// <summary>
        /// Creates an HTML document for the specified recording.
        /// </summary>
        /// <param name="recording">The recording.</param>
        /// <returns>Returns a string containing the HTML report.</returns>
        public string Generate(Recording recording) {
            HtmlDocument htmldoc = new HtmlDocument();
            // Starting from a fixed skeleton guarantees the //head and //body lookups below find a
            // node, so they never return null here.
            htmldoc.LoadHtml("<HTML><HEAD></HEAD><BODY></BODY></HTML>");

            //Create the <STYLE> section for our CSS
            var head = htmldoc.DocumentNode.SelectSingleNode("//head");
            var styleBlock = htmldoc.CreateElement("style");
            head.AppendChild(styleBlock);

            styleBlock.Attributes.Add(htmldoc.CreateAttribute("type", "text/css"));
            string css = defaultCss;
            // If the file exists but cannot be read, ReadAllText throws and no report is produced.
            if (File.Exists(CSSFileName)) {
                css = File.ReadAllText(CSSFileName);
            }
            // The CSS goes in as a text node inside the style element.
            styleBlock.AppendChild(htmldoc.CreateTextNode(css));

            var body = htmldoc.DocumentNode.SelectSingleNode("//body");

            var node = htmldoc.CreateElement("h1");
            node.Attributes.Add(htmldoc.CreateAttribute("class", "reportTitle"));
            node.AppendChild(htmldoc.CreateTextNode("CalneVo Interviewer Recording Report"));
            body.AppendChild(node);


            var headerTable = htmldoc.CreateElement("table");
            headerTable.Attributes.Add(htmldoc.CreateAttribute("class", "headerTable"));

            AddLabeledField(headerTable, "Recording ID", recording.RecordingID.ToString());
            // Both timestamps use the current culture's default format, so the report text varies
            // with machine locale.
            AddLabeledField(headerTable, "Date/Time", recording.DateRecorded.ToString());
            AddLabeledField(headerTable, "Authentication Code", recording.AuthenticationCode);
            // A null Duration is shown as 0:00:00 rather than left blank.
            AddLabeledField(headerTable, "Length", MediaTime.FormatMediaTime(recording.Duration.GetValueOrDefault()));
            AddLabeledField(headerTable, "Interviewer", recording.Interviewer);
            AddLabeledField(headerTable, "Case", recording.CaseNumber);
            AddLabeledField(headerTable, "Subject", recording.Subject);
            AddLabeledField(headerTable, "Report Created", DateTime.Now.ToString());

            body.AppendChild(headerTable);

            // Flags are tested bitwise, so each section is included independently of the other.
            if ((ReportOptions & ReportOptionsEnum.IncludeNotes) != 0) {
                AddH2(body, "Notes");
                if (!String.IsNullOrEmpty(recording.Notes)) {
                    // Splitting on both CRLF and LF keeps Windows and Unix line endings from
                    // leaving stray carriage returns; StringSplitOptions.None keeps blank lines as
                    // empty paragraphs so spacing is preserved.
                    foreach (string paragraph in recording.Notes.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.None)) {
                        AddParagraph(body, paragraph, "notes");
                    }
                } else {
                    AddParagraph(body, "No notes have been entered for this recording");
                }
            }

            if ((ReportOptions & ReportOptionsEnum.IncludeBookmarks) != 0) {
                AddH2(body, "Bookmarks");
                // Bookmarks is read without a null check, so a recording with a null collection
                // throws here when bookmarks are included.
                if (recording.Bookmarks.Count > 0) {

                    var bookmarksTable = htmldoc.CreateElement("table");
                    bookmarksTable.Attributes.Add(htmldoc.CreateAttribute("class", "bookmarksTable"));
                    body.AppendChild(bookmarksTable);

                    var r = htmldoc.CreateElement("tr");
                    // These header class names differ from the th.timestampCol selector in the
                    // default CSS, so that width rule does not match them.
                    AddHeaderColumn(r, "Timestamp", "bookmarkTimestampCol");
                    AddHeaderColumn(r, "Note", "bookmarkNoteCol");
                    bookmarksTable.AppendChild(r);

                    // Rows are sorted by MediaTime so the table is chronological whatever order
                    // the collection holds.
                    foreach (var bookmark in recording.Bookmarks.OrderBy(b => b.MediaTime).ToList()) {
                        AddBookmarkRow(bookmarksTable, MediaTime.FormatMediaTime(bookmark.MediaTime), bookmark.Description);
                    }
                } else {
                    AddParagraph(body, "No bookmarks have been created for this recording");
                }
            }
            // InnerHtml of the document node serialises the whole document, including the outer
            // HTML element.
            return htmldoc.DocumentNode.InnerHtml;
        }

        /// <summary>
        /// Adds a paragraph to HTML document.
        /// </summary>
        /// <param name="body">The body.</param>
        /// <param name="text">The text.</param>
        /// <param name="cssClass">The CSS class.</param>
        private void AddParagraph(HtmlNode body, string text, string cssClass = "") {
            var doc = body.OwnerDocument;
            var node = doc.CreateElement("p");
            node.AppendChild(doc.CreateTextNode(HtmlDocument.HtmlEncode(text)));
            body.AppendChild(node);

            if (!String.IsNullOrEmpty(cssClass)) {
                node.Attributes.Add(doc.CreateAttribute("class", cssClass));
            }
        }

        /// <summary>
        /// Add an H2 element to the document.
        /// </summary>
        /// <param name="body">The body.</param>
        /// <param name="t">The t.</param>
        private void AddH2(HtmlNode body, string t) {
            var doc = body.OwnerDocument;
            var node = doc.CreateElement("h2");
            node.AppendChild(doc.CreateTextNode(t));
            body.AppendChild(node);
        }

        /// <summary>
        /// Adds the header column.
        /// </summary>
        /// <param name="row">The row.</param>
        /// <param name="text">The text.</param>
        /// <param name="cssClass">The CSS class.</param>
        private void AddHeaderColumn(HtmlNode row, string text, string cssClass="") {
            var doc = row.OwnerDocument;

            var ele = doc.CreateElement("th");
            if (!String.IsNullOrEmpty(cssClass)) {
                ele.Attributes.Add(doc.CreateAttribute("class", cssClass));
            }
            ele.AppendChild(doc.CreateTextNode(text));
            row.AppendChild(ele);
        }

        /// <summary>
        /// Adds the labeled field.
        /// </summary>
        /// <param name="table">The table.</param>
        /// <param name="label">The label.</param>
        /// <param name="value">The value.</param>
        private void AddLabeledField(HtmlNode table, string label, string value) {
            AddLabeledRow(table, label, value, "fieldValue", "fieldLabel");
        }

        /// <summary>
        /// Adds the bookmark row.
        /// </summary>
        /// <param name="table">The table.</param>
        /// <param name="label">The label.</param>
        /// <param name="value">The value.</param>
        private void AddBookmarkRow(HtmlNode table, string label, string value) {
            AddLabeledRow(table, label, value, "bookmarkNote", "bookmarkTimestamp");
        }

        /// <summary>
        /// Adds the labeled row.
        /// </summary>
        /// <param name="table">The table.</param>
        /// <param name="label">The label.</param>
        /// <param name="value">The value.</param>
        /// <param name="valueCssClass">The value CSS class.</param>
        /// <param name="labelCssClass">The label CSS class.</param>
        private void AddLabeledRow(HtmlNode table, string label, string value, string valueCssClass = "", string labelCssClass = "") {

            var doc = table.OwnerDocument;

            var tr = doc.CreateElement("tr");

            var td = doc.CreateElement("td");
            td.Attributes.Add(doc.CreateAttribute("class", labelCssClass));
            td.AppendChild(doc.CreateTextNode(label));
            tr.AppendChild(td);

            td = doc.CreateElement("td");
            td.Attributes.Add(doc.CreateAttribute("class", valueCssClass));

            // Normalising null to empty avoids a NullReferenceException on Split; an empty value
            // still produces one empty paragraph, so the cell is never empty.
            value = String.IsNullOrEmpty(value) ? "" : value;
            // Multi-line values become one paragraph per line inside the cell, matching how notes
            // are rendered.
            foreach (string paragraph in value.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.None)) {
                AddParagraph(td, paragraph);
            }

            tr.AppendChild(td);

            table.AppendChild(tr);
        }
    }
}
