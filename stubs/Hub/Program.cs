// Stands in for the realm hub, the website that realms talk to each other through (the plug-in's
// src/Server/Hub/HubClient.cs): each operation is one POST to <url>/hub/v1 with
// {realm, key, time, nonce, op, body, sig}, answered {"ok":true,"result":{...}} or {"ok":false,"error":"..."}.
// It keeps in memory only what the plug-in's calls read: the realms it was started with and the stats
// they report, notes and questions between realms (inboxes held open up to their wait, claims, acks
// and results), pools, reserved character names, consent to the website's documents, and the shared
// auction house (Auctions.cs). It checks no signature: a request names only its key's id, and this
// stand-in holds no realm's public key. It ends at the end of its standard input.
// Usage: Hub [--port N] --realm ID[=NAME] ... [--terms VERSION --privacy VERSION --registered ACCOUNT ...]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Hub
{
    /// <summary>The hub's "no": answered ok false with this text.</summary>
    public sealed class Refused : Exception
    {
        public Refused(string why) : base(why) { }
    }

    /// <summary>A realm the hub was started with, and the stats it last reported.</summary>
    public sealed class Realm
    {
        public string Id, Name;
        public JObject Stats;
        public DateTime StatsAt;
    }

    /// <summary>A note, question, visit, move or delivery from one realm (or "@hub") to another.</summary>
    public sealed class Message
    {
        public string Id, From, To, Type, Payload, State = "new", Result = "";
        public JToken Meta;
        public bool Query;
        /// <summary>When it was last handed out by an inbox call; one still "new" is handed out again later.</summary>
        public DateTime HandedAt = DateTime.MinValue;

        public JObject Item() => new JObject
        {
            ["type"] = Type, ["from"] = From, ["id"] = Id, ["payload"] = Payload, ["meta"] = Meta, ["query"] = Query
        };
    }

    public static class Program
    {
        /// <summary>One lock over all the hub's state; held-open calls wait on it.</summary>
        public static readonly object Gate = new object();
        public static readonly Dictionary<string, Realm> Realms = new Dictionary<string, Realm>();
        /// <summary>By "from/id".</summary>
        public static readonly Dictionary<string, Message> Messages = new Dictionary<string, Message>();
        /// <summary>By kind, then realm: the entries it last put and when.</summary>
        private static readonly Dictionary<string, Dictionary<string, (JArray Entries, DateTime At)>> Pools = new Dictionary<string, Dictionary<string, (JArray, DateTime)>>();
        /// <summary>Reserved character names (lower case): the realm and account that hold each.</summary>
        private static readonly Dictionary<string, (string Realm, string Account)> Names = new Dictionary<string, (string, string)>();
        private static readonly Dictionary<string, string> Accepted = new Dictionary<string, string>();
        private static readonly HashSet<string> Registered = new HashSet<string>();
        private static string _terms = "", _privacy = "", _url = "";
        private const double ResendSeconds = 10, PoolSeconds = 600, FreshMinutes = 15;

        public static int Main(string[] args)
        {
            int port = 8090;
            for (int i = 0; i < args.Length; i++)
            {
                string option = args[i];
                string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException(option + " needs a value");
                switch (option)
                {
                    case "--port": port = int.Parse(Next()); break;
                    case "--realm":
                    {
                        string v = Next();
                        int eq = v.IndexOf('=');
                        string id = (eq < 0 ? v : v.Substring(0, eq)).Trim().ToLowerInvariant();
                        Realms[id] = new Realm { Id = id, Name = eq < 0 ? id : v.Substring(eq + 1).Trim() };
                        break;
                    }
                    case "--terms": _terms = Next(); break;
                    case "--privacy": _privacy = Next(); break;
                    case "--registered": Registered.Add(Next()); break;
                    default: Console.Error.WriteLine("Unknown option " + option); return 2;
                }
            }
            _url = $"http://127.0.0.1:{port}/";
            var listener = new HttpListener();
            listener.Prefixes.Add(_url);
            listener.Start();
            Console.WriteLine($"Hub: listening on {_url}hub/v1 for realms {string.Join(", ", Realms.Values.Select(r => r.Id + " (" + r.Name + ")"))}");
            new Thread(() => { while (Console.In.ReadLine() != null) { } Environment.Exit(0); }) { IsBackground = true }.Start();
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Serve(context));
            }
        }

        private static void Serve(HttpListenerContext context)
        {
            JObject reply;
            int status = 200;
            string op = "";
            try
            {
                if (context.Request.HttpMethod != "POST" || context.Request.Url.AbsolutePath != "/hub/v1") { status = 404; throw new Refused("no such page"); }
                string text;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) text = reader.ReadToEnd();
                JObject wrapper = JObject.Parse(text);
                op = (string)wrapper["op"] ?? "";
                JObject body = JObject.Parse((string)wrapper["body"] ?? "{}");
                reply = new JObject { ["ok"] = true, ["result"] = Op(((string)wrapper["realm"] ?? "").ToLowerInvariant(), op, body) };
            }
            catch (Refused e) { reply = new JObject { ["ok"] = false, ["error"] = e.Message }; }
            catch (JsonException e) { status = 400; reply = new JObject { ["ok"] = false, ["error"] = "not a hub request: " + e.Message }; }
            catch (Exception e)
            {
                Console.Error.WriteLine("Hub: " + op + " failed: " + e);
                status = 500;
                reply = new JObject { ["ok"] = false, ["error"] = e.Message };
            }
            byte[] bytes = Encoding.UTF8.GetBytes(reply.ToString(Formatting.None));
            try
            {
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception e) when (e is HttpListenerException || e is IOException || e is ObjectDisposedException) { }
        }

        private static JObject Op(string realm, string op, JObject b)
        {
            Realm me;
            lock (Gate)
                if (!Realms.TryGetValue(realm, out me)) throw new Refused("unknown realm '" + realm + "'");
            if (op.StartsWith("auction_", StringComparison.Ordinal)) return Auctions.Op(me, op, b);
            switch (op)
            {
                case "hello": return new JObject { ["name"] = me.Name };
                case "stats": lock (Gate) { me.Stats = b; me.StatsAt = DateTime.UtcNow; } return new JObject();
                case "realms": lock (Gate) return RealmList((string)b["account"] ?? "");
                case "inbox": return Inbox(me.Id, b);
                case "send": lock (Gate) return Send(me.Id, b);
                case "query": return Ask(me.Id, b);
                case "get":
                    lock (Gate)
                        return Messages.TryGetValue(me.Id + "/" + (string)b["id"], out Message got)
                            ? new JObject { ["state"] = got.State, ["result"] = got.Result }
                            : new JObject { ["state"] = "unknown" };
                case "claim": lock (Gate) return Claim(me.Id, b);
                case "ack": lock (Gate) return Ack(me.Id, b);
                case "cancel":
                    lock (Gate)
                    {
                        if (!Messages.TryGetValue(me.Id + "/" + (string)b["id"], out Message m)) return new JObject { ["state"] = "unknown" };
                        if (m.State == "new") m.State = "cancelled";
                        return new JObject { ["state"] = m.State };
                    }
                case "pool_put":
                    lock (Gate)
                    {
                        string kind = (string)b["kind"] ?? "";
                        if (!Pools.TryGetValue(kind, out var pool)) Pools[kind] = pool = new Dictionary<string, (JArray, DateTime)>();
                        pool[me.Id] = (b["entries"] as JArray ?? new JArray(), DateTime.UtcNow);
                        return new JObject();
                    }
                case "pool_get":
                    lock (Gate)
                    {
                        var pools = new JArray();
                        if (Pools.TryGetValue((string)b["kind"] ?? "", out var pool))
                            foreach (var kv in pool.Where(kv => (DateTime.UtcNow - kv.Value.At).TotalSeconds < PoolSeconds))
                                pools.Add(new JObject { ["realm"] = kv.Key, ["entries"] = kv.Value.Entries });
                        return new JObject { ["pools"] = pools };
                    }
                case "name_reserve":
                case "name_check":
                case "name_release":
                case "name_moved":
                case "name_sync":
                    lock (Gate) return Name(me.Id, op, b);
                case "consent_check":
                    lock (Gate)
                    {
                        string account = (string)b["account"] ?? "";
                        bool required = _terms.Length > 0 && Registered.Contains(account)
                            && (!Accepted.TryGetValue(account, out string had) || had != _terms + "|" + _privacy);
                        return new JObject
                        {
                            ["required"] = required,
                            ["url"] = _url,
                            ["documents"] = required ? new JArray(
                                new JObject { ["document"] = "terms", ["version"] = _terms, ["changes"] = "" },
                                new JObject { ["document"] = "privacy", ["version"] = _privacy, ["changes"] = "" }) : new JArray()
                        };
                    }
                case "consent_accept":
                    lock (Gate)
                    {
                        if ((string)b["terms"] != _terms || (string)b["privacy"] != _privacy) throw new Refused("That version is no longer current.");
                        Accepted[(string)b["account"] ?? ""] = _terms + "|" + _privacy;
                        return new JObject();
                    }
                default: throw new Refused("unknown operation '" + op + "'");
            }
        }

        // ---- realms -----------------------------------------------------------------------------

        private static JObject RealmList(string account)
        {
            var list = new JArray();
            foreach (Realm r in Realms.Values)
            {
                var x = new JObject
                {
                    ["id"] = r.Id, ["name"] = r.Name, ["kind"] = "live", ["transfers"] = true,
                    ["fresh"] = r.Stats != null && (DateTime.UtcNow - r.StatsAt).TotalMinutes < FreshMinutes
                };
                // The population measure is the realm's stored characters; unknown until it reports.
                if (r.Stats != null)
                {
                    x["online"] = r.Stats["online"];
                    x["measure"] = r.Stats["characters"];
                    x["accepting"] = r.Stats["accepting"];
                    x["version"] = r.Stats["version"];
                }
                list.Add(x);
            }
            bool busy = Messages.Values.Any(m => m.Type == "transfer" && (m.State == "new" || m.State == "claimed")
                                                 && (string)m.Meta?["account"] == account);
            return new JObject { ["realms"] = list, ["cooldownDays"] = 0, ["account"] = new JObject { ["waitDays"] = 0, ["busy"] = busy } };
        }

        // ---- messages ---------------------------------------------------------------------------

        /// <summary>Sends a message (from a realm, or "@hub"): it waits in the addressee's inbox.</summary>
        public static Message Post(string from, string id, string to, string type, string payload, JToken meta, bool query)
        {
            if (string.IsNullOrEmpty(id)) throw new Refused("a message needs an id");
            to = (to ?? "").ToLowerInvariant();
            if (!Realms.ContainsKey(to)) throw new Refused("no realm '" + to + "' at this hub");
            var m = new Message { Id = id, From = from, To = to, Type = type ?? "", Payload = payload ?? "", Meta = meta, Query = query };
            Messages[from + "/" + id] = m;
            Monitor.PulseAll(Gate);
            return m;
        }

        private static JObject Send(string from, JObject b)
        {
            string id = (string)b["id"] ?? "";
            bool again = Messages.TryGetValue(from + "/" + id, out Message m);
            if (!again) m = Post(from, id, (string)b["to"], (string)b["type"], (string)b["payload"], b["meta"], false);
            return new JObject { ["id"] = m.Id, ["state"] = m.State, ["again"] = again };
        }

        /// <summary>A question: held until the addressee acks it with its answer, or its timeout passes.</summary>
        private static JObject Ask(string from, JObject b)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(Math.Clamp((double?)b["timeout"] ?? 8, 1, 60));
            lock (Gate)
            {
                Message m = Post(from, (string)b["id"], (string)b["to"], (string)b["type"], (string)b["payload"], b["meta"], true);
                while ((m.State == "new" || m.State == "claimed") && DateTime.UtcNow < end) Monitor.Wait(Gate, Left(end));
                if (m.State == "new" || m.State == "claimed") m.State = "expired";
                return new JObject { ["state"] = m.State, ["result"] = m.Result };
            }
        }

        /// <summary>The realm's waiting messages of the asked types, held open up to "wait" seconds until one comes.</summary>
        private static JObject Inbox(string realm, JObject b)
        {
            var types = new HashSet<string>((b["types"] as JArray ?? new JArray()).Select(t => (string)t));
            DateTime end = DateTime.UtcNow.AddSeconds(Math.Clamp((double?)b["wait"] ?? 0, 0, 30));
            lock (Gate)
            {
                while (true)
                {
                    DateTime now = DateTime.UtcNow;
                    List<Message> due = Messages.Values.Where(m => m.To == realm && m.State == "new" && types.Contains(m.Type)
                                                                   && (now - m.HandedAt).TotalSeconds >= ResendSeconds).ToList();
                    if (due.Count > 0 || now >= end)
                    {
                        foreach (Message m in due) m.HandedAt = now;
                        return new JObject { ["items"] = new JArray(due.Select(m => (object)m.Item()).ToArray()) };
                    }
                    // Woken by a new message, or after a second to see what is due again.
                    Monitor.Wait(Gate, Left(end < now.AddSeconds(1) ? end : now.AddSeconds(1)));
                }
            }
        }

        private static Message Addressed(string to, JObject b)
        {
            if (!Messages.TryGetValue((string)b["from"] + "/" + (string)b["id"], out Message m) || m.To != to)
                throw new Refused("no such message");
            return m;
        }

        private static JObject Claim(string realm, JObject b)
        {
            Message m = Addressed(realm, b);
            if (m.State != "new" && m.State != "claimed" && m.State != "done") throw new Refused("that message was " + m.State);
            bool again = m.State != "new";
            if (!again) m.State = "claimed";
            return new JObject { ["payload"] = m.Payload, ["meta"] = m.Meta, ["again"] = again };
        }

        private static JObject Ack(string realm, JObject b)
        {
            Message m = Addressed(realm, b);
            string state = (string)b["state"] ?? "";
            if (state != "done" && state != "refused") throw new Refused("an ack is done or refused");
            if (m.State == "cancelled" || m.State == "expired") throw new Refused("that message was " + m.State);
            m.State = state;
            m.Result = (string)b["result"] ?? "";
            Monitor.PulseAll(Gate);
            return new JObject();
        }

        private static int Left(DateTime end) => Math.Max(1, (int)(end - DateTime.UtcNow).TotalMilliseconds);

        // ---- character names --------------------------------------------------------------------

        private static JObject Name(string realm, string op, JObject b)
        {
            string name = ((string)b["name"] ?? "").Trim().ToLowerInvariant(), account = (string)b["account"] ?? "";
            bool held = Names.TryGetValue(name, out var holder);
            bool free = !held || holder.Account == account;
            switch (op)
            {
                case "name_reserve":
                    if (free && name.Length > 0) Names[name] = (realm, account);
                    return new JObject { ["ok"] = free && name.Length > 0 };
                case "name_check":
                    return new JObject { ["free"] = free };
                case "name_release":
                    if (held && holder.Realm == realm) Names.Remove(name);
                    return new JObject();
                case "name_moved":
                    string old = ((string)b["old"] ?? "").Trim().ToLowerInvariant();
                    if (Names.TryGetValue(old, out var was) && was.Realm == realm) Names.Remove(old);
                    if (free) Names[name] = (realm, account);
                    return new JObject { ["ok"] = free };
                default:
                    int clashes = 0;
                    var listed = new HashSet<string>();
                    foreach (JObject n in (b["names"] as JArray ?? new JArray()).OfType<JObject>())
                    {
                        string key = ((string)n["name"] ?? "").Trim().ToLowerInvariant(), owner = (string)n["account"] ?? "";
                        listed.Add(key);
                        if (Names.TryGetValue(key, out var h) && h.Account != owner) clashes++;
                        else if (key.Length > 0) Names[key] = (realm, owner);
                    }
                    if ((bool?)b["full"] == true)
                        foreach (string gone in Names.Where(kv => kv.Value.Realm == realm && !listed.Contains(kv.Key)).Select(kv => kv.Key).ToList())
                            Names.Remove(gone);
                    return new JObject { ["clashes"] = clashes };
            }
        }
    }
}
