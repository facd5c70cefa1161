// Stand-in for the outside services the Web API server (009) uploads recordings to, which can't be
// had here: the Axon evidence ingestion API with its OAuth sign-in (called by 023), the LanlaFen
// partner API (026), the Obtelio partner API (014), and Microsoft Graph's drive upload sessions
// with the Azure AD token endpoint. One HttpListener serves them all, each under its own path:
//   /axon/api/...                  Axon (AxonEvidence.BaseAddress = <address>/axon/api)
//   /lanlafen/partner/v1/...       LanlaFen (LanlaFen.BaseAddress = <address>/lanlafen)
//   /api/obtelio-partner.php/...   Obtelio (Obtelio.BaseAddress = <address>; the client keeps only the host)
//   /graph/v1.0/..., /login/...    Microsoft Graph and Azure AD
// Uploaded files are kept under the data folder (axon/, graph/); LanlaFen and Obtelio hand out
// credentials for an S3 bucket, and the upload itself goes to the S3 server that the SDK's
// AWS_ENDPOINT_URL_S3 names (moto_server here), where this program creates the buckets. One-time
// codes are "mailed" as files in <data>/outbox/<service>-<e-mail>.txt.
//   mono PartnerServices.exe http://127.0.0.1:9090/ DATA_FOLDER
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace PartnerServices
{
    class Program
    {
        static string dataDir;
        static readonly object sync = new object();

        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: PartnerServices.exe http://127.0.0.1:PORT/ DATA_FOLDER");
                return 2;
            }
            dataDir = Path.GetFullPath(args[1]);
            Directory.CreateDirectory(Path.Combine(dataDir, "outbox"));
            CreateBuckets();
            var listener = new HttpListener();
            listener.Prefixes.Add(args[0].EndsWith("/") ? args[0] : args[0] + "/");
            listener.Start();
            Console.WriteLine("Partner services listening on " + args[0] + ", data in " + dataDir);
            while (true)
            {
                var context = listener.GetContext();
                Task.Run(() => Serve(context));
            }
        }

        static string Setting(string key) => ConfigurationManager.AppSettings[key] ?? "";

        static string NewToken() => Convert.ToBase64String(Guid.NewGuid().ToByteArray().Concat(Guid.NewGuid().ToByteArray()).ToArray()).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        static string NewCode()
        {
            var b = new byte[4];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return (BitConverter.ToUInt32(b, 0) % 1000000).ToString("D6");
        }

        /// <summary>Writes the one-time code where a user would receive it.</summary>
        static void Mail(string service, string email, string code) =>
            File.WriteAllText(Path.Combine(dataDir, "outbox", service + "-" + email + ".txt"), code);

        class Reply
        {
            public int Status = 200;
            public object Json;
            public Reply(object json, int status = 200) { Json = json; Status = status; }
        }

        static void Serve(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            Reply reply;
            try
            {
                var path = Regex.Replace(req.Url.AbsolutePath, "//+", "/");
                byte[] body;
                using (var ms = new MemoryStream()) { req.InputStream.CopyTo(ms); body = ms.ToArray(); }
                reply = Route(req, path, body) ?? new Reply(new { error = "no such route: " + req.HttpMethod + " " + path }, 404);
            }
            catch (BadRequest e)
            {
                reply = new Reply(new { error = e.Message }, e.Status);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                reply = new Reply(new { error = e.Message }, 500);
            }
            Console.WriteLine($"{req.HttpMethod} {req.Url.PathAndQuery} -> {reply.Status}");
            var bytes = reply.Json == null ? new byte[0] : Encoding.UTF8.GetBytes(JsonSerializer.Serialize(reply.Json));
            ctx.Response.StatusCode = reply.Status;
            ctx.Response.ContentType = "application/json";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        class BadRequest : Exception
        {
            public int Status;
            public BadRequest(string msg, int status = 400) : base(msg) { Status = status; }
        }

        static Reply Route(HttpListenerRequest req, string path, byte[] body)
        {
            Match m;
            lock (sync)
            {
                if ((m = Regex.Match(path, "^/axon/api/(.+)$")).Success) return Axon(req, m.Groups[1].Value, body);
                if ((m = Regex.Match(path, "^/lanlafen/partner/v1/(.+)$")).Success) return LanlaFen(req, m.Groups[1].Value, body);
                if ((m = Regex.Match(path, "^/api/obtelio-partner.php/(.+)$")).Success) return Obtelio(req, m.Groups[1].Value, body);
                if ((m = Regex.Match(path, "^/login/([^/]+)/oauth2/v2.0/token$")).Success) return AzureAdToken(req, m.Groups[1].Value, body);
                if ((m = Regex.Match(path, "^/graph/(.+)$")).Success) return Graph(req, m.Groups[1].Value, body);
            }
            return null;
        }

        static JsonElement Parse(byte[] body)
        {
            try { return JsonDocument.Parse(body.Length == 0 ? Encoding.UTF8.GetBytes("{}") : body).RootElement; }
            catch (JsonException e) { throw new BadRequest("body is not JSON: " + e.Message); }
        }

        static string Str(JsonElement e, params string[] names)
        {
            foreach (var n in names)
            {
                if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(n, out e)) return null;
            }
            return e.ValueKind == JsonValueKind.String ? e.GetString() : e.ValueKind == JsonValueKind.Null ? null : e.ToString();
        }

        static string Bearer(HttpListenerRequest req)
        {
            var h = req.Headers["Authorization"] ?? "";
            return h.StartsWith("Bearer ") ? h.Substring(7).Trim() : null;
        }

        static IEnumerable<string[]> List(string key) =>
            Setting(key).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(u => u.Split('|'));

        // ---------------------------------------------------------------- S3 buckets

        static string S3Endpoint => Environment.GetEnvironmentVariable("AWS_ENDPOINT_URL_S3") ?? Environment.GetEnvironmentVariable("AWS_ENDPOINT_URL");

        /// <summary>Creates the upload buckets on the S3 server the SDK's environment names.</summary>
        static void CreateBuckets()
        {
            if (string.IsNullOrEmpty(S3Endpoint))
            {
                Console.WriteLine("AWS_ENDPOINT_URL_S3 is not set: no buckets created");
                return;
            }
            using (var http = new HttpClient())
            {
                foreach (var bucket in new[] { Setting("LanlaFen.Bucket"), Setting("Obtelio.Bucket") })
                {
                    for (int attempt = 0; ; attempt++)
                    {
                        try
                        {
                            var r = http.PutAsync(S3Endpoint.TrimEnd('/') + "/" + bucket, new ByteArrayContent(new byte[0])).Result;
                            Console.WriteLine($"S3 bucket {bucket}: {(int)r.StatusCode}");
                            break;
                        }
                        catch (Exception) when (attempt < 50)
                        {
                            System.Threading.Thread.Sleep(200); // the S3 server may still be starting
                        }
                    }
                }
            }
        }

        static object S3Credentials(string bucket, string key, DateTime expiration) => new Dictionary<string, object>
        {
            ["region"] = Setting("S3.Region"),
            ["bucket"] = bucket,
            ["key"] = key,
            ["accessKeyId"] = "ASIA" + NewCode() + NewCode(),
            ["secretAccessKey"] = NewToken(),
            ["sessionToken"] = NewToken(),
            ["expiration"] = expiration,
        };

        // ---------------------------------------------------------------- Axon evidence

        static readonly HashSet<string> axonTokens = new HashSet<string>();

        class Evidence
        {
            public string Id, Key, Status, Title, OwnerId;
            public Dictionary<string, EvidenceFile> Files = new Dictionary<string, EvidenceFile>();
        }

        class EvidenceFile
        {
            public string Id, Name, MimeType, Status = "active";
            public long Size;
            public int Markers;
            public SortedDictionary<int, byte[]> Blocks = new SortedDictionary<int, byte[]>();
        }

        static readonly Dictionary<string, Evidence> evidences = new Dictionary<string, Evidence>();

        static object Ingestion(Evidence ev, string status) => new
        {
            uniqueKey = ev.Key,
            status,
            expires = status == "active" ? DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds() : 0,
            href = "/axon/api/v2/ingestion/agency/" + Setting("Axon.PartnerID") + "/evidence/" + ev.Id,
        };

        static object FileReply(Evidence ev, EvidenceFile f) => new
        {
            id = f.Id,
            ingestion = Ingestion(ev, f.Status),
            name = f.Name,
            size = f.Size,
            mediaType = new { video = new { mimeType = f.MimeType, duration = 0 } },
        };

        static Reply Axon(HttpListenerRequest req, string path, byte[] body)
        {
            string partnerId = Setting("Axon.PartnerID");
            if (path == "oauth2/token" && req.HttpMethod == "POST")
            {
                // Sign-in: the partner's client credentials for a bearer token.
                var form = System.Web.HttpUtility.ParseQueryString(Encoding.UTF8.GetString(body));
                if (form["grant_type"] != "client_credentials" || form["partner_id"] != partnerId
                    || form["client_id"] != Setting("Axon.ClientID") || form["client_secret"] != Setting("Axon.ClientSecret"))
                {
                    return new Reply(new { error = "invalid_client" }, 401);
                }
                var token = NewToken();
                axonTokens.Add(token);
                var now = DateTimeOffset.UtcNow;
                return new Reply(new
                {
                    access_token = token,
                    token_type = "Bearer",
                    expires_in = "3600",
                    expires_on = now.AddHours(1).ToUnixTimeSeconds().ToString(),
                    not_before = now.ToUnixTimeSeconds().ToString(),
                    version = "1.0",
                    entity = new { type = "partner", id = form["client_id"], partner_id = partnerId },
                });
            }
            if (!axonTokens.Contains(Bearer(req) ?? "")) return new Reply(new { error = "Unauthorized" }, 401);

            Match m;
            if ((m = Regex.Match(path, "^v1/agencies/([^/]+)/(users|evidence)$")).Success && req.HttpMethod == "GET")
            {
                if (m.Groups[1].Value != partnerId) return new Reply(new { error = "no such agency" }, 404);
                if (m.Groups[2].Value == "users")
                {
                    return new Reply(new
                    {
                        data = List("Axon.Users").Select(u => new { type = "user", id = u[0], attributes = new { username = u[1], firstName = u[2], lastName = u[3] } }).ToList()
                    });
                }
                var done = evidences.Values.Where(e => e.Status == "completed").Select(e => new { type = "evidence", id = e.Id }).ToList();
                return new Reply(new { meta = new { count = done.Count }, data = done });
            }
            if (!(m = Regex.Match(path, "^v2/ingestion/agency/([^/]+)/(.+)$")).Success || req.HttpMethod != "POST") return null;
            if (m.Groups[1].Value != partnerId) return new Reply(new { error = "no such agency" }, 404);
            var op = m.Groups[2].Value;
            if (op == "create-evidence")
            {
                var j = Parse(body);
                var owner = Str(j, "metadata", "relationships", "actor", "owner", "user", "id");
                if (!List("Axon.Users").Any(u => u[0] == owner)) throw new BadRequest("unknown owner user id '" + owner + "'");
                var ev = new Evidence { Id = Guid.NewGuid().ToString("N"), Key = Str(j, "ingestion", "uniqueKey"), Status = "active", Title = Str(j, "metadata", "title"), OwnerId = owner };
                if (string.IsNullOrEmpty(ev.Key)) throw new BadRequest("ingestion.uniqueKey is required");
                evidences[ev.Id] = ev;
                return new Reply(new { id = ev.Id, ingestion = Ingestion(ev, ev.Status) });
            }
            if (!(m = Regex.Match(op, "^evidence/([^/]+)/(.+)$")).Success) return null;
            if (!evidences.TryGetValue(m.Groups[1].Value, out var evidence)) return new Reply(new { error = "no such evidence" }, 404);
            op = m.Groups[2].Value;
            if (op == "cancel-evidence")
            {
                evidence.Status = "cancelled";
                var dir = Path.Combine(dataDir, "axon", evidence.Id);
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
                return new Reply(new { id = evidence.Id, ingestion = Ingestion(evidence, evidence.Status) });
            }
            if (evidence.Status != "active") throw new BadRequest("evidence is " + evidence.Status);
            if (op.EndsWith("/write-block"))
            {
                var f = AxonFile(evidence, op);
                var header = req.Headers["X-File-Block"];
                if (header == null) throw new BadRequest("X-File-Block header is required");
                var info = JsonDocument.Parse(Convert.FromBase64String(header)).RootElement;
                int index = info.GetProperty("index").GetInt32();
                long size = info.GetProperty("size").GetInt64();
                if (size != body.Length) throw new BadRequest($"block {index} holds {body.Length} bytes, not {size}");
                f.Blocks[index] = body;
                return new Reply(new { index, size });
            }
            var k = Parse(body);
            if (Str(k, "ingestion", "uniqueKey") != evidence.Key) throw new BadRequest("ingestion key does not match the evidence");
            if (op == "attach-file")
            {
                var f = new EvidenceFile
                {
                    Id = Guid.NewGuid().ToString("N"),
                    Name = Path.GetFileName(Str(k, "name") ?? ""),
                    Size = long.Parse(Str(k, "size") ?? "0"),
                    MimeType = Str(k, "mediaType", "video", "mimeType"),
                };
                if (string.IsNullOrEmpty(f.Name)) throw new BadRequest("name is required");
                if (k.TryGetProperty("mediaType", out var mt) && mt.TryGetProperty("video", out var v) && v.TryGetProperty("markers", out var mk)) f.Markers = mk.GetArrayLength();
                evidence.Files[f.Id] = f;
                return new Reply(FileReply(evidence, f));
            }
            if (op == "complete-evidence")
            {
                if (evidence.Files.Count == 0 || evidence.Files.Values.Any(x => x.Status != "completed")) throw new BadRequest("evidence has files that are not complete");
                evidence.Status = "completed";
                return new Reply(new { id = evidence.Id, ingestion = Ingestion(evidence, evidence.Status) });
            }
            if (op.EndsWith("/complete-file"))
            {
                var f = AxonFile(evidence, op);
                if (!f.Blocks.Keys.SequenceEqual(Enumerable.Range(0, f.Blocks.Count))) throw new BadRequest("blocks are missing");
                long total = f.Blocks.Values.Sum(b => (long)b.Length);
                if (total != f.Size || Str(k, "size") != f.Size.ToString()) throw new BadRequest($"{total} bytes written, {f.Size} attached");
                var dir = Directory.CreateDirectory(Path.Combine(dataDir, "axon", evidence.Id)).FullName;
                using (var fs = File.Create(Path.Combine(dir, f.Name)))
                {
                    foreach (var b in f.Blocks.Values) fs.Write(b, 0, b.Length);
                }
                f.Blocks.Clear();
                f.Status = "completed";
                return new Reply(FileReply(evidence, f));
            }
            return null;
        }

        static EvidenceFile AxonFile(Evidence evidence, string op)
        {
            var id = Regex.Match(op, "^file/([^/]+)/").Groups[1].Value;
            if (!evidence.Files.TryGetValue(id, out var f)) throw new BadRequest("no such file", 404);
            if (f.Status != "active") throw new BadRequest("file is " + f.Status);
            return f;
        }

        // ---------------------------------------------------------------- LanlaFen

        static readonly Dictionary<string, string> lanlaFenCodes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, string> lanlaFenTokens = new Dictionary<string, string>();
        static long lanlaFenFileId = 1000;

        static Reply LanlaFenError(int code, string name, string message) =>
            new Reply(new { status = false, error = new { code, message, name } }, code);

        static Reply LanlaFen(HttpListenerRequest req, string path, byte[] body)
        {
            if (req.HttpMethod != "POST") return null;
            var j = Parse(body);
            if (path == "user/auth/otp")
            {
                var email = Str(j, "user_email") ?? "";
                if (!Setting("LanlaFen.Users").Split(';').Contains(email, StringComparer.OrdinalIgnoreCase))
                {
                    return LanlaFenError(404, "UserNotFound", "No user with the e-mail address '" + email + "'");
                }
                var code = NewCode();
                lanlaFenCodes[email] = code;
                Mail("lanlafen", email.ToLowerInvariant(), code);
                return new Reply(new { status = true });
            }
            if (path == "user/auth/validatecode")
            {
                var email = Str(j, "user_email") ?? "";
                if (!lanlaFenCodes.TryGetValue(email, out var code) || code != Str(j, "auth_pin"))
                {
                    return new Reply(new { status = false });
                }
                lanlaFenCodes.Remove(email);
                var token = NewToken();
                lanlaFenTokens[token] = email;
                return new Reply(new { status = true, data = new { auth_token = token } });
            }
            if (path == "user/upload")
            {
                if (!lanlaFenTokens.TryGetValue(Bearer(req) ?? "", out var email)) return LanlaFenError(401, "Unauthorized", "Invalid or expired auth token");
                var filename = Path.GetFileName(Str(j, "filename") ?? "");
                if (filename == "" || !long.TryParse(Str(j, "filesize"), out var size) || size <= 0) return LanlaFenError(400, "BadRequest", "filename and filesize are required");
                var id = ++lanlaFenFileId;
                var data = (Dictionary<string, object>)S3Credentials(Setting("LanlaFen.Bucket"), $"{email}/{id}/{filename}", DateTime.UtcNow.AddHours(1));
                data["file_id"] = id;
                Console.WriteLine($"LanlaFen upload {id}: {Str(j, "content_type")} {size} bytes, {Str(j, "time")}, '{Str(j, "description")}'");
                return new Reply(new { status = true, data });
            }
            return null;
        }

        // ---------------------------------------------------------------- Obtelio

        static readonly HashSet<string> obtelioPartnerTokens = new HashSet<string>();
        static readonly Dictionary<string, string> obtelioCodes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, string> obtelioUserTokens = new Dictionary<string, string>();
        static readonly Dictionary<Guid, string> obtelioInterviews = new Dictionary<Guid, string>();
        static readonly Dictionary<Guid, string> obtelioAttachments = new Dictionary<Guid, string>();

        static Reply ObtelioOk(object results) => new Reply(new Dictionary<string, object>
        {
            ["reqID"] = Guid.NewGuid().ToString("N"), ["rc"] = true, ["timestamp"] = DateTime.UtcNow.ToString("o"), ["version"] = "1.0", ["ms"] = 1.0, ["results"] = results,
        });

        static Reply ObtelioFail(string message) => new Reply(new Dictionary<string, object>
        {
            ["reqID"] = Guid.NewGuid().ToString("N"), ["rc"] = false, ["timestamp"] = DateTime.UtcNow.ToString("o"), ["version"] = "1.0", ["ms"] = 1.0, ["exceptionType"] = "ApiException", ["message"] = message,
        });

        /// <summary>The values of a header the client may have sent more than once.</summary>
        static IEnumerable<string> HeaderValues(HttpListenerRequest req, string name) =>
            (req.Headers.GetValues(name) ?? new string[0]).SelectMany(v => v.Split(',')).Select(v => v.Trim());

        static Reply Obtelio(HttpListenerRequest req, string op, byte[] body)
        {
            var q = req.QueryString;
            if (op == "auth" && req.HttpMethod == "POST")
            {
                var j = Parse(body);
                if (Str(j, "user") != Setting("Obtelio.ApiAccount") || Str(j, "password") != Setting("Obtelio.ApiPassword"))
                {
                    return ObtelioFail("Invalid API account or password");
                }
                var token = NewToken();
                obtelioPartnerTokens.Add(token);
                return ObtelioOk(new { ptoken = token });
            }
            if (!HeaderValues(req, "pToken").Any(obtelioPartnerTokens.Contains)) return new Reply(ObtelioFail("Invalid partner token").Json, 401);
            var users = List("Obtelio.Users").ToList();
            var user = users.FirstOrDefault(u => string.Equals(u[1], q["email"], StringComparison.OrdinalIgnoreCase));
            switch (op)
            {
                case "get_users":
                    return ObtelioOk(new { Users = users.Select(u => new { email = u[1], firstName = u[2], lastName = u[3], userId = u[0] }).ToList() });
                case "user_mfa":
                    if (user == null) return ObtelioFail("Unknown user '" + q["email"] + "'");
                    var code = NewCode();
                    obtelioCodes[user[1]] = code;
                    Mail("obtelio", user[1].ToLowerInvariant(), code);
                    return ObtelioOk(new { email = user[1] });
                case "user_token":
                    if (user == null || !obtelioCodes.TryGetValue(user[1], out var expected) || expected != q["mfa"]) return ObtelioFail("Invalid MFA code");
                    obtelioCodes.Remove(user[1]);
                    var token = NewToken();
                    obtelioUserTokens[token] = user[1];
                    return ObtelioOk(new { token });
            }
            // The user's own calls: the user token must be that of the e-mail address named.
            if (req.HttpMethod != "POST") return null;
            if (user == null || !HeaderValues(req, "uToken").Any(t => obtelioUserTokens.TryGetValue(t, out var e) && e == user[1]))
            {
                return new Reply(ObtelioFail("Invalid user token").Json, 401);
            }
            var r = Parse(body);
            switch (op)
            {
                case "add_interview":
                    if (Str(r, "forensicInterviewerId") != user[0]) return ObtelioFail("forensicInterviewerId is not the user's id");
                    var id = Guid.NewGuid();
                    obtelioInterviews[id] = user[1];
                    Console.WriteLine($"Obtelio interview {id}: {Str(r, "clientFirstName")} {Str(r, "clientLastName")}, case '{Str(r, "cacCase")}', {Str(r, "dateInterview")}");
                    return ObtelioOk(new { firstName = user[2], lastName = user[3], email = user[1], interviewId = id, rc = true });
                case "get_upload_credentials":
                case "cancel_upload_credentials":
                    if (!Guid.TryParse(q["interviewId"], out var interviewId) || !obtelioInterviews.TryGetValue(interviewId, out var owner) || owner != user[1])
                    {
                        return ObtelioFail("No such interview");
                    }
                    var filename = Path.GetFileName(Str(r, "filename") ?? "");
                    if (filename == "") return ObtelioFail("filename is required");
                    if (op == "cancel_upload_credentials")
                    {
                        if (!Guid.TryParse(q["attachmentId"], out var aid) || !obtelioAttachments.Remove(aid)) return ObtelioFail("No such attachment");
                        return ObtelioOk(new { firstName = user[2], lastName = user[3], email = user[1], rc = true, messageId = Guid.NewGuid().ToString("N") });
                    }
                    var attachmentId = Guid.NewGuid();
                    var key = $"interviews/{interviewId}/{attachmentId}/{filename}";
                    obtelioAttachments[attachmentId] = key;
                    var s3 = (Dictionary<string, object>)S3Credentials(Setting("Obtelio.Bucket"), key, DateTime.UtcNow.AddHours(1));
                    return ObtelioOk(new Dictionary<string, object>
                    {
                        ["firstName"] = user[2], ["lastName"] = user[3], ["email"] = user[1], ["uploadLimit"] = 20L * 1024 * 1024 * 1024,
                        ["bucket"] = s3["bucket"], ["key"] = key, ["attachmentId"] = attachmentId, ["rc"] = true,
                        ["credentials"] = new Dictionary<string, object>
                        {
                            ["reg"] = s3["region"], ["region"] = s3["region"], ["accessKey"] = s3["accessKeyId"], ["secretKey"] = s3["secretAccessKey"],
                            ["sessionToken"] = s3["sessionToken"], ["expiration"] = s3["expiration"], ["maxUploadDuration"] = 3600,
                        },
                    });
            }
            return null;
        }

        // ---------------------------------------------------------------- Azure AD and Microsoft Graph

        static readonly HashSet<string> graphTokens = new HashSet<string>();

        class UploadSession
        {
            public string Path;
            public long Total = -1, Received;
            public FileStream Part;
        }

        static readonly Dictionary<string, UploadSession> sessions = new Dictionary<string, UploadSession>();

        /// <summary>
        /// Sign-in stand-in: any on-behalf-of or client-credentials request gets a token, with the
        /// signed-in Graph user's account (client_info and an unsigned id token) when they are asked for.
        /// </summary>
        static Reply AzureAdToken(HttpListenerRequest req, string tenant, byte[] body)
        {
            var form = System.Web.HttpUtility.ParseQueryString(Encoding.UTF8.GetString(body));
            // Only the presence of client_id is checked. Any grant type, client secret or
            // assertion is accepted, whereas Azure AD's token endpoint validates the client's
            // credentials and the grant and refuses a request that fails.
            if (string.IsNullOrEmpty(form["client_id"])) return new Reply(new { error = "invalid_client" }, 401);
            // The access token is a random opaque string, and no expiry is ever enforced on it.
            // Azure AD instead issues Graph access tokens as signed JWTs that stop working when
            // they expire.
            var token = NewToken();
            graphTokens.Add(token);
            var user = Setting("Graph.User").Split('|');
            var reply = new Dictionary<string, object> { ["token_type"] = "Bearer", ["scope"] = form["scope"], ["expires_in"] = 3600, ["ext_expires_in"] = 3600, ["access_token"] = token };
            string B64(object o) => Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(o))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            if (form["client_info"] == "1") reply["client_info"] = B64(new { uid = GraphUserId, utid = tenant });
            if ((form["scope"] ?? "").Split(' ').Contains("openid"))
            {
                // The id token is unsigned: alg is none and the signature part after the last dot
                // is empty. Azure AD signs its id tokens, so a client that verifies the signature
                // would reject this one.
                reply["id_token"] = B64(new { alg = "none", typ = "JWT" }) + "." + B64(new
                {
                    aud = form["client_id"], iss = $"https://{req.Url.Authority}/{tenant}/v2.0", tid = tenant, oid = GraphUserId, sub = GraphUserId,
                    name = user[0], preferred_username = user[1], iat = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), exp = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds(),
                }) + ".";
            }
            return new Reply(reply);
        }

        const string GraphUserId = "00000000-0000-0000-0000-000000000001";

        static Reply Graph(HttpListenerRequest req, string path, byte[] body)
        {
            Match m;
            if ((m = Regex.Match(path, "^upload/([0-9a-f]+)$")).Success)
            {
                // The upload URL a session hands out: PUT ranges in order, DELETE to give up.
                if (!sessions.TryGetValue(m.Groups[1].Value, out var s)) return new Reply(new { error = new { code = "itemNotFound", message = "no such upload session" } }, 404);
                if (req.HttpMethod == "DELETE")
                {
                    s.Part.Dispose();
                    File.Delete(s.Part.Name);
                    sessions.Remove(m.Groups[1].Value);
                    return new Reply(null, 204);
                }
                if (req.HttpMethod != "PUT") return null;
                var range = Regex.Match(req.Headers["Content-Range"] ?? "", @"^bytes (\d+)-(\d+)/(\d+)$");
                if (!range.Success) throw new BadRequest("Content-Range bytes a-b/total is required");
                long from = long.Parse(range.Groups[1].Value), to = long.Parse(range.Groups[2].Value), total = long.Parse(range.Groups[3].Value);
                // Any range length is accepted, as long as the ranges arrive in order and fit the
                // stated total. Graph also limits each range to under 60 MiB.
                if (from != s.Received || to - from + 1 != body.Length || (s.Total >= 0 && s.Total != total) || to >= total)
                {
                    return new Reply(new { error = new { code = "invalidRange", message = $"expected bytes {s.Received}-" } }, 416);
                }
                s.Total = total;
                s.Part.Write(body, 0, body.Length);
                s.Received += body.Length;
                if (s.Received < total) return new Reply(new { expirationDateTime = DateTime.UtcNow.AddHours(1), nextExpectedRanges = new[] { s.Received + "-" } }, 202);
                s.Part.Dispose();
                var target = Path.Combine(dataDir, "graph", s.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(s.Part.Name, target, true);
                File.Delete(s.Part.Name);
                sessions.Remove(m.Groups[1].Value);
                // This always answers 201 with a new item and overwrites any file already at the
                // target. Graph may also answer 200 OK for the last range.
                return new Reply(DriveItem(s.Path, total), 201);
            }
            // Any token handed out by AzureAdToken is accepted for every path, with no check of
            // expiry, audience or scope, whereas Graph checks these on each request.
            if (!graphTokens.Contains(Bearer(req) ?? "")) return new Reply(new { error = new { code = "InvalidAuthenticationToken", message = "Access token is empty or not valid." } }, 401);
            var user = Setting("Graph.User").Split('|');
            if (path == "v1.0/me" && req.HttpMethod == "GET")
            {
                // Only id, displayName and userPrincipalName are returned, while Graph's user
                // resource carries more properties, such as mail.
                return new Reply(new { id = GraphUserId, displayName = user[0], userPrincipalName = user[1] });
            }
            // The request body is ignored, so item properties Graph reads from it, such as the
            // conflict behaviour, have no effect here. The session also never expires, whatever
            // expirationDateTime it reports.
            if ((m = Regex.Match(path, "^v1.0/(me|sites/root)/drive/root:/(.+):/createUploadSession$")).Success && req.HttpMethod == "POST")
            {
                var drive = m.Groups[1].Value == "me" ? Path.Combine("onedrive", user[1]) : "sharepoint";
                var itemPath = string.Join("/", Uri.UnescapeDataString(m.Groups[2].Value).Split('/').Where(p => p != "" && p != "." && p != ".."));
                var id = Guid.NewGuid().ToString("N");
                Directory.CreateDirectory(Path.Combine(dataDir, "graph"));
                sessions[id] = new UploadSession { Path = Path.Combine(drive, itemPath), Part = File.Create(Path.Combine(dataDir, "graph", id + ".part")) };
                var url = new UriBuilder(req.Url) { Path = "/graph/upload/" + id, Query = "" }.Uri;
                return new Reply(new { uploadUrl = url.ToString(), expirationDateTime = DateTime.UtcNow.AddHours(1), nextExpectedRanges = new[] { "0-" } });
            }
            return null;
        }

        /// <summary>
        /// Each call makes a fresh random id and a webUrl on an .invalid host, and gives an empty
        /// file facet. Graph returns the item's stable id, a working link, and a file facet holding
        /// the MIME type and hashes.
        /// </summary>
        static object DriveItem(string path, long size) => new
        {
            id = Guid.NewGuid().ToString("N"),
            name = Path.GetFileName(path),
            size,
            webUrl = "http://graph.invalid/" + path.Replace('\\', '/'),
            file = new { },
        };
    }
}
