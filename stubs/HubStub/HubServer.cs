// Stand-in for the comms hub: answers the hub protocol over HTTP and keeps its sessions, queues,
// users, files, control flags and traces in memory, one hub for each deployment id.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace HubStub
{
    public class HubServer
    {
        // The app secret that the client mixes into the session keys.
        private const string AppSecret = "APP_SECRET_PLACEHOLDER";

        private class Session
        {
            public byte[] ClientKey, ServerKey;
            public string Uid, Callsign, Observed;
            public List<string> Queue = new List<string>();
        }

        private class User
        {
            public string Name = "", Group = "PUBLIC", Uac = "", Into = "";
            public bool Fixed;
            public List<string> Flags = new List<string>();
        }

        private class HubFile
        {
            public string InstallPath, RemotePath;
            public byte[] Data;
            public bool Deleted;
        }

        private class Trace
        {
            public string Uid;
            public StringBuilder Text = new StringBuilder();
        }

        private class Hub
        {
            public Dictionary<int, Session> Sessions = new Dictionary<int, Session>();
            public Dictionary<string, User> Users = new Dictionary<string, User>();
            public Dictionary<string, HubFile> Files = new Dictionary<string, HubFile>();
            public Dictionary<string, List<string>> Flags = new Dictionary<string, List<string>>();
            public Dictionary<string, Trace> Traces = new Dictionary<string, Trace>();

            public IEnumerable<Session> Joined => Sessions.Values.Where(s => s.Callsign != null);
        }

        private readonly Dictionary<string, Hub> hubs = new Dictionary<string, Hub>();
        private readonly HttpListener listener = new HttpListener();
        private int nextSid = RandomNumberGenerator.GetInt32(1, 1000000);

        public HubServer(string prefix)
        {
            listener.Prefixes.Add(prefix);
        }

        public void Start()
        {
            listener.Start();
            Task.Run(serve);
        }

        public void Stop()
        {
            listener.Close();
        }

        private async Task serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => answer(context));
            }
        }

        private void answer(HttpListenerContext context)
        {
            var body = new MemoryStream();
            context.Request.InputStream.CopyTo(body);
            int status;
            byte[] reply;
            lock (hubs)
            {
                (status, reply) = handle(context.Request.Url.AbsolutePath, context.Request.QueryString, context.Request.RawUrl, body.ToArray());
            }
            context.Response.StatusCode = status;
            context.Response.ContentLength64 = reply.Length;
            context.Response.OutputStream.Write(reply, 0, reply.Length);
            context.Response.Close();
        }

        private (int, byte[]) handle(string requestPath, NameValueCollection query, string rawUrl, byte[] body)
        {
            var empty = new byte[0];
            var parts = requestPath.Trim('/').Split('/', 2);
            if (parts.Length < 2)
                return (404, empty);
            if (!hubs.TryGetValue(parts[0], out var hub))
                hubs[parts[0]] = hub = new Hub();
            var path = parts[1];

            if (path == "AUTH/1")
            {
                var serverNonce = RandomNumberGenerator.GetBytes(16);
                var key = SHA512.HashData(body.Concat(serverNonce).Concat(Encoding.UTF8.GetBytes(AppSecret)).ToArray());
                var sid = ++nextSid;
                hub.Sessions[sid] = new Session { ClientKey = key[..16], ServerKey = key[16..32] };
                return (200, BitConverter.GetBytes(sid).Concat(serverNonce).ToArray());
            }

            if (!int.TryParse(query["SID"], out var id) || !hub.Sessions.TryGetValue(id, out var session)
                || body.Length < 16 || !body.AsSpan(0, 16).SequenceEqual(session.ClientKey))
                return (403, empty);

            var payload = body[16..];
            (int, byte[]) ok(string text) => (200, session.ServerKey.Concat(Encoding.UTF8.GetBytes(text)).ToArray());
            string drain()
            {
                var queued = string.Join("^", session.Queue);
                session.Queue.Clear();
                return queued;
            }

            hub.Files.TryGetValue(query["FILE"] ?? "", out var file);
            var live = file != null && !file.Deleted;
            switch (path)
            {
                case "AUTH/2":
                    return ok("");
                case "DEAUTH":
                    hub.Sessions.Remove(id);
                    sendSeats(hub);
                    return ok("");
                case "LOGON":
                    session.Uid = query["UID"];
                    if (!hub.Users.TryGetValue(session.Uid, out var user))
                        hub.Users[session.Uid] = user = new User();
                    return ok(user.Group);
                case "JOIN":
                    session.Callsign = query["Callsign"];
                    session.Queue.Add("WHO");
                    session.Queue.Add("FLAGS:" + string.Join(",", flagsOf(hub, session.Uid)));
                    sendSeats(hub);
                    return ok(drain());
                case "POLL":
                    return ok(drain());
                case "MESSAGE":
                    relay(hub, session, Encoding.UTF8.GetString(payload));
                    return ok(drain());
                case "CONTROLLERS":
                    return ok(string.Join(",", hub.Joined.Select(s => s.Callsign)));

                case "MANIFEST":
                    return ok(string.Join("\n", hub.Files.Where(f => !f.Value.Deleted).Select(f =>
                        string.Join("|", f.Key, f.Value.InstallPath, f.Value.RemotePath, f.Value.Data.Length))));
                case "FILE":
                    return live ? (200, session.ServerKey.Concat(file.Data).ToArray()) : (404, empty);
                case "FILES":
                    var batch = new MemoryStream();
                    batch.Write(session.ServerKey);
                    // The names are split before they are decoded, so a name may hold the '!'.
                    var files = rawUrl.Split('?', 2).Last().Split('&').FirstOrDefault(p => p.StartsWith("FILES=")) ?? "FILES=";
                    foreach (var name in files.Substring(6).Split('!').Select(Uri.UnescapeDataString))
                    {
                        var data = hub.Files.TryGetValue(name, out var f) && !f.Deleted ? f.Data : empty;
                        batch.Write(BitConverter.GetBytes(data.Length));
                        batch.Write(data);
                    }
                    return (200, batch.ToArray());
                case "ADMIN/FILE/ADD":
                    if (file != null)
                        return (409, empty);
                    hub.Files[query["FILE"]] = new HubFile { InstallPath = query["IPATH"], RemotePath = query["RPATH"], Data = payload };
                    return ok("");
                case "ADMIN/FILE/MODIFY":
                    if (!live)
                        return (404, empty);
                    file.Data = payload;
                    return ok("");
                case "ADMIN/FILE/DELETE":
                    if (!live)
                        return (404, empty);
                    file.Deleted = true;
                    return ok("");
                case "ADMIN/FILE/REINSTATE":
                    if (file == null || !file.Deleted)
                        return (404, empty);
                    file.InstallPath = query["IPATH"];
                    file.RemotePath = query["RPATH"];
                    file.Data = payload;
                    file.Deleted = false;
                    return ok("");

                case "ADMIN/FLAG/ADD":
                case "ADMIN/FLAG/DELETE":
                    var key = query["KEY"];
                    if (!hub.Flags.TryGetValue(key, out var flags))
                        hub.Flags[key] = flags = new List<string>();
                    if (path == "ADMIN/FLAG/DELETE")
                        flags.Remove(query["FLAG"]);
                    else if (!flags.Contains(query["FLAG"]))
                        flags.Add(query["FLAG"]);
                    if (flags.Count == 0)
                        hub.Flags.Remove(key);
                    foreach (var s in hub.Joined.Where(s => key == "ALL" || s.Uid == key))
                        s.Queue.Add("FLAGS:" + string.Join(",", flagsOf(hub, s.Uid)));
                    return ok("");
                case "FLAGS":
                    return ok(string.Join("\n", hub.Flags.Select(f => f.Key + ":" + string.Join(",", f.Value))));

                case "TRACE":
                    var traceId = query["TRACE"];
                    if (!hub.Traces.TryGetValue(traceId, out var trace))
                        hub.Traces[traceId] = trace = new Trace { Uid = session.Uid };
                    var traceText = Encoding.UTF8.GetString(payload);
                    trace.Text.Append(traceText);
                    foreach (var s in hub.Sessions.Values.Where(s => s.Observed == trace.Uid || s.Observed == "ALL"))
                        s.Queue.Add(string.Format("TRACE:{0}:{1}:{2}", trace.Uid, traceId, traceText));
                    return ok("");
                case "TRACE/FILES":
                    return ok(string.Join(",", hub.Traces.Keys));
                case "TRACE/OBSERVE":
                    session.Observed = string.IsNullOrEmpty(query["USER"]) ? null : query["USER"];
                    return ok("");
                case "TRACE/COMMENT":
                    if (!hub.Traces.TryGetValue(query["TRACE"] ?? "", out var commented))
                        return (404, empty);
                    commented.Text.Append("\n# " + query["COMMENT"] + "\n");
                    return ok("");
            }

            if (!path.StartsWith("ADMIN/USER"))
                return (404, empty);
            changeUsers(hub, path, query);
            return ok(string.Join("\n", hub.Users.Select(u => string.Join("|", u.Key, u.Value.Name, u.Value.Group,
                u.Value.Uac, string.Join(",", u.Value.Flags), u.Value.Into, u.Value.Fixed ? "1" : "0"))));
        }

        /// <summary>
        /// Applies one of the ADMIN/USER calls. Unknown user ids are skipped.
        /// </summary>
        private static void changeUsers(Hub hub, string path, NameValueCollection query)
        {
            var ids = (query["USERS"] ?? query["USER"] ?? "").Split(path == "ADMIN/USER/CONSOLIDATE" ? '-' : ',');
            var users = ids.Where(hub.Users.ContainsKey).Select(u => hub.Users[u]).ToList();
            var name = query["NAME"] ?? "";
            foreach (var user in users)
            {
                switch (path)
                {
                    case "ADMIN/USER/GROUP":
                        user.Group = query["GROUP"];
                        break;
                    case "ADMIN/USER/FLAG/ADD":
                        if (!user.Flags.Contains(query["FLAG"]))
                            user.Flags.Add(query["FLAG"]);
                        break;
                    case "ADMIN/USER/FLAG/REMOVE":
                        user.Flags.Remove(query["FLAG"]);
                        break;
                    case "ADMIN/USER/NAME/SET":
                    case "ADMIN/USER/NAME/FIX":
                        user.Name = name;
                        user.Fixed |= path.EndsWith("FIX");
                        break;
                    case "ADMIN/USER/NAME/REMOVE":
                        if (user.Name == name)
                            (user.Name, user.Fixed) = ("", false);
                        break;
                    case "ADMIN/USER/UNCONSOLIDATE":
                        user.Into = "";
                        break;
                    case "ADMIN/USER/UAC":
                        user.Uac = query["UAC"];
                        break;
                }
            }

            if (path == "ADMIN/USER/REMOVE")
                foreach (var id in ids)
                    hub.Users.Remove(id);
            if (path == "ADMIN/USER/CONSOLIDATE")
                foreach (var id in ids.Skip(1).Where(hub.Users.ContainsKey))
                    hub.Users[id].Into = ids[0];
        }

        /// <summary>
        /// IAM names the sender's user, PRIVATE and ACK go to the named callsign only, and any other
        /// message goes to every other joined session.
        /// </summary>
        private static void relay(Hub hub, Session sender, string message)
        {
            if (message.StartsWith("IAM:"))
            {
                if (sender.Uid != null && hub.Users.TryGetValue(sender.Uid, out var user) && !user.Fixed)
                    user.Name = message.Substring(4);
                return;
            }

            var to = message.StartsWith("PRIVATE:") || message.StartsWith("ACK:") ? message.Split(':')[1] : null;
            foreach (var s in hub.Joined.Where(s => to == null ? s != sender : s.Callsign == to))
                s.Queue.Add(message);
        }

        /// <summary>
        /// A session's control flags: those under ALL, then those under its user id.
        /// </summary>
        private static IEnumerable<string> flagsOf(Hub hub, string uid)
        {
            return new[] { "ALL", uid ?? "" }.SelectMany(k => hub.Flags.TryGetValue(k, out var f) ? f : new List<string>());
        }

        /// <summary>
        /// Queues the seat list to every joined session. A seat is the callsign's text after its
        /// first '_', or the whole callsign.
        /// </summary>
        private static void sendSeats(Hub hub)
        {
            var seats = "?:" + string.Join(":", hub.Joined.Select(s => s.Callsign.Substring(s.Callsign.IndexOf('_') + 1)));
            foreach (var s in hub.Joined)
                s.Queue.Add(seats);
        }
    }
}
