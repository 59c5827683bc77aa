/*
 * Keeps boss-defeat keys per character instead of per world. On the server, a per-world JSON store
 * maps character names to key lists. New characters are seeded from bosses the world has down, and
 * boss-death reports are judged by player damage share, distance and level before keys are granted
 * and pushed to the player's peer as a comma-joined string. On the client, ClientTick registers
 * handlers on each new routed RPC instance and asks for the list every 10 seconds until a reply
 * arrives. OnKeys then replaces the local set and mirrors it into the player's unique keys, while
 * a prefix on AddUniqueKey refuses other local boss-key additions. The Trader prefix filters stock
 * by that set, and the second class feeds last-hit and owner-side hit data to KillCredit.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Server;
using ValheimMMO.Social;
using ValheimMMO.Stats;
using ValheimMMO.Territory;
using ValheimMMO.World;

namespace ValheimMMO.Progression
{
    /// <summary>
    /// Boss keys belong to the character: killing a boss records the key on the server under the
    /// character's own id, and Trader stock, raids and the rest follow the player
    /// instead of the world. The server decides (it has the damage ledger and the levels); clients
    /// mirror their own list into the character.
    /// GrandfatherKeys seeds a character's first login with the bosses the world already has down.
    /// </summary>
    [HarmonyPatch]
    public static class ProgressionKeys
    {
        /// <summary>
        /// These entries stay null until Bind runs; most checks below treat null as feature off,
        /// but Seed treats a null GrandfatherKeys as on, and the credit settings fall back to 80 m
        /// and 8 levels.
        /// </summary>
        internal static ConfigEntry<bool> PerCharacterKeys;
        internal static ConfigEntry<int> BossCreditMaxLevelsBelow;
        internal static ConfigEntry<float> BossCreditRange;
        internal static ConfigEntry<bool> GrandfatherKeys;
        internal static ConfigEntry<bool> PersonalRaids;
        /// <summary>
        /// Registers every setting through ServerConfig.Bind, then binds WorldKeys and
        /// ProgressionGates on the same config file.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            PerCharacterKeys = ServerConfig.Bind(config, "Progression", "PerCharacterKeys", true,
                "Boss kills are recorded per character on the server; trader stock, camp buildings and raids follow the character's own keys instead of the world's");
            BossCreditMaxLevelsBelow = ServerConfig.Bind(config, "Progression", "BossCreditMaxLevelsBelow", 8,
                "A character more than this many levels below a boss gets no key for it (carried tag-alongs)");
            BossCreditRange = ServerConfig.Bind(config, "Progression", "BossCreditRange", 80f,
                "Metres from the boss within which fighters and their party get the key");
            GrandfatherKeys = ServerConfig.Bind(config, "Progression", "GrandfatherKeys", true,
                "Characters the server sees for the first time get the keys of bosses the world has defeated that are at or below their level");
            PersonalRaids = ServerConfig.Bind(config, "Progression", "PersonalRaids", true,
                "Turn on Valheim's player-based raids (world modifier), so raids follow each player's own boss keys");
            WorldKeys.Bind(config);
            ProgressionGates.Bind(config);
        }

        // boss name → vanilla key; anything else becomes defeated_<name>
        static readonly Dictionary<string, string> BossKeys = new Dictionary<string, string>
        {
            { "$enemy_eikthyr", "defeated_eikthyr" },
            { "$enemy_gdking", "defeated_gdking" },
            { "$enemy_bonemass", "defeated_bonemass" },
            { "$enemy_dragon", "defeated_dragon" },
            { "$enemy_goblinking", "defeated_goblinking" },
            { "$enemy_seekerqueen", "defeated_queen" },
            { "$enemy_fader", "defeated_fader" }
        };

        /// <summary>True for keys that belong to a specific character: the keys of known bosses.</summary>
        static HashSet<string> _bossKeySet;
        /// <summary>
        /// The set is built lazily and case-insensitively from every BossKeys value plus the
        /// derived key of each boss in Zones.BossLevels; for a zone boss "$enemy_example" missing
        /// from the dictionary it adds "defeated_example". A null or empty key is never a boss key.
        /// </summary>
        public static bool IsBossKey(string key)
        {
            if (string.IsNullOrEmpty(key)) return false;
            if (_bossKeySet == null)
            {
                var set = new HashSet<string>(BossKeys.Values, System.StringComparer.OrdinalIgnoreCase);
                foreach (var boss in Zones.BossLevels.Keys) set.Add(KeyOfName(boss));
                _bossKeySet = set;
            }
            return _bossKeySet.Contains(key);
        }
        /// <summary>
        /// Reverse lookup: dictionary values are checked first, so "defeated_queen" maps back to
        /// "$enemy_seekerqueen" even though its derived form would differ; zone bosses are matched
        /// by derived key after that, and null means no match.
        /// </summary>
        public static string BossNameOfKey(string key)
        {
            foreach (var pair in BossKeys)
                if (System.StringComparer.OrdinalIgnoreCase.Equals(pair.Value, key)) return pair.Key;
            foreach (var boss in Zones.BossLevels.Keys)
                if (System.StringComparer.OrdinalIgnoreCase.Equals(KeyOfName(boss), key)) return boss;
            return null;
        }

        /// <summary>
        /// ReqRpc carries the client's level to the server, KeysRpc carries the server's
        /// comma-joined list back to one peer, and BossRpc carries a packed BossDown from the boss
        /// owner to the server.
        /// </summary>
        public const string ReqRpc = "ValheimMMO_PGKeysReq";
        public const string KeysRpc = "ValheimMMO_PGKeys";
        public const string BossRpc = "ValheimMMO_PGBossDown";
        /// <summary>
        /// The client's copy of its server-granted keys, compared case-insensitively; it is cleared
        /// when the connection goes and replaced whole by each KeysRpc reply.
        /// </summary>
        static readonly HashSet<string> Mine = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Becomes true only when a KeysRpc reply arrives for the current player; HasLocal,
        /// HasOwnBossKey and the Trader prefix all wait on it.
        /// </summary>
        static bool _synced;
        /// <summary>
        /// Raised only inside Mirror so the AddUniqueKey prefix lets the server-granted keys
        /// through.
        /// </summary>
        static bool _allowAdd;
        /// <summary>
        /// The player object the current sync belongs to; a different object means a new login and
        /// a new request.
        /// </summary>
        static Player _syncedFor;
        /// <summary>
        /// Time.time before which no further request is sent.
        /// </summary>
        static float _nextAsk;
        /// <summary>
        /// The routed RPC instance the client handlers were registered on; a different instance
        /// means a new connection and fresh registration.
        /// </summary>
        static ZRoutedRpc _clientRegisteredOn;
        /// <summary>
        /// Merges server-sent name/key rows into BossKeys, overwriting entries with the same name
        /// and skipping rows that lack either field.
        /// </summary>
        internal static void LoadBosses(JArray bosses)
        {
            if (bosses == null) return;
            foreach (var row in bosses)
            {
                string name = (string)row["name"], key = (string)row["key"];
                if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(key)) BossKeys[name] = key;
            }
            _bossKeySet = null; // rebuild with the server's list
        }

        /// <summary>
        /// A boss's own defeat global key, when set, wins over the name mapping.
        /// </summary>
        public static string KeyOf(Character boss)
        {
            if (!string.IsNullOrEmpty(boss.m_defeatSetGlobalKey)) return boss.m_defeatSetGlobalKey;
            return KeyOfName(boss.m_name);
        }

        /// <summary>
        /// Known names map through BossKeys, so "$enemy_gdking" gives "defeated_gdking"; an unknown
        /// "$enemy_Foo" loses the prefix and is lower-cased to "defeated_foo"; null is treated as
        /// an empty name and gives "defeated_".
        /// </summary>
        public static string KeyOfName(string bossName)
        {
            string key;
            return BossKeys.TryGetValue(bossName ?? "", out key) ? key : "defeated_" + (bossName ?? "").Replace("$enemy_", "").ToLowerInvariant();
        }

        /// <summary>
        /// Unknown or null boss names count as level 1.
        /// </summary>
        public static int BossLevel(string bossName)
        {
            int level;
            return Zones.BossLevels.TryGetValue(bossName ?? "", out level) ? level : 1;
        }

        // client side: what this character is allowed to have

        public static bool Synced => _synced;
        /// <summary>
        /// Exposes the live Mine set itself, so callers see later replacements by OnKeys.
        /// </summary>
        public static IEnumerable<string> Keys => Mine;

        /// <summary>
        /// An empty key counts as held, such as trader items with no requirement. With
        /// per-character keys on, a boss key is held only after sync and only if it is in Mine, so
        /// before the first reply every boss key reads as missing. WorldKeys progression keys come
        /// next, and anything else falls back to the world's global keys, which are false when
        /// there is no ZoneSystem.
        /// </summary>
        public static bool HasLocal(string key)
        {
            if (string.IsNullOrEmpty(key)) return true;
            if (PerCharacterKeys != null && PerCharacterKeys.Value && IsBossKey(key))
                return _synced && Mine.Contains(key);
            if (WorldKeys.Active && WorldKeys.IsProgressionKey(key)) return WorldKeys.HasMine(key);
            return ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key);
        }

        /// <summary>
        /// Unlike HasLocal, this ignores the PerCharacterKeys setting and looks only at the synced
        /// set.
        /// </summary>
        public static bool HasOwnBossKey(string key) => _synced && Mine.Contains(key);

        /// <summary>The keys an item prefab needs: its wall key, if it has one.</summary>
        public static List<string> ItemKeysOf(string prefab)
        {
            // Gives an empty list or a single-entry list, depending on whether ProgressionGates
            // has a key for the prefab.
            string key = ProgressionGates.KeyOf(prefab);
            return key == null ? new List<string>() : new List<string> { key };
        }

        /// <summary>
        /// Runs the client side of the protocol: it resets on disconnect, registers handlers once
        /// per RPC instance, detects a new local player and resends the request until the server
        /// answers.
        /// </summary>
        public static void ClientTick()
        {
            // lost the server: forget it, the next one can mean another character with another list
            if (ZRoutedRpc.instance == null || ZNet.instance == null)
            {
                _clientRegisteredOn = null; _synced = false; _syncedFor = null;
                Mine.Clear();
                return;
            }
            // Besides the key list, the note handler shows server text in the centre of the screen
            // and the unique handler forwards to WorldKeys.
            if (!ReferenceEquals(_clientRegisteredOn, ZRoutedRpc.instance))
            {
                _clientRegisteredOn = ZRoutedRpc.instance;
                _clientRegisteredOn.Register<string>(KeysRpc, (sender, keys) => OnKeys(keys));
                _clientRegisteredOn.Register<string>("ValheimMMO_PGNote",
                    (sender, text) => Player.m_localPlayer?.Message(MessageHud.MessageType.Center, text, 0, null, false));
                _clientRegisteredOn.Register<string>("ValheimMMO_PGUnique", (sender, key) => WorldKeys.OnUnique(key));
                _synced = false; // new server: ask again
            }
            var player = Player.m_localPlayer;
            if (player == null) return;
            // WorldKeys gets its client tick only once a local player exists.
            WorldKeys.ClientTick();
            // new login: the player object is new too
            if (_syncedFor != player) { _synced = false; _syncedFor = player; _nextAsk = 0f; }
            // Example: a request sent at Time.time 5 blocks the next until 15; retries go on every
            // 10 seconds until OnKeys sets _synced.
            if (_synced || Time.time < _nextAsk) return;
            _nextAsk = Time.time + 10f;
            // The claimed level only matters on the server when it has no record for this
            // character, and LevelOf clamps it to 1..60 there.
            ZRoutedRpc.instance.InvokeRoutedRPC(ReqRpc, ProgressionData.Get(player).Level);
        }

        /// <summary>
        /// A null list counts as empty, and empty entries are dropped, so
        /// "defeated_eikthyr,,defeated_gdking" gives two keys and "" gives none; the whole set is
        /// replaced, then mirrored into the player.
        /// </summary>
        static void OnKeys(string keys)
        {
            Mine.Clear();
            foreach (var key in (keys ?? "").Split(new char[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries))
                Mine.Add(key);
            _synced = true;
            Mirror();
        }

        /// <summary>Make the character's persisted uniquekeys read as its own: boss keys it does not hold are
        /// taken off, and its own are put back.</summary>
        static void Mirror()
        {
            // Only boss keys are touched; the character's other unique keys stay as they are.
            var player = Player.m_localPlayer;
            if (player == null || PerCharacterKeys == null || !PerCharacterKeys.Value) return;
            // The ToList copy is needed because RemoveUniqueKey changes the collection being
            // enumerated.
            foreach (var key in player.GetUniqueKeys().ToList())
                if (IsBossKey(key) && !Mine.Contains(key)) player.RemoveUniqueKey(key);
            // The finally block lowers the flag even if an add throws, so later local additions
            // stay blocked.
            _allowAdd = true;
            try
            {
                foreach (var key in Mine)
                    if (!player.HaveUniqueKey(key)) player.AddUniqueKey(key);
            }
            finally { _allowAdd = false; }
        }

        /// <summary>
        /// Returning true runs the vanilla method: mid-Mirror, non-boss keys, the feature off, or
        /// no network. Otherwise only the local player is refused, and other players' copies are
        /// left to vanilla.
        /// </summary>
        [HarmonyPatch(typeof(Player), "AddUniqueKey")]
        [HarmonyPrefix]
        static bool Player_AddUniqueKey(Player __instance, string name)
        {
            if (_allowAdd || !IsBossKey(name) || PerCharacterKeys == null || !PerCharacterKeys.Value
                || ZNet.instance == null) return true;
            // nothing added locally for a boss key unless the server granted it; the synced keys
            // arrive through Mirror
            return __instance != Player.m_localPlayer;
        }

        /// <summary>Add a key through the vanilla path and report whether the character now has it.</summary>
        public static bool TryVanillaAdd(Player p, string key)
        {
            // Because of the AddUniqueKey prefix, a boss key on the local player outside Mirror
            // may be refused, so the result is read back instead of assumed.
            p.AddUniqueKey(key);
            return p.HaveUniqueKey(key);
        }

        /// <summary>The Trader menu only lists what the character's own keys allow.</summary>
        [HarmonyPatch(typeof(Trader), "GetAvailableItems")]
        [HarmonyPrefix]
        static bool Trader_GetAvailableItems(Trader __instance, ref List<Trader.TradeItem> __result)
        {
            // Until the key list has arrived, or with per-character keys off, vanilla stock is
            // used.
            if (PerCharacterKeys == null || !PerCharacterKeys.Value || !_synced || Player.m_localPlayer == null)
                return true;
            var list = new List<Trader.TradeItem>();
            foreach (var item in __instance.m_items)
            {
                // HasLocal decides the requirement, so boss-gated items show only once this
                // character holds that boss key.
                if (!HasLocal(item.m_requiredGlobalKey)) continue;
                // Items whose buy key is already among the player's unique keys are left out of
                // the list.
                if (!string.IsNullOrEmpty(item.m_buyKey) && Player.m_localPlayer.HaveUniqueKey(item.m_buyKey)) continue;
                list.Add(item);
            }
            __result = list;
            // Returning false skips the vanilla method, so the filtered list is what the Trader
            // shows.
            return false;
        }

        /// <summary>Fires on every peer's copy, but only the owner of the boss reports.</summary>
        [HarmonyPatch(typeof(Character), "OnDeath")]
        [HarmonyPrefix]
        static void Character_OnDeath(Character __instance)
        {
            // Non-boss deaths go to WorldKeys unless ClosedZoneCreatures has the creature locked.
            if (__instance == null || PerCharacterKeys == null || !PerCharacterKeys.Value) return;
            if (!__instance.IsBoss())
            {
                if (!ClosedZoneCreatures.IsLocked(__instance)) WorldKeys.OnCreatureDeath(__instance);
                return;
            }
            var nview = __instance.GetComponent<ZNetView>();
            // Only the ZDO owner continues, so one death yields a single report however many peers
            // see it.
            if (nview == null || !nview.IsValid() || !nview.IsOwner() || ZRoutedRpc.instance == null || ZNet.instance == null) return;
            var down = new BossDown
            {
                Key = KeyOf(__instance),
                Boss = __instance.m_name,
                Level = ValheimMMO.World.MobLevels.EffectiveLevel(__instance),
                Position = __instance.transform.position,
                Zdo = nview.GetZDO().m_uid,
                PlayerShare = DamageLedger.PlayerShare(__instance),
                Damagers = DamageLedger.Damagers(__instance),
                Cheated = DamageLedger.IsCheated(__instance)
            };
            // The host judges its own kill directly as trusted under its own UID; a client packs
            // the report and sends it to the server, which checks it in Award.
            if (ZNet.instance.IsServer())
                Award(ZNet.GetUID(), down, true);
            else
            {
                var pkg = new ZPackage();
                down.Write(pkg);
                ZRoutedRpc.instance.InvokeRoutedRPC(BossRpc, pkg);
            }
        }

        // server side

        public static bool ServerActive => _store != null && ZNet.instance != null && ZNet.instance.IsServer();

        /// <summary>
        /// Server loop: handlers are registered once per RPC instance, the store is reloaded when
        /// the world name changes, and the player-raids modifier is applied once.
        /// </summary>
        public static void ServerTick()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null)
            {
                // State is dropped only when ZNet itself is gone; a connected non-server peer just
                // returns.
                if (ZNet.instance == null) { _store = null; _world = null; _serverRegisteredOn = null; _raidsChecked = false; }
                return;
            }
            if (!ReferenceEquals(_serverRegisteredOn, ZRoutedRpc.instance))
            {
                _serverRegisteredOn = ZRoutedRpc.instance;
                _serverRegisteredOn.Register<int>(ReqRpc, RPC_Request);
                _serverRegisteredOn.Register<ZPackage>(BossRpc, (sender, pkg) => Award(sender, BossDown.Read(pkg), false));
            }
            string world = ZNet.instance.GetWorldName();
            if (string.IsNullOrEmpty(world)) return;
            if (_world != world)
            {
                _world = world;
                // Characters is copied into a new case-insensitive dictionary so name lookups
                // ignore case whatever comparer the loaded store used.
                _store = JsonStore.Load<Store>(JsonStore.PathFor("progression", world), "Progression keys");
                if (_store.Characters == null)
                    _store.Characters = new Dictionary<string, List<string>>(System.StringComparer.OrdinalIgnoreCase);
                else
                    _store.Characters = new Dictionary<string, List<string>>(_store.Characters, System.StringComparer.OrdinalIgnoreCase);
                // A store without the former world keys list gets an empty one so later Contains
                // calls have a list to search.
                if (_store.FormerWorldKeys == null) _store.FormerWorldKeys = new List<string>();
                Plugin.Log.LogInfo($"Progression keys: {_store.Characters.Count} characters for world {world}");
            }
            // player-based raids are a world modifier: turn it on once per world
            if (!_raidsChecked && ZoneSystem.instance != null && PersonalRaids != null && PersonalRaids.Value && PerCharacterKeys.Value)
            {
                // The flag is set before the key check and is cleared only when ZNet goes away, so
                // the check runs once per session.
                _raidsChecked = true;
                // The world modifier is only switched on here, never off.
                if (!ZoneSystem.instance.GetGlobalKey(GlobalKeys.PlayerEvents))
                {
                    ZoneSystem.instance.SetGlobalKey(GlobalKeys.PlayerEvents);
                    Plugin.Log.LogInfo("Progression keys: player-based raids turned on (raids follow each player's own boss keys)");
                }
            }
            WorldKeys.ServerTick();
        }

        static ZRoutedRpc _serverRegisteredOn;
        static bool _raidsChecked;

        // ---- persistence

        static Store _store;
        /// <summary>
        /// The world name the store was loaded for; a different name triggers a reload.
        /// </summary>
        static string _world;

        /// <summary>Remember world keys so that characters seen later can still be seeded with them.</summary>
        internal static void RememberWorldKeys(IEnumerable<string> keys)
        {
            // Does nothing before a store is loaded; keys are appended only if not already present
            // case-insensitively, and the file is written only when something was added.
            if (_store == null) return;
            bool changed = false;
            foreach (var key in keys)
                if (!_store.FormerWorldKeys.Contains(key, System.StringComparer.OrdinalIgnoreCase))
                { _store.FormerWorldKeys.Add(key); changed = true; }
            if (changed) Save();
        }

        /// <summary>
        /// A key counts as defeated if it is remembered in the store or is a current global key,
        /// either compared case-insensitively.
        /// </summary>
        static bool WorldDefeated(string key)
        {
            return (_store != null && _store.FormerWorldKeys.Contains(key, System.StringComparer.OrdinalIgnoreCase))
                || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKeys().Any(k => System.StringComparer.OrdinalIgnoreCase.Equals(k, key)));
        }

        /// <summary>
        /// Returns a copy, so callers cannot change the stored list.
        /// </summary>
        public static List<string> RememberedWorldKeys => _store == null ? new List<string>() : _store.FormerWorldKeys.ToList();

        public static bool IsKnown(string name) => _store != null && name != null && _store.Characters.ContainsKey(name);

        static void Save()
        {
            if (_store != null && _world != null) JsonStore.Save(JsonStore.PathFor("progression", _world), _store);
        }

        /// <summary>
        /// Returns a copy of the character's list, or an empty list for unknown or null names.
        /// </summary>
        public static List<string> KeysOf(string name)
        {
            List<string> keys;
            return _store != null && name != null && _store.Characters.TryGetValue(name, out keys) ? keys.ToList() : new List<string>();
        }

        /// <summary>
        /// The name comes from the sender's peer, so a request from a peer with no known name is
        /// dropped; a first-time character is seeded, then the list goes back to that sender.
        /// </summary>
        static void RPC_Request(long sender, int claimedLevel)
        {
            string name = ServerPlayers.NameOf(sender);
            if (_store == null || string.IsNullOrEmpty(name)) return;
            if (!_store.Characters.ContainsKey(name)) Seed(name, LevelOf(name, claimedLevel));
            Push(name, sender);
        }

        /// <summary>
        /// Example: at level 12 a zone whose boss is level 10 and whose key the world has defeated
        /// is granted, while at level 9 it is not.
        /// </summary>
        static void Seed(string name, int level)
        {
            var keys = new List<string>();
            if (GrandfatherKeys == null || GrandfatherKeys.Value)
                foreach (Zones.Zone zone in Zones.All)
                {
                    string key = KeyOfName(zone.Boss);
                    if (level >= zone.BossLevel && WorldDefeated(key)) keys.Add(key);
                }
            // Even an empty list is stored, which marks the character as known so later requests
            // skip seeding.
            _store.Characters[name] = keys;
            Save();
            if (keys.Count > 0) Plugin.Log.LogInfo($"Progression keys: {name} (level {level}) starts with {string.Join(", ", keys.ToArray())}");
        }

        /// <summary>
        /// The server record comes first, then the host's own player, and last the client's claimed
        /// level clamped to 1..60, so a claim of 75 becomes 60 and 0 becomes 1.
        /// </summary>
        static int LevelOf(string name, int fallback)
        {
            var record = CharacterServer.ByName(name);
            if (record != null) return record.Level;
            if (Player.m_localPlayer != null && ServerPlayers.Same(Player.m_localPlayer.GetPlayerName(), name))
                return ProgressionData.Get(Player.m_localPlayer).Level;
            return Mathf.Clamp(fallback, 1, 60);
        }

        /// <summary>
        /// Without a peer the name is looked up; an offline character gets nothing now and receives
        /// its list on its next request.
        /// </summary>
        static void Push(string name, long peer = 0L)
        {
            if (peer == 0L) peer = ServerPlayers.PeerOf(name);
            if (peer == 0L || ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, KeysRpc, string.Join(",", KeysOf(name).ToArray()));
        }

        /// <summary>Set a character's keys outright (seeding, claims). Pushes only if it is online.</summary>
        public static void SetKeys(string name, IEnumerable<string> keys, bool merge)
        {
            // Null keys delete the character's entry, so its next request seeds it again. With
            // merge, the held list is extended in place; without it, the list is replaced; empty
            // and case-insensitive duplicate keys are skipped.
            if (_store == null || string.IsNullOrEmpty(name)) return;
            if (keys == null) { if (_store.Characters.Remove(name)) Save(); return; }
            var list = merge && _store.Characters.TryGetValue(name, out List<string> held) ? held : new List<string>();
            foreach (var key in keys)
                if (!string.IsNullOrEmpty(key) && !list.Contains(key, System.StringComparer.OrdinalIgnoreCase)) list.Add(key);
            _store.Characters[name] = list;
            Save();
            Push(name);
        }

        // ---- boss kills

        public class BossDown
        {
            public string Key, Boss;
            public int Level;
            public Vector3 Position;
            public ZDOID Zdo;
            /// <summary>
            /// The share defaults to 1, so a BossDown built without ledger data passes the
            /// minimum-share check.
            /// </summary>
            public float PlayerShare = 1f;
            public List<long> Damagers = new List<long>();
            public bool Cheated;

            /// <summary>
            /// The write order must match Read field for field, including the damager count before
            /// the ids.
            /// </summary>
            public void Write(ZPackage p)
            {
                p.Write(Key ?? ""); p.Write(Boss ?? ""); p.Write(Level); p.Write(Position); p.Write(Zdo);
                p.Write(PlayerShare);
                p.Write(Cheated);
                p.Write(Damagers.Count);
                foreach (long uid in Damagers) p.Write(uid);
            }

            public static BossDown Read(ZPackage p)
            {
                var down = new BossDown { Key = p.ReadString(), Boss = p.ReadString(), Level = p.ReadInt(),
                    Position = p.ReadVector3(), Zdo = p.ReadZDOID(), PlayerShare = p.ReadSingle(),
                    Cheated = p.ReadBool() };
                // At most 64 damager ids are read from the count given in the package.
                int count = Mathf.Min(p.ReadInt(), 64);
                for (int i = 0; i < count; i++) down.Damagers.Add(p.ReadLong());
                return down;
            }
        }

        /// <summary>Grant a key to a character (or remove one). Returns whether anything changed.</summary>
        public static bool Grant(string name, string key, bool remove = false)
        {
            // The entry is created if missing, even for a removal. Example: with
            // ["defeated_eikthyr"] held, granting "DEFEATED_EIKTHYR" changes nothing, while
            // removing it empties the list; the file is saved and the list pushed only on change.
            if (_store == null || string.IsNullOrEmpty(name) || string.IsNullOrEmpty(key)) return false;
            if (!_store.Characters.TryGetValue(name, out List<string> keys)) _store.Characters[name] = keys = new List<string>();
            bool changed = remove
                ? keys.RemoveAll(k => System.StringComparer.OrdinalIgnoreCase.Equals(k, key)) > 0
                : !keys.Contains(key, System.StringComparer.OrdinalIgnoreCase);
            if (!remove && changed) keys.Add(key);
            if (changed) { Save(); Push(name); }
            return changed;
        }

        /// <summary>Judge a boss death: checks an untrusted report, then grants the key to each fighter
        /// and party member who earned it and tells the others why not.</summary>
        public static List<Credit> Award(long sender, BossDown down, bool trusted, List<string> extraNames = null)
        {
            var credits = new List<Credit>();
            // Reports for keys that are not known boss keys are ignored and give an empty credit
            // list.
            if (_store == null || string.IsNullOrEmpty(down.Key) || !IsBossKey(down.Key)) return credits;
            if (!trusted)
            {
                // An untrusted sender must own the boss's ZDO and be within 300 m of the death on
                // the XZ plane; an unknown position (zero) skips the distance check, and each
                // failure is reported to AntiCheat.
                ZDO zdo = ZDOMan.instance?.GetZDO(down.Zdo);
                if (zdo == null || zdo.GetOwner() != sender)
                {
                    AntiCheat.Report(CharacterServer.AccountOf(sender), ServerPlayers.NameOf(sender), $"reported the death of {down.Boss} it doesn't run", timeline: true);
                    return credits;
                }
                Vector3 pos = PositionOf(sender);
                if (pos != Vector3.zero && Utils.DistanceXZ(pos, down.Position) > 300f)
                {
                    AntiCheat.Report(CharacterServer.AccountOf(sender), ServerPlayers.NameOf(sender), $"reported the death of {down.Boss} {Utils.DistanceXZ(pos, down.Position):0} m away", timeline: true);
                    return credits;
                }
            }
            // a cheated kill gives nothing at all
            if (ProgressionGuard.CheatedGivesNothing(down.Cheated))
            {
                Plugin.Log.LogInfo($"Progression keys: {down.Boss} was cheated, no keys");
                return credits;
            }
            // Example: with the default minimum of 0.5 and a player share of 0.4, every receiver
            // is refused with "players did only 40% of the damage".
            float minShare = DamageLedger.MinBossPlayerShare?.Value ?? 0.5f;
            bool enoughPlayers = down.PlayerShare >= minShare;
            // Fighters are the damager peers whose names resolve, plus any extra names; unresolved
            // peers simply drop out.
            var sourceNames = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (long peer in down.Damagers)
            {
                string source = ServerPlayers.NameOf(peer);
                if (!string.IsNullOrEmpty(source)) sourceNames.Add(source);
            }
            if (extraNames != null)
                foreach (string base_ in extraNames) sourceNames.Add(base_);
            var receivers = new HashSet<string>(sourceNames, System.StringComparer.OrdinalIgnoreCase);
            // Online players in a party with any fighter join the receivers, even if they did no
            // damage.
            foreach (string online in ServerPlayers.OnlineNames())
            {
                if (!sourceNames.Any(f => PartyRegistry.SameParty(f, online))) continue;
                receivers.Add(online);
            }
            float range = BossCreditRange?.Value ?? 80f;
            // Example: a level 20 boss with the default 8 gives a minimum of 12; the result is
            // never below 1.
            int min = Mathf.Max(1, down.Level - (BossCreditMaxLevelsBelow?.Value ?? 8));
            string name = Localization.instance != null ? Localization.instance.Localize(down.Boss) : down.Boss;
            foreach (string receiver in receivers)
            {
                var credit = new Credit { Name = receiver, Level = LevelOf(receiver, 1) };
                long peer = ServerPlayers.PeerOf(receiver);
                // The range check is skipped when extra names are given or the receiver's position
                // is unknown.
                Vector3 deathAt = peer != 0L ? PositionOf(peer) : Vector3.zero;
                if (!enoughPlayers) credit.Why = $"players did only {down.PlayerShare * 100f:0}% of the damage";
                else if (extraNames == null && deathAt != Vector3.zero && Utils.DistanceXZ(deathAt, down.Position) > range) credit.Why = "too far from the fight";
                else if (credit.Level < min) credit.Why = $"level {credit.Level} is too low (needs {min})";
                else { credit.Earned = true; }
                credits.Add(credit);
                if (credit.Earned)
                {
                    // Grant reports no change for a key already held, so the message appears only
                    // on a new key, while weekly credit and pet rolls run for every earned credit.
                    bool keyChanged = Grant(receiver, down.Key);
                    if (peer != 0L && keyChanged) DamageLedger.Tell(peer, $"<color=#ffd257>{name} defeated!</color> Your character has earned its key.");
                    ValheimMMO.Quests.Weeklies.Credit(peer, "boss", down.Key);
                    // A failing pet roll is logged and does not stop the remaining receivers.
                    try { ValheimMMO.Pets.PetRewards.OnZoneBoss(receiver, down.Key, down.Boss); }
                    catch (System.Exception e) { Plugin.Log.LogWarning("Pets: boss rolls failed: " + e.Message); }
                }
                else if (peer != 0L) DamageLedger.Tell(peer, $"No credit for {name}: {credit.Why}.");
            }
            // who claimed the boss key
            if (credits.Any(r => r.Earned))
                RealmDigest.OnBossKilled(down.Zdo, name, credits.Where(r => r.Earned).Select(r => r.Name));
            // Every death is logged with each receiver's outcome, earned or the reason refused.
            Plugin.Log.LogInfo($"Progression keys: {down.Boss} (lvl {down.Level}) died, players {down.PlayerShare * 100f:0}%: " +
                string.Join("; ", credits.Select(r => r.Name + " " + (r.Earned ? "earned" : r.Why)).ToArray()));
            return credits;
        }

        /// <summary>Where a peer's character stands right now.</summary>
        static Vector3 PositionOf(long peer)
        {
            // The host's own character comes first, then the peer's character ZDO, then its
            // reference position; an unknown peer gives zero, which callers read as unknown.
            if (peer == ZNet.GetUID() && Player.m_localPlayer != null) return Player.m_localPlayer.transform.position;
            var np = ZNet.instance?.GetPeer(peer);
            if (np == null) return Vector3.zero;
            if (!np.m_characterID.IsNone())
            {
                ZDO z = ZDOMan.instance?.GetZDO(np.m_characterID);
                if (z != null) return z.GetPosition();
            }
            return np.m_refPos;
        }

        /// <summary>
        /// The persisted shape: character name to key list, plus world keys remembered for seeding
        /// later characters.
        /// </summary>
        public class Store
        {
            public Dictionary<string, List<string>> Characters = new Dictionary<string, List<string>>(System.StringComparer.OrdinalIgnoreCase);
            public List<string> FormerWorldKeys = new List<string>();
        }

        /// <summary>
        /// One receiver's outcome from Award: Why holds the refusal reason whenever Earned is
        /// false.
        /// </summary>
        public class Credit { public string Name; public int Level; public bool Earned; public string Why; }
    }

    /// <summary>
    /// Feeds kill credit from creature deaths and from player hits.
    /// </summary>
    [HarmonyPatch]
    internal static class ProgressionPatches
    {
        /// <summary>Credits the player who landed the last hit on a dying creature.</summary>
        [HarmonyPatch(typeof(Character), "OnDeath")]
        [HarmonyPrefix]
        static void Character_OnDeath(Character __instance, HitData ___m_lastHit)
        {
            // Players, tamed creatures and deaths with no recorded last hit give no credit, and
            // only a Player attacker is passed on.
            if (__instance.IsPlayer() || __instance.IsTamed() || ___m_lastHit == null) return;
            if (___m_lastHit.GetAttacker() is Player killer) KillCredit.OnCreatureDied(__instance, ___m_lastHit.m_attacker, killer);
        }

        /// <summary>
        /// The client that owns a creature reports player hits on it.
        /// </summary>
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        [HarmonyPostfix]
        static void Character_RPC_Damage(Character __instance, HitData hit)
        {
            // As a postfix this runs after the damage is applied, and only the creature's owner
            // reports, so each hit is counted once.
            if (hit == null || __instance.IsPlayer() || __instance.IsTamed()) return;
            var nview = __instance.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
            if (hit.GetAttacker() is Player p) KillCredit.OnPlayerHit(__instance, p);
        }
    }
}
