/*
 * Reads command-line switches, shows either a save-file dialog or a folder browser, and writes the
 * chosen path to standard output, or an empty line if the user cancels. Main parses the arguments
 * first; if /path is absent or /title or /path lacks a value, it shows a usage box instead of any
 * dialog. The save dialog is limited to the extension of the given path, and its FileOk handler
 * keeps the dialog open until the typed name ends with that extension.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace InterviewerFileDialog
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(String[] args)
        {
            // command-line arguments
            bool folder = false;
            string title = "Save As";
            string path = "";
            bool problem = false;

            // loop through the args
            if (args.Length != 0)
            {
                // Parsing stops at the first problem, and switches not listed below are skipped
                // without error.
                for (int i = 0; i < args.Length && problem == false; i++)
                {
                    // Only switch names are lowered, so they match in any case, while the values
                    // after them are kept as typed.
                    switch (args[i].ToLower())
                    {
                        case "/folder":
                            folder = true;
                            break;
                        case "/title":
                            // A switch that takes a value consumes the next argument by advancing
                            // i, so that value is never read as a switch.
                            if (i + 1 < args.Length)
                            {
                                title = args[i + 1];
                                i++;
                            }
                            else
                                problem = true;
                            break;
                        case "/path":
                            if (i + 1 < args.Length)
                            {
                                path = args[i + 1];
                                i++;
                            }
                            else
                                problem = true;
                            break;
                    }
                }
            }
            // /path is required, so running with no arguments also ends in the usage message.
            if (String.IsNullOrEmpty(path))
                problem = true;

            if (problem)
            {
                ShowUsage();
            }
            else
            {
                if (folder)
                    Console.WriteLine(ShowFolderBrowserDialog(title, path));
                else
                    Console.WriteLine(ShowFileSaveDialog(title, path));
                // Flushing makes sure a caller reading standard output gets the path before Main
                // returns.
                Console.Out.Flush();
                return;
            }



        }

        private static void ShowUsage()
        {
            MessageBox.Show(@"InterviewerFileDialog.exe /path <path> [/title <title>] [/folder]");
        }
        private static string ShowFileSaveDialog(string title, string path)
        {
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.AutoUpgradeEnabled = true;
            dlg.CheckPathExists = true;
            dlg.OverwritePrompt = true;
            string ext = String.Empty;

            dlg.FileName = path;
            // The dialog opens in the path's folder, e.g. C:\data\out.csv opens in C:\data.
            dlg.InitialDirectory = Path.GetDirectoryName(path);
            // Lowering makes the labels below match, e.g. .CSV gives the filter "Comma-separated
            // values file (*.csv)|*.csv".
            ext = Path.GetExtension(path).ToLower();
            if (!String.IsNullOrWhiteSpace(ext))
            {
                string filterLabel = ext;
                switch (ext)
                {
                    case ".wav":
                        filterLabel = "WAVE";
                        break;
                    case ".htm":
                        filterLabel = "HTML";
                        break;
                    case ".csv":
                        filterLabel = "Comma-separated values";
                        break;
                    case ".wma":
                        filterLabel = "Windows Media Audio";
                        break;
                    default:
                        // Any other extension is labelled by its upper-case name without the dot,
                        // e.g. .txt becomes TXT.
                        filterLabel = ext.ToUpper().TrimStart(new[]{ '.'});
                        break;
                        
                }
                dlg.Filter = String.Format("{0} file (*{1})|*{2}", filterLabel, ext, ext);
                dlg.FilterIndex = 1;
                dlg.SupportMultiDottedExtensions = true;
                dlg.AddExtension = true;
                dlg.DefaultExt = ext;
                // The title is set only inside this branch, so a path without an extension keeps
                // the dialog's default title.
                dlg.Title = title;
            }

            dlg.FileOk += (sender, e) =>
                {
                    // With an empty ext, EndsWith always succeeds, so any name is accepted.
                    if (!dlg.FileName.EndsWith(ext, StringComparison.CurrentCultureIgnoreCase))
                    {
                        MessageBox.Show(@"File name " + dlg.FileName + @" must end with extension " + ext, @"Invalid path", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        // Cancelling the event keeps the dialog open so the user can correct the
                        // name.
                        e.Cancel = true;
                    }
                };
            // Process input if the user clicked OK.
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                return dlg.FileName;
            }

            // A cancelled dialog yields an empty string, which Main prints as an empty line.
            return String.Empty;
        }
        private static string ShowFolderBrowserDialog(string title, string path)
        {
            // The browser starts at the given path and shows the title as its description text.
            FolderBrowserDialog dlg = new FolderBrowserDialog
            {
                ShowNewFolderButton = true,
                SelectedPath = path,
                Description = title,
            };
            if (DialogResult.OK == dlg.ShowDialog())
            {
                return dlg.SelectedPath;
            }
            return String.Empty;
        }
    }
}
