/*
 * Builds a recording with notes and two bookmarks, runs the HTML report generator and the CSV
 * bookmark formatter over it, and writes each result as ASCII to a temporary folder owned by the
 * test instance. The HTML is read back with HtmlAgilityPack and queried by XPath on the report's
 * table and paragraph classes rather than compared as text. The CSV is compared line by line. One
 * test also turns sections off, or leaves them empty, to check what the report leaves out or puts
 * in their place.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using CalneVo.Interview.Data.Entities.Client.Portable.Models;
using CalneVo.Interview.DataExporters;
using HtmlAgilityPack;
using Xunit;

namespace Client.Tests
{
    /// <summary>The HTML report and the CSV bookmark list, written to a file as 008's export path writes them.</summary>
    public class ReportTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own folder, created in
        /// the constructor and deleted with its contents in Dispose.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "Client.Tests." + Guid.NewGuid().ToString("N"));

        public ReportTests() { Directory.CreateDirectory(dir); }
        public void Dispose() { Directory.Delete(dir, true); }

        private static Recording RecordingWithBookmarks()
        {
            var recording = new Recording
            {
                RecordingID = 42,
                CaseNumber = "C-7",
                Subject = "Witness",
                Interviewer = "Officer Lee",
                AuthenticationCode = "AB12",
                Duration = TimeSpan.FromMinutes(75).Ticks,
                Notes = "First line\r\nSecond line",
            };
            // The bookmarks are added out of time order, 65 s before 5 s, so the expected output
            // order shows that both formats sort them. The quotes in the description exercise
            // escaping.
            recording.Bookmarks.Add(new Bookmark { MediaTime = TimeSpan.FromSeconds(65).Ticks, Description = "Says \"no\"" });
            recording.Bookmarks.Add(new Bookmark { MediaTime = TimeSpan.FromSeconds(5).Ticks, Description = "Start" });
            return recording;
        }

        private string WriteAscii(string name, string text)
        {
            var fileName = Path.Combine(dir, name);
            // Overwrites any existing file and encodes the text as ASCII.
            using (var writer = new StreamWriter(fileName, false, Encoding.ASCII))
            {
                writer.Write(text);
            }
            return fileName;
        }

        [Fact]
        public void HtmlRecordingReport_FileHoldsHeaderNotesAndBookmarksInTimeOrder()
        {
            IRecordingReport generator = new HTMLRecordingReport();
            generator.ReportOptions = ReportOptionsEnum.IncludeNotes | ReportOptionsEnum.IncludeBookmarks;
            var fileName = WriteAscii("report.html", generator.Generate(RecordingWithBookmarks()));

            var doc = new HtmlDocument();
            doc.Load(fileName);
            Assert.Equal("CalneVo Interviewer Recording Report", doc.DocumentNode.SelectSingleNode("//h1").InnerText);
            // Each header row becomes a label-to-value pair taken from its first two cells; a
            // repeated label would make ToDictionary throw.
            var header = doc.DocumentNode.SelectNodes("//table[@class='headerTable']/tr")
                .ToDictionary(r => r.SelectSingleNode("td[1]").InnerText, r => r.SelectSingleNode("td[2]").InnerText);
            Assert.Equal("42", header["Recording ID"]);
            // 75 minutes of ticks is shown as hours:minutes:seconds, 1:15:00.
            Assert.Equal("1:15:00", header["Length"]);
            Assert.Equal("C-7", header["Case"]);
            // The CRLF in the notes splits them into one notes paragraph per line.
            Assert.Equal(new[] { "First line", "Second line" },
                doc.DocumentNode.SelectNodes("//p[@class='notes']").Select(p => p.InnerText));
            // tr[td] keeps only rows that have data cells, which skips a heading row made only of
            // th cells.
            var rows = doc.DocumentNode.SelectNodes("//table[@class='bookmarksTable']/tr[td]")
                .Select(r => r.SelectSingleNode("td[1]").InnerText + " " + r.SelectSingleNode("td[2]").InnerText);
            // DeEntitize undoes entity encoding, so the quote marks compare equal whether or not
            // the report encoded them.
            Assert.Equal(new[] { "0:00:05 Start", "0:01:05 Says \"no\"" }, rows.Select(HtmlEntity.DeEntitize));

            // Typed text stays text: markup in it becomes no element of the report.
            var recording = RecordingWithBookmarks();
            recording.Notes = "<script>alert(1)</script> & <b>bold</b>";
            doc.LoadHtml(generator.Generate(recording));
            // Passes only if the script and b tags were written as escaped text rather than as
            // elements. The next line checks that the decoded text equals the notes exactly.
            Assert.Null(doc.DocumentNode.SelectSingleNode("//script|//b"));
            Assert.Equal(recording.Notes, HtmlEntity.DeEntitize(doc.DocumentNode.SelectSingleNode("//p[@class='notes']").InnerText));
        }

        [Fact]
        public void HtmlRecordingReport_LeavesOutSectionsNotAskedFor()
        {
            var recording = RecordingWithBookmarks();
            var notesOnly = new HTMLRecordingReport { ReportOptions = ReportOptionsEnum.IncludeNotes }.Generate(recording);
            Assert.Contains("<h2>Notes</h2>", notesOnly);
            Assert.DoesNotContain("<h2>Bookmarks</h2>", notesOnly);

            recording.Notes = null;
            recording.Bookmarks.Clear();
            // With ReportOptions left unset, both placeholder lines still appear, because the
            // notes are null and the bookmarks are empty.
            var empty = new HTMLRecordingReport().Generate(recording);
            Assert.Contains("No notes have been entered for this recording", empty);
            Assert.Contains("No bookmarks have been created for this recording", empty);
        }

        [Fact]
        public void CsvBookmarkList_FileHoldsHeaderAndQuotedRowsInTimeOrder()
        {
            var recording = RecordingWithBookmarks();
            IBookmarkListFormatter formatter = new CSVBookmarkListFormatter();
            var fileName = WriteAscii("bookmarks.csv", formatter.FormatBookmarks(recording.Bookmarks.ToList()));

            // Every field is quoted and an embedded quote is doubled, so Says "no" becomes "Says
            // ""no""".
            Assert.Equal(new[]
            {
                "\"Timestamp\",\"Description\"",
                "\"0:00:05\",\"Start\"",
                "\"0:01:05\",\"Says \"\"no\"\"\"",
            }, File.ReadAllLines(fileName));
        }
    }
}
