/*
 * Writes an error, a warning and trace text through the error logger, then reads back the log file
 * named in the test's app settings and checks each line's severity, category and text.
 */
using System;
using System.Configuration;
using System.IO;
using ErrorLog;
using Xunit;

namespace Libraries.Tests
{
    public class ErrorLoggerTests
    {
        [Fact]
        public void Entries_GoToTheConfiguredLogWithCategoryAndSeverity_AndTheTraceWriterSplitsAtCarriageReturns()
        {
            // A relative setting is resolved against the current directory.
            string path = Path.GetFullPath(ConfigurationManager.AppSettings["Logging.FilePath"]);
            var logger = ErrorLogger.GetLogger();
            // A fresh marker ties the asserted lines to this run, since the file may already hold
            // earlier entries.
            string marker = Guid.NewGuid().ToString("N");

            logger.WriteException(new InvalidOperationException("boom " + marker));
            logger.WriteWarningMessage("disk {0} low {1}", "C:", marker);
            var writer = new ErrorLogTraceWriter(logger);
            // Fed one character at a time. The text before the carriage return must appear as one
            // Verbose line, and "second", with no carriage return after it, must not appear at
            // all.
            foreach (char c in "first " + marker + "\rsecond")
                writer.Write(c);

            string[] lines = File.ReadAllLines(path);
            Assert.Contains(lines, l => l.Contains("Error [Exception] System.InvalidOperationException: boom " + marker));
            Assert.Contains(lines, l => l.Contains("Warning [DebugMessage] disk C: low " + marker));
            Assert.Contains(lines, l => l.EndsWith("Verbose [DebugMessage] first " + marker));
            Assert.DoesNotContain(lines, l => l.Contains("second"));
        }
    }
}
