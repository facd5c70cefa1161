using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace Server.Tests
{
    /// <summary>
    /// Starts the server with server/start.sh in a fresh folder, as a user would, with two local
    /// accounts: a member of "users" (the Users role's group) and a member of "Administrators".
    /// </summary>
    public class ServerFixture : IDisposable
    {
        public const string User = "ivtestuser", UserPassword = "Usr-pw-4711";
        public const string Admin = "ivtestadmin", AdminPassword = "Adm-pw-4711";

        public string Repo { get; }
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "Server.Tests." + Guid.NewGuid().ToString("N"));
        public int Port { get; }
        public Uri BaseAddress => new Uri($"http://127.0.0.1:{Port}/");

        public ServerFixture()
        {
            Repo = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(Repo, "CalneVo.Interview.slnx")))
                Repo = Path.GetDirectoryName(Repo);
            EnsureAccount(User, UserPassword, "users");
            EnsureAccount(Admin, AdminPassword, "Administrators");
            Port = FreePort();
            Start();
        }

        public void Start()
        {
            var r = Run(Path.Combine(Repo, "server/start.sh"), $"-d \"{Folder}\" {Port}");
            Assert.True(r.Item1 == 0, "server/start.sh failed: " + r.Item2);
        }

        public void Stop()
        {
            Run(Path.Combine(Repo, "server/stop.sh"), $"\"{Folder}\"");
        }

        public string ServerLog => File.ReadAllText(Path.Combine(Folder, "logs/server.log"));

        public HttpClient Client(string user = null, string password = null)
        {
            var client = new HttpClient { BaseAddress = BaseAddress, Timeout = TimeSpan.FromMinutes(2) };
            if (user != null)
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
                    Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password)));
            return client;
        }

        public void Dispose()
        {
            Stop();
        }

        private static void EnsureAccount(string name, string password, string group)
        {
            Run("/bin/sh", $"-c \"getent group {group} >/dev/null || groupadd {group}; id {name} >/dev/null 2>&1 || useradd -M -G {group} {name}; echo '{name}:{password}' | chpasswd\"");
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static Tuple<int, string> Run(string file, string args)
        {
            var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var p = Process.Start(psi))
            {
                var err = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return Tuple.Create(p.ExitCode, output + err.Result);
            }
        }
    }

    [CollectionDefinition("Server")]
    public class ServerCollection : ICollectionFixture<ServerFixture> { }
}
