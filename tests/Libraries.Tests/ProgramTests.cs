/*
 * Runs the installer under mono with a chosen folder first on PATH, so whichever DISM.exe that
 * folder holds is the one the installer calls. One test uses the repository's stubs/bin folder and
 * checks the feature names in the output. The other puts first a script that exits with 42 and
 * expects that exit code back.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Libraries.Tests
{
    /// <summary>Runs the small programs as their users start them.</summary>
    public class ProgramTests
    {
        private static string RepoRoot()
        {
            // Walks up from the test's base directory to the folder holding the solution file,
            // which is taken as the repository root.
            var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (d != null && !File.Exists(Path.Combine(d.FullName, "CalneVo.Interview.slnx"))) d = d.Parent;
            return d.FullName;
        }

        private static int Run(string exe, string pathFirst, out string output)
        {
            var psi = new ProcessStartInfo("mono", exe) { UseShellExecute = false, RedirectStandardOutput = true };
            // The chosen folder goes before the inherited PATH, so its programs are found first.
            psi.EnvironmentVariables["PATH"] = pathFirst + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            using (var p = Process.Start(psi))
            {
                // The output is read to the end before waiting, so a full pipe cannot hold the
                // child up.
                output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        private static string Installer => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "IISInstaller.exe");

        [Fact]
        public void IISInstaller_AsksDismForTheIisFeatures()
        {
            int rc = Run(Installer, Path.Combine(RepoRoot(), "stubs", "bin"), out string output);
            Assert.Equal(0, rc);
            Assert.Contains("Enabling feature: IIS-WebServerRole", output);
            Assert.Contains("Enabling feature: IIS-WindowsAuthentication", output);
        }

        [Fact]
        public void IISInstaller_ReturnsDismsExitCode()
        {
            string dir = Path.Combine(Path.GetTempPath(), "dism-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string dism = Path.Combine(dir, "DISM.exe");
            // A shell script named DISM.exe that only exits with 42; chmod makes it runnable.
            File.WriteAllText(dism, "#!/bin/sh\nexit 42\n");
            Process.Start("chmod", "+x " + dism).WaitForExit();
            try
            {
                // The installer must pass DISM's exit code through as its own.
                Assert.Equal(42, Run(Installer, dir, out _));
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
