using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.Core;

namespace ValheimMMO.Currency
{
    /// <summary>
    /// Per-creature coin settings: the built-in data file plus a server override file. When a
    /// killed creature's drop roll hits, one item from its generated drop list is turned into
    /// copper. The server checks the claim, credits it and tells the killer.
    /// </summary>
    [HarmonyPatch]
    public static class CreatureCoins
    {
        public const string SyncRpc = "ValheimMMO_CoinsSync";
        public const string NoteRpc = "ValheimMMO_CoinsNote";
        public const string DropRpc = "ValheimMMO_CoinDrop";      // server -> killer: here is your coin share
        public const string DropReqRpc = "ValheimMMO_CoinDropReq"; // killer -> server: that pile just hit me

        public static Db Base = new Db();
        public static Db Override = new Db();
        private static readonly Dictionary<string, Effective> Cache = new Dictionary<string, Effective>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<long> Synced = new HashSet<long>();

        // The dying creature's ZDO -> the killer's peer, set in OnDeath and taken by the drop list patch.
        private static readonly Dictionary<ZDOID, long> Pending = new Dictionary<ZDOID, long>();

        public class Entry
        {
            [JsonProperty("coinFactor")] public float? CoinFactor;
            [JsonProperty("coinDropChance")] public float? CoinDropChance;
            [JsonProperty("coinDropValue")] public float? CoinDropValue;
            [JsonProperty("coinDropCopper")] public long? CoinDropCopper;
        }
        public class Db
        {
            [JsonProperty("creatures")] public Dictionary<string, Entry> Creatures =
                new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        }

        public static string OverridePath => System.IO.Path.Combine(
            System.IO.Path.Combine(Paths.ConfigPath, "ValheimMMO"), "creature_coins.json");

        /// <summary>
        /// One place that decides whether a row is allowed, for the admin command and for the file.
        /// Null if the row is fine, else why not.
        /// </summary>
        public static string ProblemOf(string prefab, Entry e)
        {
            if (string.IsNullOrWhiteSpace(prefab) || prefab.Length > 64) return "bad creature name";
            if (e == null) return prefab + ": empty entry";
            if (e.CoinFactor.HasValue && !(e.CoinFactor.Value >= 0f && e.CoinFactor.Value <= MaxFactor))
                return $"{prefab}: coinFactor must be 0-{MaxFactor}";
            if (e.CoinDropChance.HasValue && !(e.CoinDropChance.Value >= 0f && e.CoinDropChance.Value <= 1f))
                return prefab + ": coinDropChance must be 0-1";
            if (e.CoinDropValue.HasValue && !(e.CoinDropValue.Value >= 0f && e.CoinDropValue.Value <= MaxValue))
                return $"{prefab}: coinDropValue must be 0-{MaxValue}";
            // a coin drop trusts a number from a creature row; an absurd one would mint absurdly.
            if (e.CoinDropCopper.HasValue && (e.CoinDropCopper.Value < 0 || e.CoinDropCopper.Value > MaxCopper))
                return $"{prefab}: coinDropCopper must be 0-{MaxCopper}";
            return null;
        }

        /// <summary>
        /// Reads a coin file, keeping only the rows ProblemOf accepts and reporting the rest in problems.
        /// </summary>
        public static Db Parse(string json, bool requireDefault, List<string> problems)
        {
            Db raw;
            try { raw = string.IsNullOrWhiteSpace(json) ? new Db() : JsonConvert.DeserializeObject<Db>(json) ?? new Db(); }
            catch (Exception ex) { problems.Add("unreadable: " + ex.Message); raw = new Db(); }
            var db = new Db();
            foreach (var kv in raw.Creatures)
            {
                string bad = ProblemOf(kv.Key, kv.Value);
                if (bad != null) problems.Add(bad);
                else db.Creatures[kv.Key] = kv.Value;
            }
            if (requireDefault && !db.Creatures.ContainsKey("*"))
            {
                problems.Add("no '*' default entry");
                db.Creatures["*"] = new Entry { CoinFactor = 1f, CoinDropChance = 0f, CoinDropValue = 1f, CoinDropCopper = 0 };
            }
            return db;
        }

        public static void Load(string path)
        {
            var problems = new List<string>();
            Base = Parse(DataFiles.Text(path), true, problems);
            foreach (var p in problems) Plugin.Log.LogError("Creature coins: " + p);
            LoadOverride();
            Plugin.Log.LogInfo($"Creature coins: {Base.Creatures.Count} built-in entries, {Override.Creatures.Count} overrides");
        }

        public static void LoadOverride()
        {
            var problems = new List<string>();
            try
            {
                Override = System.IO.File.Exists(OverridePath)
                    ? Parse(System.IO.File.ReadAllText(OverridePath), false, problems)
                    : new Db();
            }
            catch (Exception ex) { problems.Add(ex.Message); Override = new Db(); }
            foreach (var p in problems) Plugin.Log.LogError("Creature coins override: " + p);
            Cache.Clear();
        }

        private static Entry Get(Db db, string key)
        {
            return key != null && db.Creatures.TryGetValue(key, out var e) ? e : null;
        }

        public struct Effective { public float Factor, Chance, Value; public long Copper; }

        /// <summary>Override entry beats built-in entry beats the override "*" beats the built-in "*".</summary>
        public static Effective Lookup(string prefab)
        {
            prefab = prefab ?? "";
            if (Cache.TryGetValue(prefab, out var cached)) return cached;
            Entry[] chain = { Get(Override, prefab), Get(Base, prefab), Get(Override, "*"), Get(Base, "*") };
            var e = new Effective { Factor = 1f, Chance = 0f, Value = 1f, Copper = 0 };
            foreach (var c in chain.Reverse())
            {
                if (c == null) continue;
                if (c.CoinFactor.HasValue) e.Factor = c.CoinFactor.Value;
                if (c.CoinDropChance.HasValue) e.Chance = c.CoinDropChance.Value;
                if (c.CoinDropValue.HasValue) e.Value = c.CoinDropValue.Value;
                if (c.CoinDropCopper.HasValue) e.Copper = c.CoinDropCopper.Value;
            }
            return Cache[prefab] = e;
        }

        public static float KillFactor(string prefab) => Lookup(prefab).Factor;
        public static float DropChance(string prefab) => Mathf.Min(1f, Lookup(prefab).Chance);

        public static string LastCoinNote = "";

        /// <summary>
        /// [server] Change or reset one creature's override and save it.
        /// Null on success, else why nothing was saved.
        /// </summary>
        public static string Set(string prefab, float? factor, float? chance, float? value, long? copper, bool reset = false)
        {
            if (reset) Override.Creatures.Remove(prefab);
            else
            {
                var e = Get(Override, prefab) ?? new Entry();
                e = new Entry
                {
                    CoinFactor = factor ?? e.CoinFactor,
                    CoinDropChance = chance ?? e.CoinDropChance,
                    CoinDropValue = value ?? e.CoinDropValue,
                    CoinDropCopper = copper ?? e.CoinDropCopper
                };
                var problem = ProblemOf(prefab, e);
                if (problem != null) return problem;
                Override.Creatures[prefab] = e;
            }
            Cache.Clear();
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(OverridePath));
            AtomicFile.WriteAllText(OverridePath, JsonConvert.SerializeObject(Override, Formatting.Indented,
                new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }));
            Changed();
            return null;
        }

        /// <summary>Every name that has an effective value — built-in entry, override and the "*" default.</summary>
        public static System.Collections.Generic.List<object> Table()
        {
            var list = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(
                System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Concat(Base.Creatures.Keys, Override.Creatures.Keys)
                    .Concat(new[] { "*" }).Distinct(StringComparer.OrdinalIgnoreCase),
                n => n == "*" ? "" : n, StringComparer.OrdinalIgnoreCase),
                n => { var e = Lookup(n); return (object)new { prefab = n, factor = e.Factor, chance = e.Chance, value = e.Value, copper = e.Copper, set = Override.Creatures.ContainsKey(n) }; }));
            return list;
        }

        public static void Changed() => _changed = true;
        private static bool _changed;
        private static ZRoutedRpc _registeredOn;
        private static float _nextSync;

        public static string PayloadJson() => JsonConvert.SerializeObject(new Payload
        {
            O = Override,
            Rm = EconomyGovernor.AppliedRepair,
            Cut = EconomyGovernor.AppliedCut,
            Dm = EconomyGovernor.AppliedDrop
        }, Formatting.None, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

        // [client] Leaves the built-in defaults alone.
        public static void ApplyPayload(string json)
        {
            try
            {
                var p = JsonConvert.DeserializeObject<Payload>(json) ?? new Payload();
                // Every accepted value goes through the same rules the command and the file use —
                // the payload arrives over RPC unscreened.
                var db = new Db();
                foreach (var kv in p.O.Creatures)
                    if (ProblemOf(kv.Key, kv.Value) == null) db.Creatures[kv.Key] = kv.Value;
                Override = db;
                EconomyGovernor.AppliedRepair = float.IsNaN(p.Rm) || p.Rm <= 0f ? 0f : Mathf.Clamp(p.Rm, 0.1f, 5f);
                EconomyGovernor.AppliedCut = p.Cut < 0 ? -1 : Mathf.Clamp(p.Cut, 0, 20);
                EconomyGovernor.AppliedDrop = float.IsNaN(p.Dm) || p.Dm <= 0f ? 0f : Mathf.Clamp(p.Dm, 0.3f, 2f);
                Cache.Clear();
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Creature coins: unreadable sync: " + ex.Message); }
        }

        public static void Tick()
        {
            if (ZNet.instance == null || ZRoutedRpc.instance == null)
            {
                // a quit to menu and back is a new server; what was read from the last one
                // must not ride into the next one.
                if (ZNet.instance == null) { Synced.Clear(); Pending.Clear(); Noted.Clear(); _registeredOn = null; }
                return;
            }
            if (_registeredOn != ZRoutedRpc.instance)
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<string>(SyncRpc, (sender, json) =>
                {
                    if (!ZNet.instance.IsServer()) ApplyPayload(json); // client-only
                });
                _registeredOn.Register<long, string, ZDOID>(NoteRpc, RPC_Note);
                _registeredOn.Register<ZPackage>(DropRpc, RPC_Drop);
                _registeredOn.Register<ZPackage>(DropReqRpc, RPC_DropReq);
            }
            EconomyGovernor.TickNote();
            EconomyTelemetry.Tick();
            if (!ZNet.instance.IsServer()) return;
            EconomyGovernor.Tick();
            if (Time.time < _nextSync) return;
            _nextSync = Time.time + 2f;
            if (_changed) { _changed = false; Synced.Clear(); }
            var peers = ZNet.instance.GetPeers();
            Synced.RemoveWhere(id => !peers.Any(p => p.m_uid == id));
            foreach (var peer in peers)
                if (peer.IsReady() && !Synced.Contains(peer.m_uid))
                {
                    ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, SyncRpc, PayloadJson());
                    Synced.Add(peer.m_uid);
                }
        }

        /// <summary>
        /// Rolls the creature's coin chance and, on a hit, remembers who killed it so the drop
        /// list generated for this death can pay that peer.
        /// </summary>
        public static void OnDeath(Character victim, string prefab, long killerPeer)
        {
            var chance = DropChance(prefab);
            if (chance <= 0f || UnityEngine.Random.value >= chance) return;
            var znv = victim.GetComponent<ZNetView>();
            if (znv == null || !znv.IsValid()) return;
            if (Pending.Count > 200) Pending.Clear(); // a forgotten one, not a small active one
            Pending[znv.GetZDO().m_uid] = killerPeer;
        }

        /// <summary>
        /// The copper a dropped item is worth: a pinned per-kill value if the row has one, else the
        /// item's sell price (or its base value, at least one) times the amount and the row's value factor.
        /// </summary>
        public static long WorthOf(GameObject prefab, int amount, Effective e)
        {
            // A pinned per-kill value wins over the prefab's own worth.
            if (e.Copper > 0) return e.Copper;
            var item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (item == null) return 0;
            var data = item.m_itemData;
            long perItem = 0;
            try { perItem = ValheimMMO.Loot.LootRoller.SellPrice(data) / Math.Max(1, data.m_stack); }
            catch (Exception) { }
            if (perItem <= 0) perItem = Math.Max(1, data.m_shared.m_value);
            return Math.Max(1, (long)Math.Round(perItem * Math.Max(1, amount) * e.Value));
        }

        /// <summary>
        /// Takes one item out of what vanilla just generated for a pending death and pays its worth
        /// in copper: directly when the killer is this game, through ServerDrop on the server, or by
        /// asking the server otherwise.
        /// </summary>
        [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void CharacterDrop_GenerateDropList(
            CharacterDrop __instance,
            List<KeyValuePair<GameObject, int>> __result)
        {
            if (Pending.Count == 0 || __result == null) return;
            var znv = __instance.GetComponent<ZNetView>();
            if (znv == null || !znv.IsValid() || !Pending.TryGetValue(znv.GetZDO().m_uid, out var killer)) return;
            Pending.Remove(znv.GetZDO().m_uid); // one generation per death
            var pool = Enumerable.Range(0, __result.Count)
                .Where(i => __result[i].Key != null && __result[i].Key.GetComponent<ItemDrop>() != null)
                .ToList();
            if (pool.Count == 0) return;
            var prefab = Utils.GetPrefabName(__instance.gameObject);
            var pile = pool[UnityEngine.Random.Range(0, pool.Count)];
            var copper = WorthOf(__result[pile].Key, __result[pile].Value, Lookup(prefab));
            if (copper <= 0) return;
            copper = Math.Max(1, (long)Math.Round(copper * EconomyGovernor.EffectiveDropMult));
            __result.RemoveAt(pile);
            if (killer == 0 || killer == ZNet.GetUID()) { Pay(copper, prefab, false, znv.GetZDO().m_uid); return; }
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                ServerDrop(ZNet.GetUID(), killer, copper, prefab, znv.GetZDO().GetPosition());
                return;
            }
            var reqPkg = new ZPackage();
            reqPkg.Write(killer);
            reqPkg.Write(copper);
            reqPkg.Write(prefab ?? "");
            reqPkg.Write(znv.GetZDO().GetPosition());
            ZRoutedRpc.instance?.InvokeRoutedRPC(ZNet.instance?.GetServerPeer()?.m_uid ?? 0, DropReqRpc, reqPkg);
        }

        private static void RPC_Drop(long sender, ZPackage pkg)
        {
            if (!ValheimMMO.Server.RpcGuard.FromServer(sender)) return;
            var copper = pkg.ReadLong();
            var prefab = pkg.ReadString();
            // A flag appended to the existing package rather than a new RPC name, so a sender
            // without it keeps working.
            var booked = pkg.GetPos() < pkg.Size() && pkg.ReadBool();
            Pay(copper, prefab, booked);
        }

        /// <summary>
        /// [server] A kill's roll asking to be paid. A short package throws on read, so the read is defended.
        /// </summary>
        private static void RPC_DropReq(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            long killer, copper;
            string prefab;
            Vector3 at;
            try
            {
                killer = pkg.ReadLong(); copper = pkg.ReadLong(); prefab = pkg.ReadString();
                at = pkg.ReadVector3();
            }
            catch (Exception) { DropsRefused++; return; }
            ServerDrop(sender, killer, copper, prefab, at);
        }

        /// <summary>
        /// [server] Check the claim, book it, and only then tell the killer.
        /// Returns null if paid; otherwise why not.
        /// </summary>
        public static string ServerDrop(long from, long killer, long copper, string prefab, Vector3 at)
        {
            string why = DropProblem(from, killer, copper, prefab, at);
            if (why != null)
            {
                DropsRefused++;
                if (ValheimMMO.Server.RpcGuard.Refuse(DropReqRpc, from, why)) return why;
            }
            DropsGiven++;
            bool booked = NoteGold(killer, copper, prefab);
            if (killer == ZNet.GetUID()) { Pay(copper, prefab, booked); return null; } // no RPC goes to yourself
            var pkg = new ZPackage();
            pkg.Write(copper);
            pkg.Write(prefab);
            pkg.Write(booked);
            ZRoutedRpc.instance?.InvokeRoutedRPC(killer, DropRpc, pkg);
            return null;
        }

        /// <summary>
        /// The bound on a creature's value, the distance of the killer and of the reporting game
        /// from the creature, and a per-killer rate. Null if the claim passes.
        /// </summary>
        private static string DropProblem(long from, long killer, long copper, string prefab, Vector3 at)
        {
            if (string.IsNullOrEmpty(prefab) || prefab.Length > 64) return "no creature";
            if (copper <= 0 || copper > NoteCeiling(prefab))
                return $"{copper} copper is more than {prefab} drops";
            if (killer == 0 || killer == from) return "no other killer";
            var killerPeer = ZNet.instance.GetPeer(killer);
            if (killer != ZNet.GetUID())
            {
                if (killerPeer == null || !killerPeer.IsReady()) return "the killer is not online";
            }
            var killerAt = killerPeer != null ? killerPeer.GetRefPos() : (Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : at);
            if (Vector3.Distance(killerAt, at) > DropReach) return "the killer is far from the creature";
            if (from != ZNet.GetUID())
            {
                var reporter = ZNet.instance.GetPeer(from);
                if (reporter == null || !(Vector3.Distance(reporter.GetRefPos(), at) <= DropReach))
                    return "the creature's game is far from it";
            }
            float now = Time.time;
            if (!DropTimes.TryGetValue(killer, out var times)) DropTimes[killer] = times = new Queue<float>();
            while (times.Count > 0 && now - times.Peek() > DropWindow) times.Dequeue();
            if (times.Count >= MaxDropsPerWindow) return "too many coin drops at once";
            times.Enqueue(now);
            if (DropTimes.Count > 512) DropTimes.Clear();
            return null;
        }

        /// <summary>Vanilla's Character.IsWithinDespawnRange is 150.</summary>
        private const float DropReach = 150f;

        /// <summary>Recent coin drop times, per killer.</summary>
        private static readonly Dictionary<long, Queue<float>> DropTimes = new Dictionary<long, Queue<float>>();

        /// <summary>[client] Add the coins to the local player's wallet and, unless the server
        /// already booked them, report them to the server with the creature they came from.</summary>
        public static void Pay(long copper, string prefab, bool booked = false, ZDOID creature = default)
        {
            var p = Player.m_localPlayer;
            if (p == null || copper <= 0) return;
            if (!booked) copper = Math.Max(1, (long)Math.Round(copper * Progression.SpawnerFatigue.LastFactor));
            Gold.Add(p, copper, true);
            EconomyTelemetry.Count("coinDrop", copper, null);
            if (booked) return;
            if (ZNet.instance != null && !ZNet.instance.IsServer() && ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(ZNet.instance.GetServerPeer()?.m_uid ?? 0, NoteRpc, copper, prefab, creature);
            else
                NoteGold(ZNet.GetUID(), copper, prefab);
        }

        public const long MaxCopper = 1000000;
        public const float MaxFactor = 100f;
        public const float MaxValue = 100f;

        /// <summary>Last coin note time, per peer.</summary>
        private static readonly Dictionary<long, float> LastNote = new Dictionary<long, float>();

        /// <summary>
        /// The most one drop of this creature may count for: nothing if it has no drop chance,
        /// 50,000 if it has no pinned value, else the pinned value times the governor's largest
        /// drop multiplier.
        /// </summary>
        public static long NoteCeiling(string prefab)
        {
            var e = Lookup(prefab);
            if (e.Chance <= 0f) return 0;
            return e.Copper <= 0 ? 50000 : (long)Math.Ceiling(e.Copper * (double)EconomyGovernor.MaxDropMult);
        }

        /// <summary>Creatures a note was taken for: one note per creature.</summary>
        private static readonly HashSet<ZDOID> Noted = new HashSet<ZDOID>();

        /// <summary>
        /// [server] A note counts only for a creature of that kind that the sender's game runs, once,
        /// and only when the server sees it dead.
        /// </summary>
        private static void RPC_Note(long sender, long copper, string prefab, ZDOID creature)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            var zdo = creature.IsNone() ? null : ZDOMan.instance?.GetZDO(creature);
            if (zdo == null || zdo.GetOwner() != sender || zdo.GetPrefab() != (prefab ?? "").GetStableHashCode()) return;
            if (Noted.Count > 5000) Noted.Clear();
            if (!Noted.Add(creature)) return;
            ValheimMMO.Server.KillVerify.WhenDead(creature, "coin drop from " + prefab, () => NoteGold(sender, copper, prefab));
        }

        /// <summary>
        /// [server] Credit a coin drop to the peer's character, within the creature's ceiling and
        /// at most once per NoteInterval per peer. True if it was credited.
        /// </summary>
        public static bool NoteGold(long peerUid, long copper, string prefab)
        {
            prefab = prefab ?? "";
            if (prefab.Length > 64) return false;
            if (copper <= 0 || copper > NoteCeiling(prefab)) return false;
            if (LastNote.TryGetValue(peerUid, out var last) && Time.time - last < NoteInterval) return false;
            LastNote[peerUid] = Time.time;
            var character = ValheimMMO.Server.CharacterServer.CharacterOf(peerUid);
            if (character == null) return false;
            var peer = ZNet.instance?.GetPeer(peerUid);
            ValheimMMO.Server.CharacterServer.Credit(character, copper, 0, 0);
            LastCoinNote = $"{character}: {copper} copper from {prefab}";
            ValheimMMO.Server.AntiCheatTimeline.Note("coins", peer != null ? peer.m_socket?.GetHostName() : null,
                character, $"coin drop from {prefab}: +{copper} copper (credited)", null, null);
            return true;
        }
        private const float NoteInterval = 0.2f;
        /// <summary>The window, in seconds, for the per-killer drop rate.</summary>
        private const float DropWindow = 1f;
        private const int MaxDropsPerWindow = 10;
        public static long DropsGiven, DropsRefused;

        private class Payload
        {
            [JsonProperty("o")] public Db O = new Db();
            // The governor's applied values, for display on clients.
            [JsonProperty("rm")] public float Rm;
            [JsonProperty("cut")] public int Cut = -1;
            [JsonProperty("dm")] public float Dm;
        }
    }
}
