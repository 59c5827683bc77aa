/*
 * Tracks item movements on the client and logs them on the server. On the client, a chest watch
 * plus Harmony hooks on drop, pickup and store sale turn each move into a small JObject in
 * Outgoing. ClientTick ships these in batches over one routed RPC. Tick must run every frame: it
 * registers that RPC again on each new ZRoutedRpc instance and drives the client side on any
 * non-dedicated process. On the server, Receive validates and rate-limits each line, stamps it,
 * appends it as JSON lines and keeps an hour per character for TakenSince; pruning, erasing and
 * Admin queries read the files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Currency;

namespace ValheimMMO.Server
{
    /// <summary>Keeps, per character, what left or entered the owner's hands:
    /// what he put in or took from chests, dropped on the ground, picked up,
    /// or sold. Clients report their own moves; the server checks each line,
    /// stamps it with its own clock and the peer's position, keeps the last
    /// hour in memory and appends everything to one file per character and
    /// account under a per-world folder in the config directory.</summary>
    [HarmonyPatch]
    public static class ItemAudit
    {
        public const string Rpc = "ValheimMMO_ItemAudit";
        /// <summary>
        /// Only reported by Admin as retentionDays; PruneOlderThan takes its own cutoff and does
        /// not read this.
        /// </summary>
        public const int Days = 90;   // retention in days

        /// <summary>
        /// Caps both sides: Send takes at most 60 queued lines per message, and Receive looks at no
        /// more than 60 tokens of any one message.
        /// </summary>
        const int MaxBatch = 60;
        /// <summary>
        /// Per character over a rolling 60 seconds of server Time.time; once 240 accepted lines sit
        /// in the window, Receive stops and drops the rest of that batch.
        /// </summary>
        const int MaxPerMinute = 240;
        const int MaxPrefab = 64;                 // sanity bound; a real prefab name is ~20
        /// <summary>
        /// Applies only to items with a max stack above 1: 9 wood are not reported but 10 are,
        /// while a single sword (max stack 1) always is.
        /// </summary>
        const int PickupStack = 10;               // stackable pickups smaller than this are not reported
        /// <summary>
        /// Queue pulls the next send to within a second, so this wait only holds back what is left
        /// after a send (more than 60 lines queued) when nothing new arrives.
        /// </summary>
        const float SendEvery = 15f;
        const long RecentSeconds = 3600L;
        const string DirPrefix = "item_audit_";

        /// <summary>
        /// The kinds Receive accepts; any other "k" value drops that line.
        /// </summary>
        static readonly string[] Kinds = { "put", "take", "drop", "pickup", "sold" };
        /// <summary>
        /// Checks item and chest prefab names, so no separator, dot or space reaches a stored line.
        /// </summary>
        static readonly Regex PrefabName = new Regex("^[A-Za-z0-9_]{1,64}$");

        /// <summary>
        /// Default fields are left out of each stored line: a null chest, zero gold, or an x or z
        /// of exactly 0. Deserializing the line restores those defaults.
        /// </summary>
        static readonly JsonSerializerSettings LineSettings = new JsonSerializerSettings
        {
            DefaultValueHandling = DefaultValueHandling.Ignore,
            NullValueHandling = NullValueHandling.Ignore,
        };
        /// <summary>
        /// No byte-order mark, so appending never writes one into the file; a BOM ahead of a line
        /// would make Parse reject it because the line would not start with '{'.
        /// </summary>
        static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);
        /// <summary>
        /// Client-side queue; Queue stops adding at 500 pending lines.
        /// </summary>
        static readonly List<JObject> Outgoing = new List<JObject>();
        /// <summary>
        /// The RPC instance the handler was registered on; a new instance after reconnecting gets
        /// the handler again.
        /// </summary>
        static ZRoutedRpc _registeredOn;
        /// <summary>
        /// Next batch send time and the pending forced save time; _saveAt of 0 means no save is
        /// pending.
        /// </summary>
        static float _nextSend, _saveAt;

        /// <summary>
        /// One stored audit entry, serialized as one JSON line with single-letter keys.
        /// </summary>
        public class Line
        {
            [JsonProperty("t")] public long T;            // unix seconds, server clock
            [JsonProperty("k")] public string K;          // put | take | drop | pickup | sold
            [JsonProperty("p")] public string P;          // prefab
            /// <summary>
            /// Item count; Receive accepts only 1 to 99999.
            /// </summary>
            [JsonProperty("n")] public int N;
            [JsonProperty("c")] public string C;          // for put/take: the chest's prefab
            [JsonProperty("v")] public long V;            // sold: gold received
            /// <summary>
            /// Taken from the sender's reference position when the batch arrives, not where the
            /// move happened, and rounded to whole metres.
            /// </summary>
            [JsonProperty("x")] public int X;             // position in the world, integer metres
            [JsonProperty("z")] public int Z;
        }

        /// <summary>
        /// Per-character server memory: accepted lines for TakenSince, and accept times for the
        /// per-minute limit.
        /// </summary>
        class Recent
        {
            public readonly List<Line> Lines = new List<Line>();
            public readonly Queue<float> Times = new Queue<float>();
        }
        /// <summary>
        /// Case-insensitive, so "Bjorn" and "bjorn" share one entry, matching the lowercased file
        /// names.
        /// </summary>
        static readonly Dictionary<string, Recent> ByName = new Dictionary<string, Recent>(StringComparer.OrdinalIgnoreCase);

        public static void Tick()
        {
            // Clearing this makes the next live instance get the handler registered.
            if (ZRoutedRpc.instance == null || ZNet.instance == null) { _registeredOn = null; return; }
            if (_registeredOn != ZRoutedRpc.instance)
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<string>(Rpc, (sender, json) =>
                {
                    // The handler exists on every process, but only the server acts on it.
                    if (ZNet.instance != null && ZNet.instance.IsServer()) Receive(sender, json);
                });
            }
            // A listen-server host also plays, so it runs the client side too.
            if (!ZNet.instance.IsDedicated()) ClientTick();
        }

        /// <summary>
        /// Drops empty prefabs, non-positive counts, and anything beyond 500 pending lines. A new
        /// line is sent within about a second. A put, take or drop also schedules a forced
        /// character save one second later.
        /// </summary>
        static void Queue(string kind, string prefab, int n, string chest = null, long value = 0)
        {
            if (string.IsNullOrEmpty(prefab) || n <= 0 || Outgoing.Count >= 500) return;
            var o = new JObject { ["k"] = kind, ["p"] = prefab, ["n"] = n };
            if (chest != null) o["c"] = chest;
            if (value > 0) o["v"] = value;
            Outgoing.Add(o);
            _nextSend = Mathf.Min(_nextSend, Time.time + 1f);
            if (kind == "put" || kind == "take" || kind == "drop") _saveAt = Time.time + 1f;
        }

        /// <summary>A sale with the gold it paid; queued like any other line.</summary>
        public static void NoteSold(string prefab, int count, long paid)
        { Queue("sold", prefab, count, null, paid); }

        static string PrefabOf(ItemDrop.ItemData item)
        { return (object)item != null && item.m_dropPrefab != null ? item.m_dropPrefab.name : null; }

        // ---- chests: a watch, not a patch -------------------------------------
        // The open container's contents are remembered when it opens and
        // diffed when it closes or another one opens; the difference is what
        // was put in or taken out.

        static Container _open;
        /// <summary>
        /// Snapshot of the open chest's contents, prefab to total count, taken when it opened.
        /// </summary>
        static Dictionary<string, int> _openHeld;

        static void ClientTick()
        {
            // Chest diffs are queued first, so a save triggered now includes them.
            WatchChest();
            // On a due save, everything pending is sent in batches of up to 60 before the
            // character is marked changed and saved. That frame then ends.
            if (_saveAt > 0f && Time.time >= _saveAt && Player.m_localPlayer != null)
            {
                _saveAt = 0f;
                while (Outgoing.Count > 0) Send();
                CharacterClient.MarkChanged(); CharacterClient.QuickSave();
                return;
            }
            // Otherwise, at most one batch is sent per due time, and only while a local player
            // exists.
            if (Outgoing.Count == 0 || Time.time < _nextSend || Player.m_localPlayer == null) return;
            Send();
        }

        static void Send()
        {
            _nextSend = Time.time + SendEvery;
            // Takes the oldest lines and then removes exactly that many, so lines queued later
            // keep their order.
            var batch = new JArray(Outgoing.Take(MaxBatch).ToArray());
            Outgoing.RemoveRange(0, batch.Count);
            ZRoutedRpc.instance.InvokeRoutedRPC(Rpc, new object[] { batch.ToString(Formatting.None) });
        }

        static void WatchChest()
        {
            var ig = InventoryGui.instance;
            // m_currentContainer is a private field read by reflection; with the inventory hidden,
            // no chest counts as open.
            var current = ig != null && InventoryGui.IsVisible()
                ? HarmonyLib.Traverse.Create(ig).Field("m_currentContainer").GetValue<Container>() : null;
            // While the same chest stays open, nothing is compared.
            if (current == _open) return;
            // When the chest closes or another one opens, the old chest's current contents are
            // compared with its opening snapshot.
            if (_open != null && _openHeld != null && _open.GetInventory() != null)
            {
                var now = Held(_open.GetInventory());
                var chest = Utils.GetPrefabName(_open.gameObject);
                // The union covers prefabs that vanished or first appeared. For example, snapshot
                // {Wood:20} against now {Wood:5, Stone:3} gives take Wood 15 and put Stone 3.
                foreach (var prefab in now.Keys.Union(_openHeld.Keys).ToList())
                {
                    var delta = (now.TryGetValue(prefab, out var nv) ? nv : 0)
                              - (_openHeld.TryGetValue(prefab, out var ov) ? ov : 0);
                    if (delta > 0) Queue("put", prefab, delta, chest);
                    else if (delta < 0) Queue("take", prefab, -delta, chest);
                }
            }
            _open = current;
            // The new snapshot, or null when nothing is open.
            _openHeld = current != null && current.GetInventory() != null
                ? Held(current.GetInventory()) : null;
        }

        /// <summary>
        /// Sums stack sizes per drop prefab; items without a drop prefab are not counted.
        /// </summary>
        static Dictionary<string, int> Held(Inventory inv)
        {
            var d = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var it in inv.GetAllItems())
            { var p = PrefabOf(it); if (p != null) d[p] = (d.TryGetValue(p, out var n) ? n : 0) + it.m_stack; }
            return d;
        }

        // ---- drops & picks ----

        static bool Mine(Humanoid h) { return h != null && h == Player.m_localPlayer; }

        /// <summary>
        /// The prefix records prefab and amount before the drop, clamped to 1..stack: asking for 50
        /// of a stack of 5 records 5, and 0 records 1. The default state (null key) makes the
        /// postfix do nothing.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "DropItem", typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int))]
        [HarmonyPrefix]
        static void Drop(Humanoid __instance, ItemDrop.ItemData item, int amount, out KeyValuePair<string, int> __state)
        {
            __state = Mine(__instance) && item != null
                ? new KeyValuePair<string, int>(PrefabOf(item), Mathf.Clamp(amount, 1, item.m_stack))
                : default;
        }
        /// <summary>
        /// Reports only when DropItem returned true.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "DropItem", typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int))]
        [HarmonyPostfix]
        static void Dropped(bool __result, KeyValuePair<string, int> __state)
        {
            // report only a confirmed drop
            if (__result && __state.Key != null) Queue("drop", __state.Key, __state.Value);
        }

        /// <summary>
        /// The prefix records before the pickup; items below the stack threshold and other
        /// characters' pickups leave a null key.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "Pickup")]
        [HarmonyPrefix]
        static void Pickup(Humanoid __instance, GameObject go, out KeyValuePair<string, int> __state)
        {
            __state = default;
            if (!Mine(__instance) || go == null) return;
            var drop = go.GetComponent<ItemDrop>();
            var item = drop != null ? drop.m_itemData : null;
            // Non-stackable items pass the threshold whatever their count.
            if (item == null || (item.m_shared.m_maxStackSize > 1 && item.m_stack < PickupStack)) return;
            // prefab + stack BEFORE the pick: Pickup consumes the drop
            __state = new KeyValuePair<string, int>(Utils.GetPrefabName(go), item.m_stack);
        }
        [HarmonyPatch(typeof(Humanoid), "Pickup")]
        [HarmonyPostfix]
        static void PickedUp(bool __result, KeyValuePair<string, int> __state)
        {
            // Reports only a pickup that returned true.
            if (__result && __state.Key != null) Queue("pickup", __state.Key, __state.Value);
        }

        // ---- sold at the store ----

        [HarmonyPatch(typeof(StoreGui), "SellItem")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        static void Sell(StoreGui __instance, out KeyValuePair<string, long> __state)
        {
            // Last priority runs this after other prefixes, so the gold read is the wallet just
            // before SellItem itself.
            __state = default;
            var me = Player.m_localPlayer;
            if (me == null) return;
            // GetSellableItem is private and is called by reflection. The state packs
            // "prefab|stack" in the key and the gold balance in the value.
            var item = HarmonyLib.Traverse.Create(__instance).Method("GetSellableItem").GetValue<ItemDrop.ItemData>();
            // prefab, stack and wallet BEFORE the sell
            if (item != null) __state = new KeyValuePair<string, long>(PrefabOf(item) + "|" + item.m_stack, Gold.Get(me));
        }
        [HarmonyPatch(typeof(StoreGui), "SellItem")]
        [HarmonyPostfix]
        static void Sold(KeyValuePair<string, long> __state)
        {
            var me = Player.m_localPlayer;
            if (me == null || __state.Key == null) return;
            // The sale price is the wallet difference: 100 gold before and 145 after gives 45. No
            // gain means no line.
            var paid = Gold.Get(me) - __state.Value;
            if (paid <= 0) return;
            // A null drop prefab makes the key "|5"; its empty prefab is then dropped by Queue. An
            // unparsable stack falls back to 1.
            Queue("sold", __state.Key.Split('|')[0], int.TryParse(__state.Key.Split('|')[1], out var n) ? n : 1,
                null, paid);
        }

        // ---- the wire ---------------------------------------------------------

        static void Receive(long sender, string json)
        {
            // The sender must map to both a character and an account. Over 32768 characters, or
            // JSON that fails to parse, discards the whole message.
            var name = CharacterServer.CharacterOf(sender);
            var account = CharacterServer.AccountOf(sender);
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(account) || json == null || json.Length > 32768) return;
            JArray lines;
            try { lines = JArray.Parse(json); }
            catch (JsonException) { return; }

            var peer = ZNet.instance.GetPeer(sender);
            // Zero when the peer is no longer known, so the line gets x and z of 0.
            var pos = peer != null ? peer.GetRefPos() : Vector3.zero;
            if (!ByName.TryGetValue(name, out var recent)) ByName[name] = recent = new Recent();
            // One server timestamp for every line in the batch.
            var now = Now;
            var sb = new StringBuilder();
            foreach (var tok in lines.Take(MaxBatch))
            {
                while (recent.Times.Count > 0 && Time.time - recent.Times.Peek() > 60f) recent.Times.Dequeue();
                // Break, not continue: once the minute's quota is full, the rest of the batch is
                // lost.
                if (recent.Times.Count >= MaxPerMinute) break;
                // Non-object tokens are skipped without counting toward the quota.
                if (!(tok is JObject o)) continue;
                string k, p; int n; long v;
                try
                {
                    // A field of the wrong JSON type throws on the cast; those exceptions skip
                    // just that line.
                    k = (string)o["k"]; p = (string)o["p"]; n = (int?)o["n"] ?? 0;
                    v = k == "sold" ? ((long?)o["v"] ?? 0L) : 0L;
                }
                catch (Exception e) when (e is FormatException || e is OverflowException || e is ArgumentException) { continue; }
                // Checks the kind, prefab format and a count of 1..99999. With a world loaded,
                // prefabs ObjectDB does not know are also skipped.
                if (Array.IndexOf(Kinds, k) < 0 || p == null || !PrefabName.IsMatch(p)
                    || n < 1 || n > 99999) continue;
                // unknown item prefabs are not logged
                if (ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(p) == null) continue;
                // A chest name failing the prefab check is stored as null, not as the raw text.
                var c = (string)o["c"];
                // Gold counts only for sales and is clamped to 0..100,000,000.
                var line = new Line
                {
                    T = now, K = k, P = p, N = n,
                    X = Mathf.RoundToInt(pos.x), Z = Mathf.RoundToInt(pos.z),
                    C = c != null && PrefabName.IsMatch(c) ? c : null,
                    V = k == "sold" ? Math.Max(0L, Math.Min(v, 100000000L)) : 0L,
                };
                // Only accepted lines count toward the per-minute limit.
                recent.Times.Enqueue(Time.time);
                recent.Lines.Add(line);
                // JSON Lines: one serialized Line per newline.
                sb.Append(JsonConvert.SerializeObject(line, LineSettings)).Append('\n');
            }
            // only the last hour stays in memory
            recent.Lines.RemoveAll(l => now - l.T > RecentSeconds);
            // Memory is trimmed even when nothing was accepted; the file is touched only if
            // something was.
            if (sb.Length == 0) return;
            // Null without a world name or with an empty account; such lines stay only in memory.
            var path = PathFor(name, account);
            if (path == null) return;
            // The world folder is created on demand; IOException is logged and the batch is not
            // written.
            try { Directory.CreateDirectory(Path.GetDirectoryName(path)); File.AppendAllText(path, sb.ToString(), Utf8); }
            catch (IOException e) { Plugin.Log.LogWarning("Item log: " + e.Message); }
        }

        /// <summary>How many of a prefab this character took from chests or
        /// picked up since a moment, from the in-memory last hour.</summary>
        public static int TakenSince(string name, string prefab, long since)
        {
            // Sums counts of take and pickup lines with T at or after since, matching the prefab
            // exactly (ordinal). An unknown name gives 0. Memory is trimmed to an hour only when
            // that character's next batch arrives.
            return name != null && ByName.TryGetValue(name, out var recent)
                ? recent.Lines.Where(l => l.T >= since && l.P == prefab
                    && (l.K == "take" || l.K == "pickup")).Sum(l => l.N)
                : 0;
        }

        // ---- storage ----------------------------------------------------------

        static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        static string Root => Path.Combine(Paths.ConfigPath, "ValheimMMO");
        /// <summary>The audit folder of the running world, under the config folder.</summary>
        static string WorldDir()
        {
            // Without a running world, there is no folder. Characters outside letters, digits, '_'
            // and '-' become '_'.
            var world = ZNet.instance != null ? ZNet.instance.GetWorldName() : null;
            return !string.IsNullOrEmpty(world)
                ? Path.Combine(Root, DirPrefix + Regex.Replace(world, "[^A-Za-z0-9_\\-]", "_")) : null;
        }

        /// <summary>
        /// Every character outside letters, digits and '_' becomes '_': "a.b-c" gives "a_b_c".
        /// </summary>
        static string SafeAccount(string account)
        { return Regex.Replace(account ?? "", "[^0-9A-Za-z_]", "_"); }
        /// <summary>
        /// File name: the character name lowercased, a dot, the sanitized account, then ".jsonl".
        /// </summary>
        static string PathFor(string name, string account)
        {
            var dir = WorldDir();
            return dir != null && !string.IsNullOrEmpty(account)
                ? Path.Combine(dir, name.ToLowerInvariant() + "." + SafeAccount(account) + ".jsonl") : null;
        }

        /// <summary>Every audit file of every world.</summary>
        static IEnumerable<string> AllFiles()
        {
            // Searches every world folder; a missing root gives an empty list.
            if (!Directory.Exists(Root)) return new string[0];
            return Directory.GetDirectories(Root, DirPrefix + "*").SelectMany(d => Directory.GetFiles(d, "*.jsonl"));
        }

        /// <summary>
        /// Null for blank lines, lines not starting with '{', or invalid JSON.
        /// </summary>
        static Line Parse(string s)
        {
            if (string.IsNullOrEmpty(s) || s[0] != '{') return null;
            try { return JsonConvert.DeserializeObject<Line>(s); }
            catch (JsonException) { return null; }
        }

        /// <summary>Deletes the lines older than the cutoff from every audit file; returns how many were removed.</summary>
        public static int PruneOlderThan(DateTime cutoffUtc)
        {
            // A DateTime whose Kind is Local or Unspecified is read as local time by
            // DateTimeOffset, so the cutoff expects a UTC value.
            var cutoff = new DateTimeOffset(cutoffUtc).ToUnixTimeSeconds();
            var removed = 0;
            foreach (var path in AllFiles().ToList())
            {
                var lines = File.ReadAllLines(path, Utf8);
                // Lines that fail to parse are dropped too and counted as removed.
                var keep = lines.Where(l => { var line = Parse(l); return line != null && line.T >= cutoff; }).ToArray();
                // A file with nothing to remove is left untouched.
                if (keep.Length == lines.Length) continue;
                removed += lines.Length - keep.Length;
                // deleted outright when everything in it is past retention
                if (keep.Length == 0) File.Delete(path);
                else File.WriteAllText(path, string.Join("\n", keep) + "\n", Utf8);
            }
            return removed;
        }

        /// <summary>Deletes every audit file of an account; returns how many were deleted.</summary>
        public static int EraseAccount(string account)
        {
            // An empty account erases nothing.
            if (string.IsNullOrEmpty(account)) return 0;
            var suffix = "." + SafeAccount(account) + ".jsonl";
            var removed = 0;
            // Matches the account suffix in every world, so files of all that account's characters
            // go.
            foreach (var path in AllFiles().Where(f => f.EndsWith(suffix, StringComparison.Ordinal)).ToList())
            {
                File.Delete(path);
                removed++;
            }
            return removed;
        }

        /// <summary>Admin query: a character's lines in this world, newest first.</summary>
        public static object Admin(string name, int limit, int days, string kind)
        {
            // Throws if no world is running, since the folder depends on the world name.
            var dir = WorldDir() ?? throw new InvalidOperationException("no world running");
            // At least one day: days 0 looks back 86400 seconds.
            var cutoff = Now - Math.Max(1, days) * 86400L;
            var byOldest = new List<Line>();
            if (Directory.Exists(dir))
                foreach (var path in Directory.GetFiles(dir, name.ToLowerInvariant() + ".*.jsonl"))
                    foreach (var line in File.ReadAllLines(path, Utf8))
                    {
                        var l = Parse(line);
                        if (l == null || l.T < cutoff) continue;
                        if (!string.IsNullOrEmpty(kind) && l.K != kind) continue;
                        byOldest.Add(l);
                    }
            // Newest first. total counts every match before the limit, which is clamped to
            // 1..5000.
            var newest = byOldest.OrderByDescending(l => l.T).ToList();
            return new
            {
                name,
                days,
                total = newest.Count,
                retentionDays = Days,
                lines = newest.Take(Mathf.Clamp(limit, 1, 5000))
                    .Select(l => new { t = l.T, k = l.K, p = l.P, n = l.N, c = l.C, v = l.V, x = l.X, z = l.Z }).ToArray(),
            };
        }

        // ---- test hooks -------------------------------------------------------

        public static int TestQueued => Outgoing.Count;
        public static void TestFlush() { _nextSend = 0; }
    }
}
