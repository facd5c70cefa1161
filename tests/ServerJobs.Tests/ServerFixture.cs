/*
 * Runs the Web API server for tests. It first makes local OS accounts with the shared password,
 * picks a free loopback port, and starts server/start.sh in a fresh temp folder. When appSettings
 * are given, it stops that server, rewrites the matching Web.config values, and relaunches
 * fastcgi-mono-server4 and nginx itself, waiting for a new initialization line in the server log.
 * xUnit shares one instance across the "Server" collection. Tests sign in, record, restart and
 * read the log through it, and Dispose stops the server and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using CalneVo.Interview.Data.Entities.Client.Portable.Models;
using CalneVo.Interview.Services;
using Xunit;

namespace ServerJobs.Tests
{
    /// <summary>
    /// The Web API server started by server/start.sh on a free port, with local accounts: an
    /// interviewer (group users: the Interviewer role), a second interviewer, and an administrator
    /// (group Administrators).
    /// </summary>
    public class ServerFixture : IDisposable
    {
        public const string Interviewer = "ivjobs", Other = "ivjother", Admin = "ivjadmin", Password = "J0bs-pass";
        readonly string repo, dir;
        public string Url { get; }
        public string RecordingsDir => Path.Combine(dir, "Recordings");

        public ServerFixture() : this(null) { }

        /// <summary>The server with the given appSettings (made once it is built) in place of its Web.config's.</summary>
        protected ServerFixture(Func<IDictionary<string, string>> settings)
        {
            repo = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(repo, "server", "start.sh"))) repo = Path.GetDirectoryName(repo.TrimEnd('/'));
            dir = Path.Combine(Path.GetTempPath(), "serverjobs-" + Guid.NewGuid().ToString("N"));
            // Creates the Administrators group only when getent cannot find it; groupadd's own
            // exit code is not checked.
            if (Run("getent", "group Administrators") != 0) Run("groupadd", "Administrators");
            AddAccount(Interviewer, "users");
            AddAccount(Other, "users");
            AddAccount(Admin, "users,Administrators");
            // Binding to port 0 lets the OS assign a free port, which is read and released before
            // start.sh binds it; port + 1 is later used for the FastCGI socket.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Url = $"http://127.0.0.1:{port}/";
            Assert.True(Run("bash", $"\"{repo}/server/start.sh\" -d \"{dir}\" {port}") == 0, "server/start.sh failed");
            if (settings == null) return;
            // Started again as start.sh starts it, on the site it laid out, with these settings.
            Run("bash", $"\"{repo}/server/stop.sh\" \"{dir}\"");
            string site = Path.Combine(dir, "site"), run = Path.Combine(dir, "run"), log = Path.Combine(dir, "logs", "server.log");
            var config = File.ReadAllText(Path.Combine(site, "Web.config"));
            foreach (var setting in settings())
                config = Regex.Replace(config, $"(key=\"{Regex.Escape(setting.Key)}\" value=\")[^\"]*\"", m => m.Groups[1].Value + setting.Value + "\"");
            File.WriteAllText(Path.Combine(site, "Web.config"), config);
            // Counts the completion lines already logged so the loop below waits for one more,
            // rather than seeing the earlier start's line.
            int started = Regex.Matches(File.ReadAllText(log), "WebApi Initialization complete").Count;
            // Backgrounds the FastCGI server inside bash and writes its PID to run/fastcgi.pid.
            Run("bash", $"-c \"fastcgi-mono-server4 /applications=/:'{site}' /socket=tcp:127.0.0.1:{port + 1} >/dev/null 2>&1 & echo $! >'{run}/fastcgi.pid'\"");
            Run("nginx", $"-c \"{run}/nginx.conf\" -p \"{run}\" -g \"daemon on;\"");
            // Each request prompts the application to start; WebExceptions are ignored while it
            // loads, and after 180 one-second tries the constructor returns without failing.
            for (int i = 0; i < 180 && Regex.Matches(File.ReadAllText(log), "WebApi Initialization complete").Count == started; i++)
            {
                try { using (var http = new WebClient()) http.DownloadString(Url); } catch (WebException) { }
                Thread.Sleep(1000);
            }
        }

        /// <summary>Stops the server and starts it again with server/start.sh, on the same folder and port.</summary>
        public void Restart()
        {
            Run("bash", $"\"{repo}/server/stop.sh\" \"{dir}\"");
            Assert.True(Run("bash", $"\"{repo}/server/start.sh\" -d \"{dir}\" {new Uri(Url).Port}") == 0, "server/start.sh failed");
        }

        public string ServerLog => File.ReadAllText(Path.Combine(dir, "logs", "server.log"));

        static void AddAccount(string name, string groups)
        {
            // Adds the user only when id does not know it, with -M so no home folder is made; the
            // password is reset on every run.
            if (Run("id", name) != 0) Run("useradd", $"-M -G {groups} {name}");
            Run("bash", $"-c \"echo '{name}:{Password}' | chpasswd\"");
        }

        /// <summary>The client as the program makes it, signed in (User/current) as the account.</summary>
        public InterviewerWebServiceClient SignIn(string account, string password = Password)
        {
            var client = new InterviewerWebServiceClient("ServerJobs.Tests", Url);
            client.SetCredentials(new NetworkCredential(account, password));
            client.SetPreAuthenticate(true);
            // Blocks until the current-user request finishes, so a bad sign-in surfaces here as an
            // exception from Wait.
            client.GetCurrentUserFromServer().Wait();
            return client;
        }

        /// <summary>Starts and stops a recording on recorder 1, about three seconds long.</summary>
        public Recording Record(InterviewerWebServiceClient client)
        {
            var started = client.StartRecording();
            Thread.Sleep(3000);
            return client.StopRecording(-1);
        }

        public static int Run(string file, string args)
        {
            // Both pipes are drained before WaitForExit so a child that fills its output buffer
            // cannot block; the output itself is discarded.
            using (var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
            {
                p.StandardOutput.ReadToEnd();
                p.StandardError.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        public void Dispose()
        {
            Run("bash", $"\"{repo}/server/stop.sh\" \"{dir}\"");
            // An IOException while deleting is ignored, so a leftover folder does not fail
            // teardown.
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Test classes marked [Collection("Server")] share this single fixture instance.
    /// </summary>
    [CollectionDefinition("Server")]
    public class ServerCollection : ICollectionFixture<ServerFixture> { }
}
