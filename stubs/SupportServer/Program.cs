// Stand-in for the support service that ObviLix.AiSupport talks to (see README.md). It serves
// SupportApi's routes on 127.0.0.1 from the requests in requests.json, computes every answer from
// its input, and plays the support side from its console, one line a step.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace SupportServer
{
    internal static class Program
    {
        // The path of the address that the program's SupportApiBaseAddress setting holds.
        private const string BasePath = "/api/ai-support/client/";
        private const int PageSize = 50;
        private static readonly string[] Fields = { "goal", "allowed_scope", "completion_criteria", "stop_conditions" };
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();
        private static readonly object Sync = new object();
        private static readonly string Created = DateTime.UtcNow.ToString("o");
        private static readonly Dictionary<string, Dictionary<string, object>> Discovered = new Dictionary<string, Dictionary<string, object>>();
        private static readonly Dictionary<string, Session> Sessions = new Dictionary<string, Session>();
        private static Dictionary<string, object> data;
        private static Session latest;

        private sealed class Session
        {
            internal Dictionary<string, object> Request, FinalResult;
            internal string Status = "requested", TaskStatus = "in_progress", Language;
            internal long ExpiresAt;
            internal readonly List<Dictionary<string, object>> Messages = new List<Dictionary<string, object>>();
            internal readonly HashSet<int> Received = new HashSet<int>();
        }

        private sealed class Refused : Exception
        {
            internal int Status { get; private set; }
            internal Refused(int status, string message) : base(message) { Status = status; }
        }

        private static int Main(string[] args)
        {
            int port;
            if (args.Length != 1 || !int.TryParse(args[0], out port)) { Console.Error.WriteLine("usage: SupportServer.exe PORT"); return 1; }
            data = (Dictionary<string, object>)Serializer.DeserializeObject(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "requests.json")));
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + BasePath);
            listener.Start();
            new Thread(() => { while (true) Serve(listener.GetContext()); }) { IsBackground = true }.Start();
            Console.WriteLine("Serving http://127.0.0.1:" + port + BasePath);
            Console.WriteLine("Steps: ready, connected, say TEXT, result RESOLUTION RESTART SUMMARY | VERIFICATION | NEXT STEPS, pending, close");
            string line;
            while ((line = Console.ReadLine()) != null)
                lock (Sync) Console.WriteLine(Step(line.Trim()));
            return 0;
        }

        private static void Serve(HttpListenerContext context)
        {
            string route = context.Request.Url.AbsolutePath.Substring(Math.Min(BasePath.Length, context.Request.Url.AbsolutePath.Length));
            int status = 200;
            object answer;
            try
            {
                string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                var input = body.Length == 0 ? new Dictionary<string, object>() : Serializer.DeserializeObject(body) as Dictionary<string, object>;
                if (input == null) throw new Refused(400, "The body is not a JSON object.");
                lock (Sync) answer = Answer(context.Request.HttpMethod + " " + route, context.Request.QueryString["after"], context.Request.Headers["Authorization"], input);
            }
            catch (Refused error) { status = error.Status; answer = new Dictionary<string, object> { ["error"] = error.Message }; }
            catch (Exception error) { status = 400; answer = new Dictionary<string, object> { ["error"] = error.Message }; }
            Console.WriteLine(context.Request.HttpMethod + " " + route + " -> " + status);
            byte[] bytes = Encoding.UTF8.GetBytes(Serializer.Serialize(answer));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private static object Answer(string call, string after, string authorization, Dictionary<string, object> input)
        {
            switch (call)
            {
                case "POST discover": return Discover(Text(input, "license_key"));
                case "POST preview": return Preview(Find(input), Text(input, "user_language"));
                case "POST start": return Start(input);
                case "GET session":
                    int cursor;
                    return Page(Authorized(authorization), int.TryParse(after, out cursor) ? cursor : 0, false);
                case "POST received":
                    Session session = Authorized(authorization);
                    foreach (object id in input.TryGetValue("ids", out object ids) && ids is IEnumerable list ? list : new object[0])
                        session.Received.Add(Convert.ToInt32(id));
                    return new Dictionary<string, object> { ["received"] = session.Received.Count };
                case "POST stop":
                    Session stopped = Authorized(authorization);
                    stopped.Status = "closed";
                    return Page(stopped, 0, true);
                default: throw new Refused(404, "No such route.");
            }
        }

        private static object Discover(string license)
        {
            string key = license.Trim().ToUpperInvariant();
            var found = new List<object>();
            foreach (Dictionary<string, object> request in (IEnumerable)data["requests"])
            {
                if (key.Length == 0 || Text(request, "license_key").Trim().ToUpperInvariant() != key) continue;
                byte[] random = new byte[24];
                using (var generator = RandomNumberGenerator.Create()) generator.GetBytes(random);
                string token = BitConverter.ToString(random).Replace("-", "").ToLowerInvariant();
                Discovered[token] = request;
                found.Add(new Dictionary<string, object> { ["ticket_number"] = request["ticket_number"], ["task_id"] = request["task_id"], ["created_at"] = Created, ["discovery_token"] = token });
            }
            return new Dictionary<string, object> { ["requests"] = found };
        }

        /// <summary>
        /// The request that a support code or a discovery token names; 404 when none, 409 once a
        /// session started from it.
        /// </summary>
        private static Dictionary<string, object> Find(Dictionary<string, object> input)
        {
            string code = Text(input, "support_code").ToLowerInvariant(), token = Text(input, "discovery_token");
            Dictionary<string, object> request = code.Length > 0
                ? ((IEnumerable)data["requests"]).Cast<Dictionary<string, object>>().FirstOrDefault(item => Text(item, "support_code").ToLowerInvariant() == code)
                : Discovered.TryGetValue(token, out Dictionary<string, object> discovered) ? discovered : null;
            if (request == null) throw new Refused(404, "Unknown support code or discovery token.");
            if (Sessions.Values.Any(session => session.Request == request)) throw new Refused(409, "A session already started from this request.");
            return request;
        }

        private static object Preview(Dictionary<string, object> request, string language)
        {
            var fields = Fields.ToDictionary(key => key, key => request[key]);
            var answer = new Dictionary<string, object>(fields) { ["ticket_number"] = request["ticket_number"], ["task_id"] = request["task_id"], ["connection_minutes"] = request["connection_minutes"] };
            // The stand-in translates nothing: the text is usable only in the request's own language.
            answer["translation"] = language == Text(request, "language")
                ? new Dictionary<string, object> { ["status"] = "unchanged", ["language"] = language, ["fields"] = fields }
                : new Dictionary<string, object> { ["status"] = "unavailable", ["language"] = language };
            return answer;
        }

        private static object Start(Dictionary<string, object> input)
        {
            if (!(input.TryGetValue("approved", out object approved) && approved is bool given && given)) throw new Refused(400, "The session was not approved.");
            Dictionary<string, object> request = Find(input);
            string token = Text(input, "client_token");
            if (token.Length == 0 || Sessions.ContainsKey(token)) throw new Refused(400, "A new client_token is needed.");
            var metadata = input.TryGetValue("metadata", out object value) ? value as Dictionary<string, object> : null;
            var windows = input.TryGetValue("windows", out value) ? value as Dictionary<string, object> : null;
            var session = latest = Sessions[token] = new Session
            {
                Request = request, Language = metadata == null ? "" : Text(metadata, "user_language"),
                ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(Convert.ToDouble(request["connection_minutes"])).ToUnixTimeSeconds()
            };
            Console.WriteLine("Session for ticket " + request["ticket_number"] + ", task " + request["task_id"] + ", in " + session.Language);
            if (windows != null) Console.WriteLine("Windows account: " + Text(windows, "username") + " on " + Text(windows, "hostname") + "; host key: " + Text(windows, "public_key"));
            Console.WriteLine("Relay key (let it in as the relay user): " + Text(input, "relay_public_key"));
            return Page(session, 0, false);
        }

        /// <summary>
        /// The session's state with a page of its messages: those above after, or with
        /// unacknowledged, those not yet acknowledged.
        /// </summary>
        private static object Page(Session session, int after, bool unacknowledged)
        {
            if (DateTimeOffset.UtcNow.ToUnixTimeSeconds() >= session.ExpiresAt) session.Status = "closed";
            var waiting = session.Messages.Where(message => (int)message["id"] > after && !(unacknowledged && session.Received.Contains((int)message["id"]))).ToList();
            var page = waiting.Take(PageSize).ToList();
            var answer = new Dictionary<string, object>
            {
                ["status"] = session.Status, ["expires_at"] = session.ExpiresAt, ["task_id"] = session.Request["task_id"], ["task_status"] = session.TaskStatus,
                ["connection_progress"] = new Dictionary<string, object> { ["stage"] = session.Status == "requested" ? "preparing_relay" : session.Status == "ready" ? "verifying" : session.Status },
                ["messages"] = page, ["next_cursor"] = page.Count > 0 ? page[page.Count - 1]["id"] : after, ["has_more"] = waiting.Count > page.Count
            };
            if (session.Status == "ready" || session.Status == "connected") answer["relay"] = data["relay"];
            if (session.FinalResult != null) answer["final_result"] = session.FinalResult;
            return answer;
        }

        private static Session Authorized(string authorization)
        {
            string token = authorization != null && authorization.StartsWith("Bearer ") ? authorization.Substring(7) : "";
            if (!Sessions.TryGetValue(token, out Session session)) throw new Refused(401, "Unknown client token.");
            return session;
        }

        /// <summary>
        /// One console line: a step of the support side in the session that started last.
        /// </summary>
        private static string Step(string line)
        {
            if (latest == null) return "No session has started yet.";
            string[] parts = line.Split(new[] { ' ' }, 2);
            string rest = parts.Length > 1 ? parts[1].Trim() : "";
            switch (parts[0])
            {
                case "ready": case "connected": case "close":
                    latest.Status = parts[0] == "close" ? "closed" : parts[0];
                    break;
                case "say":
                    Add(latest, rest);
                    break;
                case "pending":
                    latest.FinalResult = new Dictionary<string, object> { ["status"] = "pending" };
                    break;
                case "result":
                    string[] words = rest.Split(new[] { ' ' }, 3);
                    string[] sections = words.Length == 3 ? words[2].Split('|').Select(section => section.Trim()).ToArray() : new string[0];
                    if (sections.Length != 3) return "usage: result RESOLUTION RESTART SUMMARY | VERIFICATION | NEXT STEPS";
                    latest.FinalResult = new Dictionary<string, object>
                    {
                        ["status"] = "available", ["schema_version"] = 1, ["language"] = latest.Language, ["id"] = Add(latest, sections[0]),
                        ["task_id"] = latest.Request["task_id"], ["resolution"] = words[0], ["restart_required"] = words[1],
                        ["summary"] = sections[0], ["verification"] = sections[1], ["next_steps"] = sections[2]
                    };
                    latest.TaskStatus = "completed";
                    break;
                default:
                    return "Steps: ready, connected, say TEXT, result RESOLUTION RESTART SUMMARY | VERIFICATION | NEXT STEPS, pending, close";
            }
            return "Session " + latest.Status + ", " + latest.Messages.Count + " messages";
        }

        private static int Add(Session session, string text)
        {
            int id = session.Messages.Count + 1;
            session.Messages.Add(new Dictionary<string, object> { ["id"] = id, ["text"] = text });
            return id;
        }

        private static string Text(Dictionary<string, object> value, string key) =>
            value.TryGetValue(key, out object item) && item != null ? Convert.ToString(item, System.Globalization.CultureInfo.InvariantCulture) : "";
    }
}
