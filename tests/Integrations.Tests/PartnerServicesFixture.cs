using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Integrations.Tests
{
    /// <summary>
    /// Starts the partner-service stand-in (stubs/PartnerServices) and an S3 server (moto_server)
    /// on free loopback ports for the tests, and stops them afterwards. The S3 endpoint reaches the
    /// AWS SDK, in the stand-in and in this process, through AWS_ENDPOINT_URL_S3.
    /// </summary>
    public sealed class PartnerServicesFixture : IDisposable
    {
        /// <summary>
        /// Every program started by Start; WaitForPort watches them for early exit and Dispose
        /// kills them.
        /// </summary>
        readonly List<Process> processes = new List<Process>();
        /// <summary>
        /// Output lines of all started programs, prefixed with the program name. They are added
        /// from event threads, hence the locks, and shown only when startup fails.
        /// </summary>
        readonly List<string> errors = new List<string>();
        readonly KeyValueConfigurationCollection settings;

        public string Address { get; }
        public string S3Endpoint { get; }
        public string DataDir { get; }

        /// <summary>The Azure AD token route on https (the sign-in library takes no other), as nginx fronts it.</summary>
        public string SignInAddress { get; }

        /// <summary>A Mono user trust store (XDG_CONFIG_HOME) that holds the certificate of SignInAddress.</summary>
        public string TrustDir { get; }

        /// <summary>The Web API server, started for the first test that uploads through it.</summary>
        public UploadServer Server => server.Value;
        /// <summary>
        /// Built only when a test first reads Server; Dispose checks IsValueCreated so it never
        /// builds the server just to stop it.
        /// </summary>
        readonly Lazy<UploadServer> server;

        public PartnerServicesFixture()
        {
            var bin = AppDomain.CurrentDomain.BaseDirectory;
            var exe = Path.Combine(bin, "PartnerServices.exe");
            settings = ConfigurationManager.OpenMappedExeConfiguration(
                new ExeConfigurationFileMap { ExeConfigFilename = exe + ".config" }, ConfigurationUserLevel.None).AppSettings.Settings;
            DataDir = Path.Combine(Path.GetTempPath(), "partners-" + Guid.NewGuid().ToString("N"));

            int s3Port = FreePort();
            S3Endpoint = "http://127.0.0.1:" + s3Port;
            try
            {
                Start("moto_server", $"-H 127.0.0.1 -p {s3Port}");
            }
            catch (Win32Exception)
            {
                // Win32Exception means moto_server could not be started at all, so the module form
                // is tried instead.
                Start("python3", $"-m moto.server -H 127.0.0.1 -p {s3Port}");
            }
            Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_S3", S3Endpoint);

            int port = FreePort();
            Address = "http://127.0.0.1:" + port;
            Start("mono", $"\"{exe}\" {Address}/ \"{DataDir}\"");
            WaitForPort(port);

            // Azure AD's route (/<tenant>/oauth2/v2.0/token at the host's root) on https, with a
            // self-signed certificate that the Mono store in TrustDir trusts.
            int tlsPort = FreePort();
            SignInAddress = "https://127.0.0.1:" + tlsPort;
            TrustDir = Path.Combine(DataDir, "trust");
            var tls = Path.Combine(DataDir, "tls");
            Directory.CreateDirectory(Path.Combine(tls, "logs"));
            Check(Run("openssl", $"req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=127.0.0.1 -addext subjectAltName=IP:127.0.0.1 -addext basicConstraints=critical,CA:TRUE -keyout \"{tls}/key.pem\" -out \"{tls}/cert.pem\""), "openssl");
            var sync = new ProcessStartInfo("cert-sync", $"--quiet --user \"{tls}/cert.pem\"") { UseShellExecute = false, RedirectStandardOutput = true };
            // cert-sync --user writes to the user store under XDG_CONFIG_HOME, so it fills
            // TrustDir and not the host's own store.
            sync.EnvironmentVariables["XDG_CONFIG_HOME"] = TrustDir;
            Check(Run(sync), "cert-sync");
            // nginx runs in the foreground without a master process, with its pid, logs and temp
            // paths all under tls. proxy_pass with a path swaps the matched "/" for "/login/", so
            // /t/oauth2/v2.0/token reaches {Address}/login/t/oauth2/v2.0/token.
            File.WriteAllText(Path.Combine(tls, "nginx.conf"), $@"master_process off; daemon off; pid {tls}/nginx.pid; error_log {tls}/logs/error.log;
events {{ worker_connections 64; }}
http {{
  access_log off; client_body_temp_path {tls}/body; proxy_temp_path {tls}/proxy; fastcgi_temp_path {tls}/fcgi; uwsgi_temp_path {tls}/uwsgi; scgi_temp_path {tls}/scgi;
  server {{
    listen 127.0.0.1:{tlsPort} ssl; ssl_certificate {tls}/cert.pem; ssl_certificate_key {tls}/key.pem;
    location / {{ proxy_pass {Address}/login/; }}
  }}
}}");
            Start("nginx", $"-c \"{tls}/nginx.conf\" -p \"{tls}\"");
            WaitForPort(tlsPort);
            server = new Lazy<UploadServer>(() => new UploadServer(this));
        }

        /// <summary>
        /// A missing key makes the indexer return null, so .Value throws NullReferenceException.
        /// </summary>
        public string Setting(string key) => settings[key].Value;

        /// <summary>The one-time code the stand-in "mailed" to a user.</summary>
        public string Mailed(string service, string email) =>
            File.ReadAllText(Path.Combine(DataDir, "outbox", service + "-" + email + ".txt")).Trim();

        /// <summary>An object as the S3 server holds it.</summary>
        public byte[] S3Object(string bucket, string key)
        {
            using (var s3 = new Amazon.S3.AmazonS3Client("reader", "reader", Amazon.RegionEndpoint.GetBySystemName(Setting("S3.Region"))))
            using (var o = s3.GetObjectAsync(bucket, key).Result)
            using (var ms = new MemoryStream())
            {
                o.ResponseStream.CopyTo(ms);
                return ms.ToArray();
            }
        }

        /// <summary>The keys the S3 server holds in a bucket.</summary>
        public string[] S3Keys(string bucket)
        {
            using (var s3 = new Amazon.S3.AmazonS3Client("reader", "reader", Amazon.RegionEndpoint.GetBySystemName(Setting("S3.Region"))))
            {
                // A single ListObjectsV2 request, so only the first page of keys is returned.
                return s3.ListObjectsV2Async(new Amazon.S3.Model.ListObjectsV2Request { BucketName = bucket }).Result.S3Objects.Select(o => o.Key).ToArray();
            }
        }

        public static string NewRecording(long size)
        {
            var path = Path.Combine(Path.GetTempPath(), "rec-" + Guid.NewGuid().ToString("N") + ".mkv");
            var bytes = new byte[size];
            // Seed 7 gives the same bytes for the same size, while the GUID keeps every path
            // distinct; the caller deletes the file.
            new Random(7).NextBytes(bytes);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        /// <summary>
        /// Output is read asynchronously so the child never blocks on a full pipe; this does not
        /// wait for startup, which callers do with WaitForPort.
        /// </summary>
        void Start(string file, string args)
        {
            var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (errors) errors.Add(file + ": " + e.Data); };
            p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (errors) errors.Add(file + ": " + e.Data); };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            processes.Add(p);
        }

        static int Run(ProcessStartInfo psi)
        {
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            using (var p = Process.Start(psi))
            {
                // Stdout is drained before waiting so the child cannot stall on a full pipe;
                // stderr is not redirected and goes to the test process's own stderr.
                p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        internal static int Run(string file, string args) => Run(new ProcessStartInfo(file, args));

        static void Check(int exitCode, string what)
        {
            if (exitCode != 0) throw new InvalidOperationException(what + " exited with " + exitCode);
        }

        internal static int FreePort()
        {
            // Port 0 lets the OS pick a free port, which is then released for the service to bind.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// Tries a TCP connect every 200 ms for up to 60 s. It gives up early if any started
        /// program has exited, not only the one for this port.
        /// </summary>
        void WaitForPort(int port)
        {
            var until = DateTime.UtcNow.AddSeconds(60);
            while (true)
            {
                try
                {
                    using (var c = new TcpClient()) { c.Connect(IPAddress.Loopback, port); return; }
                }
                catch (SocketException e)
                {
                    if (DateTime.UtcNow > until || processes.Any(p => p.HasExited))
                    {
                        // Gives the output handlers a moment to collect the last lines before they
                        // are reported.
                        Thread.Sleep(500);
                        var exited = string.Join(", ", processes.Where(p => p.HasExited).Select(p => p.StartInfo.FileName + " exited with " + p.ExitCode));
                        // Called here because a constructor that throws leaves no object for xUnit
                        // to dispose, so the started programs would keep running.
                        Dispose();
                        lock (errors) errors.Insert(0, exited);
                        // Joining under the lock keeps handlers from changing the list while it is
                        // read.
                        lock (errors) throw new InvalidOperationException("the stand-ins did not start: " + string.Join("\n", errors), e);
                    }
                    Thread.Sleep(200);
                }
            }
        }

        public void Dispose()
        {
            if (server != null && server.IsValueCreated) server.Value.Dispose();
            foreach (var p in processes)
            {
                // Kill throws InvalidOperationException if the process exits between the check and
                // the call; that case is ignored.
                try { if (!p.HasExited) { p.Kill(); p.WaitForExit(5000); } } catch (InvalidOperationException) { }
                p.Dispose();
            }
            try { Directory.Delete(DataDir, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// All tests in the "partner services" collection share one fixture instance, so the programs
    /// start once for all of them.
    /// </summary>
    [CollectionDefinition("partner services")]
    public class PartnerServicesCollection : ICollectionFixture<PartnerServicesFixture> { }
}
