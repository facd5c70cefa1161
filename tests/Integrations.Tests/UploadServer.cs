/*
 * Brings up the Web API server for integration tests and drives it over HTTP as a signed-in client
 * would. The constructor finds the repository root, puts the repository's stubs/bin folder first
 * on PATH, makes sure the local account exists and calls Start. Start builds the site with
 * server/start.sh, stops it, rewrites Web.config with the partner-service addresses and
 * credentials, and starts FastCGI and nginx by hand. It then waits for the site to answer, signs
 * in, keeps the anti-forgery token and opens a long-polling SignalR connection whose ID later hub
 * polls reuse. Get and Send turn any failing status into an exception, and Dispose runs
 * server/stop.sh.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;

namespace Integrations.Tests
{
    /// <summary>
    /// The Web API server (009) as server/start.sh runs it, its integration settings pointed at the
    /// partner-service stand-ins, signed in with a local account (HTTP Basic, as the Windows
    /// authentication stand-in takes it) and connected to the SignalR hub as a client would be.
    /// </summary>
    public sealed class UploadServer : IDisposable
    {
        /// <summary>
        /// Credentials of the local account made in the constructor; every request carries them in
        /// the HTTP Basic header set in Start.
        /// </summary>
        const string Account = "ivupload", Password = "Upl0ad-pass";
        /// <summary>
        /// repo is the repository root, found by walking up from the test's base directory; dir is
        /// this server's data folder inside the partner fixture's, holding the site, run, logs,
        /// Database and Recordings folders.
        /// </summary>
        readonly string repo, dir;
        /// <summary>
        /// Stays null if Start throws before the client is made, which is why Dispose checks it.
        /// </summary>
        HttpClient http;
        public string Url { get; }
        public string RecordingsDir => Path.Combine(dir, "Recordings");
        /// <summary>
        /// Set once in Start from the negotiate reply, then sent back as the connectionToken on
        /// connect and on every poll.
        /// </summary>
        public string ConnectionId { get; private set; }

        public UploadServer(PartnerServicesFixture partners)
        {
            // The walk trims a trailing slash first, because Path.GetDirectoryName("/a/b/")
            // returns "/a/b" again and the loop would never move up.
            repo = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(repo, "server", "start.sh"))) repo = Path.GetDirectoryName(repo.TrimEnd('/'));
            dir = Path.Combine(partners.DataDir, "server");
            // The site is reached at Url on this port; the FastCGI server started in Start takes
            // the next port up.
            int port = PartnerServicesFixture.FreePort();
            Url = $"http://127.0.0.1:{port}/";

            // The Windows programs the server runs by name (cmd.exe, ffmpeg.exe), as .ci/run provides them.
            var stubsBin = Path.Combine(repo, "stubs", "bin");
            var path = Environment.GetEnvironmentVariable("PATH");
            // PATH is split on ':' as on Unix, and the folder is prepended only when missing, so
            // making several servers in one test run does not keep growing it; processes started
            // afterwards inherit the new value.
            if (!path.Split(':').Contains(stubsBin)) Environment.SetEnvironmentVariable("PATH", stubsBin + ":" + path);

            // A local account in the group the Interviewer role names.
            if (Run("id", Account) != 0)
            {
                // id exits non-zero for an unknown account; the account is then added without a
                // home folder, in the users group, and given its password through chpasswd.
                Run("useradd", "-M -G users " + Account);
                Run("bash", $"-c \"echo '{Account}:{Password}' | chpasswd\"");
            }
            // If Start throws, the caller never receives the object to dispose, so the
            // half-started server is stopped here before the exception is rethrown.
            try
            {
                Start(partners, port);
            }
            catch (Exception)
            {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Each step needs the one before it: the site is laid out, the configuration is rewritten
        /// while the site is stopped, the processes are started, and only then come the first
        /// request, the sign-in and the SignalR connection.
        /// </summary>
        void Start(PartnerServicesFixture partners, int port)
        {
            // Start once to build and lay out the site, then again with the integration settings.
            Check(Run("bash", $"\"{repo}/server/start.sh\" -d \"{dir}\" {port}"), "server/start.sh");
            // Stopped straight away so Web.config can be rewritten; its exit code is ignored.
            Run("bash", $"\"{repo}/server/stop.sh\" \"{dir}\"");
            var webConfig = Path.Combine(dir, "site", "Web.config");
            var config = File.ReadAllText(webConfig);
            // Each entry replaces the text of the matching value attribute, so
            // key="MicrosoftGraphIntegration.Enabled" value="false" becomes value="true"; a key
            // that Web.config lacks is passed over without error.
            foreach (var s in new Dictionary<string, string>
            {
                ["AxonEvidenceIntegration.OfflineDemoMode"] = "false",
                ["SydeTor.OfflineDemoMode"] = "false",
                ["PelleTra.OfflineDemoMode"] = "false",
                ["MicrosoftGraphIntegration.Enabled"] = "true",
                ["MicrosoftGraphIntegration.OfflineDemoMode"] = "false",
                ["AzureAD.AuthorizationHost"] = partners.SignInAddress + "/",
                ["AzureAD.TenantId"] = "calnevo-tenant",
                ["AzureAD.InterviewerApiAppId"] = "interviewer-api",
                ["AzureAD.ClientSecret"] = "interviewer-api-secret",
                ["MicrosoftGraph.BaseUrl"] = partners.Address + "/graph/v1.0",
                ["AxonEvidence.BaseAddress"] = partners.Address + "/axon/api",
                ["AxonEvidence.PartnerID"] = partners.Setting("Axon.PartnerID"),
                ["AxonEvidence.ClientID"] = partners.Setting("Axon.ClientID"),
                ["AxonEvidence.ClientSecret"] = partners.Setting("Axon.ClientSecret"),
                ["LanlaFen.BaseAddress"] = partners.Address + "/lanlafen",
                ["Obtelio.BaseAddress"] = partners.Address,
                ["Obtelio.ApiAccount"] = partners.Setting("Obtelio.ApiAccount"),
                ["Obtelio.ApiPassword"] = partners.Setting("Obtelio.ApiPassword"),
            })
            {
                // The key is escaped so its dots match only dots, and a match evaluator is used so
                // a "$" in a setting value is copied as text instead of being read as a group
                // reference.
                config = Regex.Replace(config, $"(key=\"{Regex.Escape(s.Key)}\" value=\")[^\"]*\"", m => m.Groups[1].Value + s.Value + "\"");
            }
            File.WriteAllText(webConfig, config);
            var run = Path.Combine(dir, "run");
            // Both output streams are redirected, and the empty handlers below keep reading them
            // so the server cannot stall on a full pipe.
            var fastcgi = Process.Start(new ProcessStartInfo("fastcgi-mono-server4", $"/applications=/:\"{Path.Combine(dir, "site")}\" /socket=tcp:127.0.0.1:{port + 1} /printlog=true")
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
                // The Mono trust store that holds the sign-in route's certificate.
                EnvironmentVariables = { ["XDG_CONFIG_HOME"] = partners.TrustDir },
            });
            fastcgi.OutputDataReceived += (o, e) => { };
            fastcgi.ErrorDataReceived += (o, e) => { };
            fastcgi.BeginOutputReadLine();
            fastcgi.BeginErrorReadLine();
            // No field keeps this Process, so the ID file in the run folder is the only record of
            // it once Start returns.
            File.WriteAllText(Path.Combine(run, "fastcgi.pid"), fastcgi.Id.ToString());
            // With "daemon on", nginx detaches itself, so Run returns once nginx has started.
            Check(Run("nginx", $"-c \"{run}/nginx.conf\" -p \"{run}\" -g \"daemon on;\""), "nginx");

            // The cookie container carries cookies the server sets from one call to the next.
            // Relative paths such as "User/current" resolve under api/v1/ because they have no
            // leading slash. The five-minute timeout covers slow first requests and long polls.
            http = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = new Uri(Url + "api/v1/"), Timeout = TimeSpan.FromMinutes(5) };
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(Account + ":" + Password)));
            // The first request runs the application's start-up.
            for (int i = 0; ; i++)
            {
                // The loop makes up to 180 one-second tries. A 502 or a refused connection
                // (wrapped in an AggregateException by .Result) means the application is not up
                // yet, and any other status ends the wait. On try 180 a 502 just breaks out, while
                // an exception is let through.
                try
                {
                    using (var r = http.GetAsync(Url).Result) if (r.StatusCode != HttpStatusCode.BadGateway || i >= 180) break;
                }
                catch (AggregateException) when (i < 180) { }
                Thread.Sleep(1000);
            }
            // Sign in (the user query adds the account's roles from its groups), and take the
            // anti-forgery token that it hands out.
            var current = http.GetAsync("User/current").Result;
            // A failing sign-in stops Start here, with the status and body in the exception.
            Check(current, "User/current");
            // The token arrives as a response header; when present it goes on every later request,
            // and when absent nothing is added.
            if (current.Headers.TryGetValues("RequestVerificationToken", out var token))
            {
                http.DefaultRequestHeaders.Add("RequestVerificationToken", token.First());
            }
            // Absolute URLs bypass the api/v1/ base address; the negotiate reply carries the
            // ConnectionId that serves as the connection token.
            var negotiate = Get(Url + "signalr/negotiate");
            ConnectionId = negotiate.GetProperty("ConnectionId").GetString();
            // Connecting with longPolling registers this client, so the polls in HubMessages can
            // fetch its hub messages.
            Get(Url + "signalr/connect?transport=longPolling&connectionToken=" + ConnectionId);
        }

        /// <summary>Registers a recording file placed in the server's recording folder, as an import does.</summary>
        public int AddRecording(string name, string caseNumber, int seconds = 2)
        {
            // The file goes straight into the server's Recordings folder, and its path is sent
            // both as the video URI and as the original recording.
            var file = Path.Combine(RecordingsDir, name);
            // ffmpeg makes a clip of the given length from a 320x240, 15 fps test pattern plus a
            // sine tone, encoded as MPEG-4 and AAC; -y overwrites a file of the same name.
            Check(Run("ffmpeg", $"-v error -y -f lavfi -i testsrc=duration={seconds}:size=320x240:rate=15 -f lavfi -i sine=duration={seconds} -c:v mpeg4 -c:a aac \"{file}\""), "ffmpeg");
            // A fresh GUID in "N" form gives each registered recording its own authentication
            // code.
            var rec = Send(HttpMethod.Post, "Recording", new
            {
                CaseNumber = caseNumber, Subject = "Subject A", Interviewer = "Interviewer B", Room = "Room 1", Notes = "notes",
                DateRecorded = DateTime.Now, RecordingType = 1 /* VideoMessage */, RecordingStatus = 1 /* Completed */,
                VideoFile = new Uri(file).ToString(), OriginalRecording = file, AuthenticationCode = Guid.NewGuid().ToString("N"),
            });
            return rec.GetProperty("RecordingID").GetInt32();
        }

        /// <summary>A recording made on recorder 1 as the client starts and stops it; returns its ID and stored duration (ticks).</summary>
        public (int id, long duration) Record(int seconds)
        {
            // Recorder 1 is always used, and the wall-clock sleep sets the length, so Record(3)
            // waits 3000 ms between start and stop.
            Send(HttpMethod.Put, "Recorders/1/StartRecording", null);
            Thread.Sleep(seconds * 1000);
            var stopped = Send(HttpMethod.Put, "Recorders/1/StopRecording", null);
            // At 10,000,000 ticks a second, a 3-second recording should store a Duration near
            // 30,000,000.
            return (stopped.GetProperty("RecordingID").GetInt32(), stopped.GetProperty("Duration").GetInt64());
        }

        /// <summary>
        /// The path may be relative to api/v1/ or a full URL; .Result blocks until the reply is in.
        /// </summary>
        public JsonElement Get(string path) => Read(http.GetAsync(path).Result, path);

        /// <summary>
        /// A null body serializes to the JSON literal null, so the start and stop calls still send
        /// JSON content.
        /// </summary>
        public JsonElement Send(HttpMethod method, string path, object body) =>
            Read(http.SendAsync(new HttpRequestMessage(method, path)
            {
                Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
            }).Result, path);

        /// <summary>A JSON array, also when the server's reference-preserving formatter wrapped it.</summary>
        public static JsonElement.ArrayEnumerator Items(JsonElement e) =>
            (e.ValueKind == JsonValueKind.Object ? e.GetProperty("$values") : e).EnumerateArray();

        /// <summary>The hub messages sent to this client since the last call: method and arguments.</summary>
        public List<(string method, JsonElement[] args)> HubMessages()
        {
            // Each poll returns the messages queued for this connection. The reply's "M" array
            // holds one object per message, with "M" naming the hub method and "A" holding its
            // arguments.
            var poll = Get(Url + "signalr/poll?transport=longPolling&connectionToken=" + ConnectionId);
            return poll.GetProperty("M").EnumerateArray().Select(m => (m.GetProperty("M").GetString(), m.GetProperty("A").EnumerateArray().ToArray())).ToList();
        }

        /// <summary>The status of the recording's newest Export row, as the server stored it.</summary>
        public (int status, string target) LastExport(int recid)
        {
            // Single throws unless the Database folder holds exactly one .mdf file, which is then
            // opened read-only through SQLite.
            var db = Directory.GetFiles(Path.Combine(dir, "Database"), "*.mdf").Single();
            using (var c = new SQLiteConnection($"Data Source={db};Read Only=True"))
            {
                c.Open();
                // The join leaves out exports that have no items, and ORDER BY e.ID DESC LIMIT 1
                // keeps a single row from the export with the highest ID.
                var cmd = new SQLiteCommand("SELECT e.Status, i.Target FROM Exports e JOIN ExportItems i ON i.ExportID = e.ID WHERE e.RecordingID = @r ORDER BY e.ID DESC LIMIT 1", c);
                cmd.Parameters.AddWithValue("@r", recid);
                using (var r = cmd.ExecuteReader())
                {
                    // When no row matches, the result is (-1, null).
                    return r.Read() ? (r.GetInt32(0), r.GetString(1)) : (-1, null);
                }
            }
        }

        /// <summary>
        /// The body is read before the status is checked, so a failure's message can carry it, as
        /// in "User/current: 401 …"; an empty successful body, as from a 204, parses as an empty
        /// object.
        /// </summary>
        static JsonElement Read(HttpResponseMessage r, string what)
        {
            var text = r.Content.ReadAsStringAsync().Result;
            if (!r.IsSuccessStatusCode) throw new InvalidOperationException($"{what}: {(int)r.StatusCode} {text}");
            return JsonDocument.Parse(text == "" ? "{}" : text).RootElement;
        }

        /// <summary>
        /// The same check as Read, with the parsed body discarded.
        /// </summary>
        static void Check(HttpResponseMessage r, string what) => Read(r, what);

        void Check(int exitCode, string what)
        {
            // The message points at the data folder's logs, where the server's own output is kept.
            if (exitCode != 0) throw new InvalidOperationException($"{what} exited with {exitCode}; see {dir}/logs");
        }

        /// <summary>
        /// Runs a program without a shell and waits for it to end. Both streams are drained into
        /// empty handlers so a chatty program cannot block, and its exit code is returned.
        /// </summary>
        int Run(string file, string args)
        {
            var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var p = Process.Start(psi))
            {
                p.OutputDataReceived += (o, e) => { };
                p.ErrorDataReceived += (o, e) => { };
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        /// <summary>
        /// Also called from the constructor when Start fails, so http may still be null; stop.sh
        /// runs either way.
        /// </summary>
        public void Dispose()
        {
            http?.Dispose();
            Run("bash", $"\"{repo}/server/stop.sh\" \"{dir}\"");
        }
    }
}
