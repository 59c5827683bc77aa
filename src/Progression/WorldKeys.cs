/*
 * Makes progression keys belong to each character instead of the whole world, using Harmony
 * prefixes on the game's global-key reads and writes. A write of a progression key is kept off the
 * world; if it happens inside a trader, vegvisir or offering-bowl interaction, it goes on the
 * local player's unique keys instead. Reads are answered from the local player's own keys, from
 * the key lists other players publish in their ZDO every two seconds, or from every player in
 * range while a spawn update has set a position. A server sweep every ten seconds removes
 * progression keys that still reach the world and hands them to ProgressionKeys.RememberWorldKeys.
 * Which names count as progression comes from LoadNames, a scan of the scene's prefabs and names
 * learned as they are written, cached per key line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Core;

namespace ValheimMMO.Progression
{
    /// <summary>
    /// World keys (boss kills, KilledTroll, Hildir's quests) are per character instead of world wide:
    /// altars, traders, vegvisirs, spawns and events answer from the relevant player's own keys.
    /// ZoneSystem.SetGlobalKey still takes world settings and other non-progression keys.
    /// </summary>
    [HarmonyPatch]
    public static class WorldKeys
    {
        /// <summary>
        /// Server-synced switch, read only through Active together with
        /// ProgressionKeys.PerCharacterKeys.
        /// </summary>
        internal static ConfigEntry<bool> GlobalKeysOff;

        /// <summary>
        /// Routed RPC that OnCreatureDeath invokes on each remote damager, passing the creature's
        /// defeat key.
        /// </summary>
        public const string UniqueRpc = "ValheimMMO_PGUnique";
        public const string PublishedKey = "ValheimMMO.PKeys";
        /// <summary>
        /// ZDO string field where ClientTick stores the local player's keys as a comma-separated
        /// list and PublishedOf reads them back.
        /// </summary>
        private static readonly int PublishedHash = PublishedKey.GetStableHashCode();
        public const float SpawnRange = 100f;

        /// <summary>
        /// Names, lowercased when they come through NameOf, that count as progression besides the
        /// prefix and enum rules; filled by LoadNames, Scan, Learn and AddKnown. World settings are
        /// filtered out before adding.
        /// </summary>
        private static readonly HashSet<string> Known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Memo of IsProgressionKey per full key line, so "foo 1" and "foo 2" are separate entries.
        /// It is cleared whenever Known can change an earlier answer, and once it passes 4096
        /// entries.
        /// </summary>
        private static readonly Dictionary<string, bool> Cache = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        private class Published { public string Raw; public HashSet<string> Set; }
        /// <summary>
        /// Per player ZDO, the last raw published string and its parsed set, so an unchanged string
        /// is not split again on every read.
        /// </summary>
        private static readonly Dictionary<ZDOID, Published> PublishedCache = new Dictionary<ZDOID, Published>();
        private static readonly HashSet<string> NoKeys = new HashSet<string>();
        /// <summary>
        /// Names the RPC prefix has refused, trimmed from the front to about 51, so each name is
        /// logged once while it stays listed.
        /// </summary>
        public static readonly List<string> Refused = new List<string>();

        /// <summary>
        /// Scene whose prefabs Scan last read; a new ZNetScene instance causes a rescan.
        /// </summary>
        private static ZNetScene _scannedScene;
        /// <summary>
        /// Spawn context set by Enter: while true, Resolve asks whether any player within _ctxRange
        /// of _ctxPos holds the key.
        /// </summary>
        private static bool _ctx;
        private static Vector3 _ctxPos;
        private static float _ctxRange;
        private static float _nextPublish;
        /// <summary>
        /// Set of creature defeat keys, built lazily by IsDefeatKey and kept once it is non-empty.
        /// </summary>
        private static HashSet<string> _defeatKeys;
        private static float _nextSweep;
        /// <summary>
        /// Nesting counters raised by the interaction prefixes and lowered by their finalizers.
        /// _toLocalPlayer above zero sends intercepted writes to the local player; _dropAll above
        /// zero drops them.
        /// </summary>
        private static int _toLocalPlayer;
        private static int _dropAll;

        public static void Bind(ConfigFile config)
        {
            GlobalKeysOff = ServerConfig.Bind(config, "Progression", "GlobalKeysOff", true,
                "Progression never sets world-wide keys (boss kills, KilledTroll, Hildir's quests...): the world's are removed on load and " +
                "spawns, raids, traders and the rest read the relevant player's own keys (needs PerCharacterKeys). World modifiers stay global.");
        }

        /// <summary>
        /// False until Bind has run and while ProgressionKeys.PerCharacterKeys is unbound, because
        /// both entries must exist and be on.
        /// </summary>
        public static bool Active => GlobalKeysOff != null && GlobalKeysOff.Value && ProgressionKeys.PerCharacterKeys != null && ProgressionKeys.PerCharacterKeys.Value;

        /// <summary>
        /// Each token is cast to string and kept as given unless it is empty or a world setting.
        /// The cache is cleared because names that just became known may have been cached as false.
        /// </summary>
        internal static void LoadNames(JArray names)
        {
            if (names == null) return;
            foreach (JToken t in names)
            {
                string k = (string)t;
                if (!string.IsNullOrEmpty(k) && !IsWorldSetting(k)) Known.Add(k);
            }
            Cache.Clear();
        }

        /// <summary>
        /// Key lines can carry a value after a space, so only the first word is used, lowercased:
        /// "Foo 3" gives "foo". A line starting with a space keeps the whole line; null or empty
        /// gives "".
        /// </summary>
        static string NameOf(string keyLine)
        {
            if (string.IsNullOrEmpty(keyLine)) return "";
            int i = keyLine.IndexOf(' ');
            return (i > 0 ? keyLine.Substring(0, i) : keyLine).ToLowerInvariant();
        }

        /// <summary>
        /// A leading digit is rejected before Enum.TryParse, which would otherwise accept numeric
        /// strings as enum values. GlobalKeys members below 41, plus the three named ones, are
        /// settings; any other member is not.
        /// </summary>
        public static bool IsWorldSetting(string keyLine)
        {
            string name = NameOf(keyLine);
            if (name.Length == 0 || char.IsDigit(name[0])) return false;
            if (!Enum.TryParse(name, true, out GlobalKeys k)) return false;
            return (int)k < 41 || k == GlobalKeys.PlayerEvents || k == GlobalKeys.OutsideBase || k == GlobalKeys.MountedRavens;
        }

        /// <summary>
        /// Rules in order: a world setting is false, any "defeated_" name is true, any other
        /// GlobalKeys member is true, and everything else depends on Known. For example,
        /// "Defeated_Foo 1" gives the name "defeated_foo", which is true by the prefix rule.
        /// </summary>
        public static bool IsProgressionKey(string keyLine)
        {
            if (string.IsNullOrEmpty(keyLine)) return false;
            // Scan runs first so prefab-derived names are in Known before anything is cached.
            Scan();
            if (Cache.TryGetValue(keyLine, out bool v)) return v;
            string name = NameOf(keyLine);
            bool r;
            if (IsWorldSetting(name)) r = false;
            else if (name.StartsWith("defeated_", StringComparison.Ordinal)) r = true; // any creature kill
            else if (!char.IsDigit(name[0]) && Enum.TryParse(name, true, out GlobalKeys _)) r = true;
            else r = Known.Contains(name);
            if (Cache.Count > 4096) Cache.Clear();
            Cache[keyLine] = r;
            return r;
        }

        /// <summary>
        /// Once per ZNetScene instance, collects every key that prefabs set or require: character
        /// defeat keys, trader use-items and items, vegvisirs, offering bowls and boss stones,
        /// searching inactive children too.
        /// </summary>
        static void Scan()
        {
            if (ZNetScene.instance == null || _scannedScene == ZNetScene.instance) return;
            _scannedScene = ZNetScene.instance;
            int before = Known.Count;
            foreach (GameObject p in ZNetScene.instance.m_prefabs)
            {
                if (p == null) continue;
                var ch = p.GetComponent<Character>();
                if (ch != null) AddKnown(ch.m_defeatSetGlobalKey);
                var tr = p.GetComponentInChildren<Trader>(true);
                if (tr != null)
                {
                    if (tr.m_useItems != null) foreach (Trader.TraderUseItem u in tr.m_useItems) AddKnown(u?.m_setsGlobalKey);
                    if (tr.m_items != null) foreach (Trader.TradeItem it in tr.m_items) AddKnown(it?.m_requiredGlobalKey);
                }
                var vg = p.GetComponentInChildren<Vegvisir>(true);
                if (vg != null) AddKnown(vg.m_setsGlobalKey);
                var ob = p.GetComponentInChildren<OfferingBowl>(true);
                if (ob != null) AddKnown(ob.m_setGlobalKey);
                var bs = p.GetComponentInChildren<BossStone>(true);
                if (bs != null) AddKnown(bs.m_setsWorldKey);
            }
            // Entries cached before the scan may now be wrong, since Known has grown.
            Cache.Clear();
            Plugin.Log.LogInfo($"World keys: {Known.Count} progression keys known ({Known.Count - before} from the game's prefabs)");
        }

        public static IEnumerable<string> KnownNames => Known;

        /// <summary>
        /// Clears the cache only when Add reports a new name, so names written again and again do
        /// not flush it.
        /// </summary>
        static void Learn(string keyLine)
        {
            string k = NameOf(keyLine);
            if (k.Length == 0 || IsWorldSetting(k) || !Known.Add(k)) return;
            Cache.Clear();
        }

        /// <summary>
        /// Unlike Learn it leaves Cache alone; Scan clears it once after its loop.
        /// </summary>
        internal static void AddKnown(string keyLine)
        {
            if (!string.IsNullOrEmpty(keyLine) && !IsWorldSetting(keyLine)) Known.Add(NameOf(keyLine));
        }

        // === the player's own keys ===

        public static bool HasMine(string key)
        {
            if (ProgressionKeys.IsBossKey(key)) return ProgressionKeys.HasOwnBossKey(key);
            Player lp = Player.m_localPlayer;
            return lp != null && HasUnique(lp, key);
        }

        static bool HasUnique(Player p, string key)
        {
            var keys = p.GetUniqueKeys();
            foreach (string k in keys) if (string.Equals(k, key, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Other players are checked against their published list, which holds names without values
        /// (hence NameOf) and trails their real keys by up to ClientTick's two-second period.
        /// </summary>
        public static bool HasPlayer(Player p, string key)
        {
            if (p == null) return false;
            if (p == Player.m_localPlayer) return HasMine(key);
            return PublishedOf(p).Contains(NameOf(key));
        }

        /// <summary>
        /// Only horizontal distance counts, and the range is inclusive.
        /// </summary>
        public static bool AnyNear(Vector3 pos, float range, string key)
        {
            foreach (Player p in Player.GetAllPlayers())
                if (p != null && Utils.DistanceXZ(p.transform.position, pos) <= range && HasPlayer(p, key)) return true;
            return false;
        }

        /// <summary>
        /// The spawn context wins, then the client's own keys. A server uses boss keys of online
        /// player names through ProgressionKeys.KeysOf, and otherwise any loaded player's published
        /// keys.
        /// </summary>
        public static bool Resolve(string key)
        {
            if (_ctx) return AnyNear(_ctxPos, _ctxRange, key);
            if (Player.m_localPlayer != null) return HasMine(key); // on a client: own keys only
            // on a server outside spawn ticks: boss kills of the online players, any known key on whoever's around
            if (ProgressionKeys.IsBossKey(key) && ProgressionKeys.ServerActive)
                return Social.ServerPlayers.OnlineNames().Any(n => ProgressionKeys.KeysOf(n).Contains(key, StringComparer.OrdinalIgnoreCase));
            foreach (Player p in Player.GetAllPlayers()) if (HasPlayer(p, key)) return true;
            return false;
        }

        static void Enter(Vector3 pos, float range) { _ctx = true; _ctxPos = pos; _ctxRange = range; }
        static void Leave() { _ctx = false; }

        /// <summary>
        /// The cached set is reused only while the raw string is identical. Past 256 entries the
        /// whole cache is dropped rather than trimmed.
        /// </summary>
        static HashSet<string> PublishedOf(Player p)
        {
            var nv = p.GetComponent<ZNetView>();
            ZDO z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            if (z == null) return NoKeys;
            string raw = z.GetString(PublishedHash, "");
            if (PublishedCache.TryGetValue(z.m_uid, out Published pub) && pub.Raw == raw) return pub.Set;
            if (PublishedCache.Count > 256) PublishedCache.Clear();
            var set = new HashSet<string>(raw.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries), StringComparer.OrdinalIgnoreCase);
            PublishedCache[z.m_uid] = new Published { Raw = raw, Set = set };
            return set;
        }

        /// <summary>
        /// Boss keys from ProgressionKeys.Keys plus non-boss progression unique keys, reduced to
        /// names. Duplicates are removed and the list is sorted ordinally so the same keys always
        /// give the same string.
        /// </summary>
        public static List<string> MyKeys()
        {
            var s = new List<string>();
            Player p = Player.m_localPlayer;
            if (p == null) return s;
            foreach (string k in ProgressionKeys.Keys) s.Add(k.ToLowerInvariant());
            foreach (string k in p.GetUniqueKeys())
                if (!ProgressionKeys.IsBossKey(k) && IsProgressionKey(k)) s.Add(NameOf(k));
            return s.Distinct().OrderBy(k => k, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Every two seconds the owner rewrites the published field, but only when the joined list
        /// differs, so unchanged keys cause no ZDO change. The timer advances even when the player
        /// is not the owner.
        /// </summary>
        public static void ClientTick()
        {
            Player lp = Player.m_localPlayer;
            if (lp == null || Time.time < _nextPublish || !Active) return;
            _nextPublish = Time.time + 2f;
            var nv = lp.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            string keys = string.Join(",", MyKeys().ToArray());
            if (nv.GetZDO().GetString(PublishedHash, "") != keys) nv.GetZDO().Set(PublishedHash, keys);
        }

        // defeat keys: the keys creatures set when they are killed
        internal static bool IsDefeatKey(string key)
        {
            if (_defeatKeys == null && ZNetScene.instance != null)
            {
                var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (GameObject p in ZNetScene.instance.m_prefabs)
                {
                    var ch = p != null ? p.GetComponent<Character>() : null;
                    if (ch != null && !string.IsNullOrEmpty(ch.m_defeatSetGlobalKey)) set.Add(ch.m_defeatSetGlobalKey);
                }
                if (set.Count > 0) _defeatKeys = set;
            }
            return _defeatKeys == null || _defeatKeys.Contains(key);
        }

        /// <summary>
        /// Called on the peer that dealt damage. Boss keys, settings and anything that is not a
        /// creature defeat key are ignored; the rest is learned and added once to the local player.
        /// </summary>
        internal static void OnUnique(string key)
        {
            Player lp = Player.m_localPlayer;
            if (lp == null || string.IsNullOrEmpty(key) || ProgressionKeys.IsBossKey(key) || IsWorldSetting(key)) return;
            if (!IsDefeatKey(key)) return; // only real defeats belong here
            Learn(key);
            if (!HasUnique(lp, key)) lp.AddUniqueKey(key);
        }

        /// <summary>
        /// Only the creature's ZDO owner hands out the key, so each death is sent once. Each
        /// damager from DamageLedger gets it, directly when it is this peer and by routed RPC
        /// otherwise.
        /// </summary>
        internal static void OnCreatureDeath(Character c)
        {
            if (!Active || c == null || string.IsNullOrEmpty(c.m_defeatSetGlobalKey) || ZRoutedRpc.instance == null || ZNet.instance == null) return;
            var nv = c.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            foreach (long uid in DamageLedger.Damagers(c))
            {
                if (uid == ZNet.GetUID()) OnUnique(c.m_defeatSetGlobalKey);
                else ZRoutedRpc.instance.InvokeRoutedRPC(uid, UniqueRpc, c.m_defeatSetGlobalKey);
            }
        }

        /// <summary>
        /// Runs on the server at most every ten seconds. Full key lines are matched, but names are
        /// what get remembered and removed from the world.
        /// </summary>
        public static void ServerTick()
        {
            if (!Active || ZoneSystem.instance == null || ZNet.instance == null || !ZNet.instance.IsServer() || !ProgressionKeys.ServerActive) return;
            if (Time.time < _nextSweep) return;
            _nextSweep = Time.time + 10f; // keys can come in late
            // ToList copies the matches before RemoveGlobalKey changes the world's key list.
            List<string> strays = ZoneSystem.instance.GetGlobalKeys().Where(IsProgressionKey).ToList();
            if (strays.Count == 0) return;
            ProgressionKeys.RememberWorldKeys(strays.Select(NameOf));
            foreach (string k in strays) ZoneSystem.instance.RemoveGlobalKey(NameOf(k));
            Plugin.Log.LogWarning($"World keys: removed {string.Join(", ", strays.ToArray())} from the world: progression is per player (kept in progression_<world>.json for grandfathering new characters)");
        }

        [HarmonyPatch(typeof(ZoneSystem), "RPC_SetGlobalKey")]
        [HarmonyPrefix]
        static bool ZoneSystem_RPC_SetGlobalKey(long sender, string name)
        {
            // Returning false skips the game's handler, so a progression key sent by any peer
            // never lands on the world; other keys pass through untouched.
            if (!Active || !IsProgressionKey(name)) return true;
            if (!Refused.Contains(name)) // logged once per name, not once per occurrence
            {
                if (Refused.Count > 50) Refused.RemoveAt(0);
                Refused.Add(name);
                Plugin.Log.LogInfo($"World keys: '{name}' from {sender} stays off the world (progression keys are per player)");
            }
            return false;
        }

        [HarmonyPatch(typeof(ZoneSystem), "SetGlobalKey", new Type[] { typeof(string) })]
        [HarmonyPrefix]
        static bool ZoneSystem_SetGlobalKey(string name)
        {
            // Inside an attributed interaction, any name that is not a setting is intercepted even
            // if it is not known yet. Learn then makes later reads of it per player. For example,
            // a trader setting "Foo" gives Learn("foo"), a unique key "Foo" on the local player,
            // and no world change.
            if (!Active || string.IsNullOrEmpty(name)) return true;
            bool attributed = _toLocalPlayer > 0 || _dropAll > 0;
            if (!IsProgressionKey(name) && !(attributed && !IsWorldSetting(name))) return true; // settings, events, misc: world keys
            Learn(name);
            // Boss keys are left to ProgressionKeys. A boss stone activation in progress
            // (_dropAll) drops the write entirely.
            if (_toLocalPlayer > 0 && _dropAll == 0 && !ProgressionKeys.IsBossKey(name) && Player.m_localPlayer != null && !HasUnique(Player.m_localPlayer, name))
                Player.m_localPlayer.AddUniqueKey(name);
            return false; // never the world
        }

        // attribute a key write to the player that triggered it: it lands on their keyset, not the world's
        [HarmonyPatch(typeof(Trader), "UseItem")]
        [HarmonyPrefix]
        static void Trader_UseItem_Pre() { _toLocalPlayer++; }
        /// <summary>
        /// A finalizer runs even when the method throws, so the counter always returns. Mathf.Max
        /// keeps it from going below zero.
        /// </summary>
        [HarmonyPatch(typeof(Trader), "UseItem")]
        [HarmonyFinalizer]
        static void Trader_UseItem_Fin() { _toLocalPlayer = Mathf.Max(0, _toLocalPlayer - 1); }

        [HarmonyPatch(typeof(Vegvisir), "Interact")]
        [HarmonyPrefix]
        static void Vegvisir_Interact_Pre() { _toLocalPlayer++; }
        [HarmonyPatch(typeof(Vegvisir), "Interact")]
        [HarmonyFinalizer]
        static void Vegvisir_Interact_Fin() { _toLocalPlayer = Mathf.Max(0, _toLocalPlayer - 1); }

        [HarmonyPatch(typeof(OfferingBowl), "UseItem")]
        [HarmonyPrefix]
        static void OfferingBowl_UseItem_Pre() { _toLocalPlayer++; }
        [HarmonyPatch(typeof(OfferingBowl), "UseItem")]
        [HarmonyFinalizer]
        static void OfferingBowl_UseItem_Fin() { _toLocalPlayer = Mathf.Max(0, _toLocalPlayer - 1); }

        [HarmonyPatch(typeof(OfferingBowl), "Interact")]
        [HarmonyPrefix]
        static void OfferingBowl_Interact_Pre() { _toLocalPlayer++; }
        [HarmonyPatch(typeof(OfferingBowl), "Interact")]
        [HarmonyFinalizer]
        static void OfferingBowl_Interact_Fin() { _toLocalPlayer = Mathf.Max(0, _toLocalPlayer - 1); }

        /// <summary>
        /// Key writes made while a boss stone activates are kept off the world and given to nobody.
        /// </summary>
        [HarmonyPatch(typeof(BossStone), "SetActivated")]
        [HarmonyPrefix]
        static void BossStone_SetActivated_Pre() { _dropAll++; }
        [HarmonyPatch(typeof(BossStone), "SetActivated")]
        [HarmonyFinalizer]
        static void BossStone_SetActivated_Fin() { _dropAll = Mathf.Max(0, _dropAll - 1); }

        /// <summary>
        /// The out value must be assigned before any return, so it is set to "" first; the original
        /// overwrites it when it runs. Resolved progression keys report an empty value.
        /// </summary>
        [HarmonyPatch(typeof(ZoneSystem), "GetGlobalKey", new Type[] { typeof(string), typeof(string) }, new ArgumentType[] { ArgumentType.Normal, ArgumentType.Out })]
        [HarmonyPrefix]
        static bool ZoneSystem_GetGlobalKey(string name, out string value, ref bool __result)
        {
            value = "";
            if (!Active || !IsProgressionKey(name)) return true;
            __result = Resolve(name);
            return false;
        }

        [HarmonyPatch(typeof(ZoneSystem), "GetGlobalKey", new Type[] { typeof(string) })]
        [HarmonyPrefix]
        static bool ZoneSystem_GetGlobalKey1(string name, ref bool __result)
        {
            if (!Active || !IsProgressionKey(name)) return true;
            __result = Resolve(name);
            return false;
        }

        /// <summary>
        /// During a spawn update, progression reads are answered by players within SpawnRange of
        /// this spawn system. The finalizer clears the context even if spawning throws.
        /// </summary>
        [HarmonyPatch(typeof(SpawnSystem), "UpdateSpawning")]
        [HarmonyPrefix]
        static void SpawnSystem_UpdateSpawning_Pre(SpawnSystem __instance) { Enter(__instance.transform.position, SpawnRange); }
        [HarmonyPatch(typeof(SpawnSystem), "UpdateSpawning")]
        [HarmonyFinalizer]
        static void SpawnSystem_UpdateSpawning_Fin() { Leave(); }

        /// <summary>
        /// Taken over only when the blocking or required key is a progression key. Progression keys
        /// are checked on players within SpawnRange of the spawner and other keys against the world
        /// list. The result is true when the blocking key is held or the required key is missing;
        /// an empty key never counts.
        /// </summary>
        [HarmonyPatch(typeof(CreatureSpawner), "CheckGlobalKeys")]
        [HarmonyPrefix]
        static bool CreatureSpawner_CheckGlobalKeys(CreatureSpawner __instance, ref bool __result)
        {
            if (!Active) return true;
            bool bProg = IsProgressionKey(__instance.m_blockingGlobalKey), rProg = IsProgressionKey(__instance.m_requiredGlobalKey);
            if (!bProg && !rProg) return true;
            Vector3 pos = __instance.transform.position;
            var world = ZoneSystem.instance.GetGlobalKeys();
            bool Has(string k, bool prog) => prog ? AnyNear(pos, SpawnRange, k) : world.Contains(k);
            __result = (__instance.m_blockingGlobalKey != "" && Has(__instance.m_blockingGlobalKey, bProg))
                || (__instance.m_requiredGlobalKey != "" && !Has(__instance.m_requiredGlobalKey, rProg));
            return false;
        }

        /// <summary>
        /// True when the event has no item or player-key alternatives. Only such events get their
        /// progression keys moved to the per-player check.
        /// </summary>
        static bool OnlyWorldRequirements(RandomEvent ev)
        {
            return ev.m_altRequiredKnownItems.Count == 0 && ev.m_altRequiredNotKnownItems.Count == 0
                && ev.m_altNotRequiredPlayerKeys.Count == 0 && ev.m_altRequiredPlayerKeysAny.Count == 0 && ev.m_altRequiredPlayerKeysAll.Count == 0;
        }

        static bool HasProgressionKeys(RandomEvent ev)
        {
            return ev.m_requiredGlobalKeys.Any(IsProgressionKey) || ev.m_notRequiredGlobalKeys.Any(IsProgressionKey);
        }

        [HarmonyPatch(typeof(RandEventSystem), "HaveGlobalKeys")]
        [HarmonyPrefix]
        static bool RandEventSystem_HaveGlobalKeys(RandomEvent ev, ref bool __result)
        {
            // With NoMonsters set in the world, the game's own check decides.
            if (!Active || ev == null || ZoneSystem.instance == null || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoMonsters)) return true;
            if (!OnlyWorldRequirements(ev) || !HasProgressionKeys(ev)) return true;
            // At the world level, progression requirements count as met and forbidden progression
            // keys are ignored; only world keys decide here. RandEventSystem_PlayerIsReadyForEvent
            // then checks the progression keys per player.
            __result = ev.m_requiredGlobalKeys.All(k => IsProgressionKey(k) || ZoneSystem.instance.GetGlobalKey(k))
                && !ev.m_notRequiredGlobalKeys.Any(k => !IsProgressionKey(k) && ZoneSystem.instance.GetGlobalKey(k));
            return false;
        }

        // for events with world key requirements only, the progression keys are checked on the player
        [HarmonyPatch(typeof(RandEventSystem), "PlayerIsReadyForEvent")]
        [HarmonyPostfix]
        static void RandEventSystem_PlayerIsReadyForEvent(Player player, RandomEvent ev, ref bool __result)
        {
            // Only narrows a true result. Any missing required progression key, or any held
            // forbidden one, makes it false.
            if (!__result || !Active || ev == null || player == null || !OnlyWorldRequirements(ev) || !HasProgressionKeys(ev)) return;
            foreach (string k in ev.m_requiredGlobalKeys) if (IsProgressionKey(k) && !HasPlayer(player, k)) { __result = false; return; }
            foreach (string k in ev.m_notRequiredGlobalKeys) if (IsProgressionKey(k) && HasPlayer(player, k)) { __result = false; return; }
        }

        /// <summary>
        /// Snapshot of spawn, spawner and event requirements and the current key state, for
        /// display. Spawn entries come from the zone control prefab's enabled spawners that need a
        /// key, each marked when it is a world setting. It calls IsProgressionKey, which can
        /// trigger Scan, and "mine" is empty without a local player.
        /// </summary>
        public static object DescribeRequirements()
        {
            // what the spawns and events are waiting for, and which of it is per player
            var spawns = new List<string>();
            SpawnSystem ss = ZoneSystem.instance != null && ZoneSystem.instance.m_zoneCtrlPrefab != null ? ZoneSystem.instance.m_zoneCtrlPrefab.GetComponent<SpawnSystem>() : null;
            if (ss != null)
                foreach (SpawnSystemList list in ss.m_spawnLists)
                    foreach (SpawnSystem.SpawnData d in list.m_spawners)
                        if (d.m_enabled && !string.IsNullOrEmpty(d.m_requiredGlobalKey))
                            spawns.Add($"{d.m_prefab?.name} ({d.m_biome}): {d.m_requiredGlobalKey}{(IsProgressionKey(d.m_requiredGlobalKey) ? "" : " (world setting)")}");
            var fixedSpawners = new List<string>();
            if (ZNetScene.instance != null)
                foreach (GameObject p in ZNetScene.instance.m_prefabs)
                {
                    CreatureSpawner cs = p != null ? p.GetComponent<CreatureSpawner>() : null;
                    if (cs != null && (!string.IsNullOrEmpty(cs.m_requiredGlobalKey) || !string.IsNullOrEmpty(cs.m_blockingGlobalKey)))
                        fixedSpawners.Add(p.name + ": needs '" + cs.m_requiredGlobalKey + "', blocked by '" + cs.m_blockingGlobalKey + "'");
                }
            var events = new List<string>();
            if (RandEventSystem.instance != null)
                foreach (RandomEvent ev in RandEventSystem.instance.m_events)
                    events.Add(ev.m_name + ": world [" + string.Join(",", ev.m_requiredGlobalKeys.ToArray()) + "] not [" + string.Join(",", ev.m_notRequiredGlobalKeys.ToArray())
                        + "] player any [" + string.Join(",", ev.m_altRequiredPlayerKeysAny.ToArray()) + "] all [" + string.Join(",", ev.m_altRequiredPlayerKeysAll.ToArray()) + "]" + (OnlyWorldRequirements(ev) ? " (world keys only: per player here)" : ""));
            return new
            {
                active = Active,
                known = Known.OrderBy(k => k).ToArray(),
                world_spawns = spawns.ToArray(),
                fixed_spawners = fixedSpawners.ToArray(),
                events = events.ToArray(),
                world_keys_now = ZoneSystem.instance != null ? ZoneSystem.instance.GetGlobalKeys().ToArray() : new string[0],
                refused = Refused.ToArray(),
                mine = MyKeys().ToArray()
            };
        }
    }
}
