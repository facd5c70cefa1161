/*
 * Builds a list of IIS optional-feature names, adds ASP.NET entries chosen by the OS major
 * version, and enables them all in one quiet DISM run. DISM's exit code becomes the program's exit
 * code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace IISInstaller
{
	class Program
	{
		static int Main(string[] args)
		{
			var features = new List<string> {
				/* This is the base that we need for everything */
				"IIS-WebServerRole",
				"IIS-WebServerManagementTools",
				"IIS-ManagementConsole",

				"IIS-WebServer",

				"IIS-ApplicationDevelopment",
				"IIS-ISAPIExtensions",
				"IIS-ISAPIFilter",

				"IIS-CommonHttpFeatures",
				"IIS-DefaultDocument",
				"IIS-DirectoryBrowsing",
				"IIS-HttpErrors",
				"IIS-StaticContent",

				"IIS-HealthAndDiagnostics",
				"IIS-HttpLogging",
				"IIS-RequestMonitor",

				"IIS-Performance",
				"IIS-HttpCompressionStatic",

				"IIS-Security",
				"IIS-RequestFiltering",
				"IIS-WindowsAuthentication",
				"IIS-URLAuthorization",
				"IIS-IPSecurity",
			};

			// Major version 10 or higher gets the 4.5 ASP.NET names plus WebSockets, and lower
			// versions get the older names.
			if (IsWindows10OrGreater()) {
				Console.WriteLine("Installing Windows 10 features");
				features.Add("IIS-ASPNET45");
				features.Add("IIS-NetFxExtensibility45");
				features.Add("IIS-WebSockets");
			} else {
				features.Add("IIS-ASPNET");
				features.Add("IIS-NetFxExtensibility");
			}

			return EnableFeatures(features);
		}

		private static bool IsWindows10OrGreater()
		{
			Console.WriteLine(Environment.OSVersion.VersionString);
			return Environment.OSVersion.Version.Major >= 10;
		}

		private static int EnableFeatures(List<string> features)
		{
			var startInfo = new ProcessStartInfo();

			startInfo.Arguments = "/Quiet /NoRestart /Online /Enable-Feature";
			// The version is checked again here, so its string is printed a second time. /All also
			// enables parent features, and /LimitAccess stops DISM from contacting Windows Update.
			if (IsWindows10OrGreater()) {
				startInfo.Arguments += " /All /LimitAccess";
			}

			foreach (var feature in features) {
				startInfo.Arguments += " /FeatureName:" + feature;
			}

			// Sysnative lets a 32-bit process on 64-bit Windows reach the real System32 instead of
			// the redirected one. Replace is case-sensitive, so it needs the exact lowercase
			// "system32".
			var sysFolder = Environment.GetFolderPath(Environment.SpecialFolder.System).Replace("system32", "Sysnative");
			startInfo.FileName = Path.Combine(sysFolder, "DISM.exe");

			startInfo.UseShellExecute = false;

			var process = new Process();
			process.StartInfo = startInfo;

			if (process.Start()) {
				process.WaitForExit();
				return process.ExitCode;
			}

			// Returned when Start reports that no process was started.
			return -1;
		}
	}
}
