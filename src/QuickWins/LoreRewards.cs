/*
 * Pays a small XP reward the first time a character reads a rune stone or Vegvisir, and the server
 * decides every claim. On the client, the Interact postfixes build an id for the object, and
 * OnRead sends one "claim" request per id per login. Tick registers the RPC handlers on each new
 * ZRoutedRpc and sends "hello" when the local player's name changes; the server answers with the
 * ids that character already has. On the server, RPC_Request looks for a lore object near the
 * claimed point and runs Decide. On success it stores the id per character in a per-world JSON
 * file and replies "paid". The client computes and grants the XP only when that reply arrives.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Dungeons;
using ValheimMMO.Social;

// Exploration rewards: the first read of each rune stone or Vegvisir
// pays a little XP, once per character, 25% of a quest's XP at the
// character's level by default.
//
// The server checks each claim against the lore objects near the
// reader and keeps the claims per world.
namespace ValheimMMO.QuickWins {

    /// <summary>
    /// Holds both the client side and the server side; which handlers run depends on the
    /// registrations made in Tick.
    /// </summary>
    [HarmonyPatch]
    public static class LoreRewards {
        // ---- config -------------------------------------------------------

        public static ConfigEntry<bool> Enabled;
        /// <summary>XP as a share of a typical quest's XP at your level.</summary>
        public static ConfigEntry<float> QuestFraction;

        public static void Bind(ConfigFile config) {
            Enabled = ServerConfig.Bind(config, "Exploration", "LoreRewards", true,
                "The first read of each rune stone, lore painting or Vegvisir " +
                "gives a little XP");
            QuestFraction = ServerConfig.Bind(config, "Exploration",
                "LoreXpQuestFraction", 0.25f,
                "Lore XP as a share of a typical quest's XP at the character's level");
        }

        /// <summary>
        /// A null entry counts as enabled.
        /// </summary>
        private static bool On { get { return Enabled == null || Enabled.Value; } }

        /// <summary>XP for a discovery: fraction * XpToNextRaw(level) * 0.25.</summary>
        public static long XpFor(int level) {
            // Level is clamped to 3..59 and the fraction to 0..4, with 0.25 as the default; the
            // result is rounded and never below 1. For example, if XpToNextRaw gave 2000, the
            // default pays 2000 × 0.25 × 0.25 = 125.
            int l = Mathf.Clamp(level, 3, 59);
            float f = QuestFraction != null ? Mathf.Clamp(QuestFraction.Value, 0f, 4f) : 0.25f;
            return Math.Max(1L, (long)Math.Round(ValheimMMO.Progression.XpSystem.XpToNextRaw(l) * 0.25 * f));
        }

        // ---- RPC -----------------------------------------------------------
        public const string RequestRpc = "ValheimMMO_LoreRequest";
        public const string ReplyRpc = "ValheimMMO_LoreReply";
        /// <summary>
        /// The same string names the per-world store file, the Kind of rune stone finds and the
        /// achievement counter.
        /// </summary>
        public const string Counter = "lore";
        /// <summary>
        /// The player must be within this many metres of both the claimed point and the found
        /// object.
        /// </summary>
        public const float ClaimRadius = 15f;

        /// <summary>
        /// The RPC instance the handlers were registered on; a new instance means a new session, so
        /// the handlers are registered again.
        /// </summary>
        private static ZRoutedRpc _registeredOn;
        /// <summary>
        /// The character name the last hello was sent for; null forces a new hello.
        /// </summary>
        private static string _helloFor;

        // ---- client state --------------------------------------------------

        private static readonly HashSet<string> Claimed = new HashSet<string>();
        /// <summary>
        /// Ids already sent this login, whatever the answer; Claimed holds ids the server reported
        /// or paid.
        /// </summary>
        private static readonly HashSet<string> Asked = new HashSet<string>();
        public static long LastXp;
        public static string LastToast = "";
        public static int Paid;

        public static void Tick() {
            // With no network, both fields are reset so the next session registers again and says
            // hello.
            if (ZRoutedRpc.instance == null) { _registeredOn = null; _helloFor = null; return; }
            if (_registeredOn != ZRoutedRpc.instance) {
                _registeredOn = ZRoutedRpc.instance;
                // Only the server takes requests, and any non-dedicated instance takes replies, so
                // a host registers both.
                if (ZNet.instance != null && ZNet.instance.IsServer())
                    _registeredOn.Register<ZPackage>(RequestRpc, RPC_Request);
                if (ZNet.instance == null || !ZNet.instance.IsDedicated())
                    _registeredOn.Register<ZPackage>(ReplyRpc, RPC_Reply);
                _helloFor = null;
            }
            // A dedicated server has no local player to say hello for.
            if (ZNet.instance != null && ZNet.instance.IsDedicated()) return;
            var p = Player.m_localPlayer;
            if (p == null) return;
            string name = p.GetPlayerName();
            // Runs once per character name: it clears the local sets and asks the server for that
            // character's claimed list.
            if (_helloFor == name) return;
            _helloFor = name;
            Claimed.Clear();
            Asked.Clear();
            var pkg = new ZPackage();
            pkg.Write("hello");
            ZRoutedRpc.instance.InvokeRoutedRPC(RequestRpc, pkg);
        }

        // ---- client: asking the server -------------------------------------

        /// <summary>Asks the server once per id per login; the reward comes
        /// only with its reply.</summary>
        public static bool OnRead(string id, string title, Vector3 at) {
            // Returns true only when a claim was actually sent.
            if (!On || string.IsNullOrEmpty(id) || ZRoutedRpc.instance == null
                || Player.m_localPlayer == null) return false;
            // Add returns false for a repeat, so each id is asked at most once per login even if
            // the server refused it.
            if (!Asked.Add(id)) return false;
            var pkg = new ZPackage();
            pkg.Write("claim");
            pkg.Write(id);
            pkg.Write(title ?? "");
            pkg.Write(at);
            ZRoutedRpc.instance.InvokeRoutedRPC(RequestRpc, pkg);
            return true;
        }

        /// <summary>Sends one claim without the local guards.</summary>
        public static void RawClaim(string id, string title, Vector3 at) {
            // Skips the On, Asked and player checks; the server still runs its full Decide on the
            // claim.
            if (ZRoutedRpc.instance == null) return;
            var pkg = new ZPackage();
            pkg.Write("claim");
            pkg.Write(id);
            pkg.Write(title ?? "");
            pkg.Write(at);
            ZRoutedRpc.instance.InvokeRoutedRPC(RequestRpc, pkg);
        }

        private static void RPC_Reply(long sender, ZPackage pkg) {
            var server = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
            // Replies from any peer other than the server are ignored; on the host, from any but itself.
            if (server != null && sender != server.m_uid && !ZNet.instance.IsServer()) return;
            // On the host, only its own uid is accepted.
            if (ZNet.instance != null && ZNet.instance.IsServer() && sender != ZNet.GetUID()) return;
            string op = pkg.ReadString();
            if (op == "claimed") {
                // The "claimed" reply is a count followed by that many ids.
                int n = pkg.ReadInt();
                for (int i = 0; i < n; i++) Claimed.Add(pkg.ReadString());
                return;
            }
            if (op != "paid") return;
            string id = pkg.ReadString();
            string title = pkg.ReadString();
            Claimed.Add(id);
            var p = Player.m_localPlayer;
            if (p == null) return;
            // The server sends only the id and title; the XP is computed here from the local level
            // times the pet discovery factor, then rounded.
            long xp = (long)Mathf.Round(XpFor(ProgressionData.Get(p).Level)
                * ValheimMMO.Pets.PetBonus.DiscoveryXpFactor(p));
            ValheimMMO.Progression.XpSystem.AddXp(p, xp, ValheimMMO.Progression.XpSource.Quest);
            ValheimMMO.Progression.Achievements.Count(p, Counter);
            LastXp = xp;
            Paid++;
            LastToast = "Lore found: " + title;
            ValheimMMO.UI.Toast.Show(LastToast + string.Format("  (+{0:N0} XP)", xp),
                new Color(0.62f, 0.83f, 1f));
        }

        // ---- detection ------------------------------------------------------

        /// <summary>Stable id for one object: text lore by its own words,
        /// everything else by prefab plus position rounded to whole metres.</summary>
        public static string IdOf(string label, GameObject go) {
            // Text lore is keyed by its label alone, so stones with the same text share one id.
            // Other objects use the prefab name and rounded x and z, with height ignored; for
            // example, position (123.6, 40, -7.4) gives "p:stone@124,-7".
            if (!string.IsNullOrEmpty(label)) return "t:" + label;
            return IdOf(null, Utils.GetPrefabName(go), go.transform.position);
        }

        public static string IdOf(string label, string prefabName, Vector3 p) {
            if (!string.IsNullOrEmpty(label)) return "t:" + label;
            return string.Format("p:{0}@{1},{2}", prefabName,
                Mathf.RoundToInt(p.x), Mathf.RoundToInt(p.z));
        }

        private static string Localize(string s) {
            return string.IsNullOrEmpty(s) ? ""
                : (Localization.instance != null ? Localization.instance.Localize(s) : s);
        }

        /// <summary>Rune stone text at one place: explicit text, else the
        /// position-seeded draw the game makes on Awake.</summary>
        private static void TextOf(RuneStone stone, out string label, out string topic) {
            label = stone.m_label;
            topic = stone.m_topic;
            if (stone.m_randomTexts == null || stone.m_randomTexts.Count == 0) return;
            // Same seed as the game's draw; the global random state is restored after.
            Vector3 p = stone.transform.position;
            var prev = UnityEngine.Random.state;
            // The seed is the product of the truncated x and z; for example, x 10.9 and z -3.2
            // give 10 × -3 = -30.
            UnityEngine.Random.InitState((int)p.x * (int)p.z);
            var item = stone.m_randomTexts[UnityEngine.Random.Range(0, stone.m_randomTexts.Count)];
            UnityEngine.Random.state = prev;
            label = item.m_label;
            topic = item.m_topic;
        }

        /// <summary>Client: the E-read gesture.</summary>
        public static void ReadStone(RuneStone stone) {
            if (stone == null) return;
            TextOf(stone, out string label, out string topic);
            string title = Localize(topic);
            // Falls back to the stone's name when the topic localizes to nothing.
            if (string.IsNullOrEmpty(title)) title = Localize(stone.m_name);
            OnRead(IdOf(label, stone.gameObject), title, stone.transform.position);
        }

        [HarmonyPatch(typeof(RuneStone), nameof(RuneStone.Interact))]
        [HarmonyPostfix]
        private static void RuneStone_Interact(RuneStone __instance, Humanoid character, bool hold) {
            // Hold interactions and other characters are ignored; failures are logged instead of
            // thrown out of the game's Interact.
            if (hold || character == null || character != Player.m_localPlayer) return;
            try { ReadStone(__instance); }
            catch (Exception e) { Plugin.Log.LogWarning("Lore: " + e.Message); }
        }

        [HarmonyPatch(typeof(Vegvisir), nameof(Vegvisir.Interact))]
        [HarmonyPostfix]
        private static void Vegvisir_Interact(Vegvisir __instance, Humanoid character, bool hold) {
            if (hold || character == null || character != Player.m_localPlayer) return;
            try {
                string title = Localize(__instance.m_name);
                OnRead(IdOf(null, __instance.gameObject), string.IsNullOrEmpty(title)
                    ? "Vegvisir" : title, __instance.transform.position);
            } catch (Exception e) { Plugin.Log.LogWarning("Lore: " + e.Message); }
        }

        // ---- state ----------------------------------------------------------

        public static object ClientState() {
            return new {
                claimed = Claimed.Count,
                paid = Paid,
                last = LastToast,
                xp = LastXp,
                counter = Player.m_localPlayer != null
                    ? ValheimMMO.Progression.Achievements.Counter(Player.m_localPlayer, Counter) : 0L
            };
        }

        /// <summary>Forgets what was asked and claimed, so the next tick
        /// says hello again.</summary>
        public static void ForgetAsked() { Asked.Clear(); Claimed.Clear(); _helloFor = null; }

        // ---- server ----------------------------------------------------------

        private class Store {
            /// <summary>
            /// Keys are lowercased character names; values are the ids paid to that character.
            /// </summary>
            public Dictionary<string, List<string>> Characters =
                new Dictionary<string, List<string>>();
        }

        private static Store _store;
        private static string _world, _path;

        private static Store Data() {
            string world = ZNet.instance != null ? ZNet.instance.GetWorldName() : null;
            // Reloads on first use or when the world name changes, and updates _path so saves go
            // to the current world's file.
            if (world != _world || _store == null) {
                _world = world;
                _path = JsonStore.PathFor(Counter, world);
                _store = JsonStore.Load<Store>(_path, "Lore") ?? new Store();
            }
            return _store;
        }

        private static List<string> SetOf(string name) {
            var s = Data();
            // Lowercasing makes names that differ only in case share one set.
            string key = name.ToLowerInvariant();
            List<string> set;
            if (!s.Characters.TryGetValue(key, out set)) {
                set = new List<string>();
                s.Characters[key] = set;
            }
            return set;
        }

        // ---- test objects ------------------------------------------------------
        /// <summary>Lore objects placed by tests; FindObject checks them
        /// before the world's objects.</summary>
        public class LoreObject { public string Kind, Id, Title; public Vector3 Position; }
        /// <summary>
        /// FindObject returns the first test object within range, not the nearest.
        /// </summary>
        public static readonly List<LoreObject> TestObjects = new List<LoreObject>();

        // ---- request ---------------------------------------------------------

        private static readonly Dictionary<long, float> LastAsk = new Dictionary<long, float>();
        /// <summary>
        /// Search radius in metres around the claimed point in FindObject.
        /// </summary>
        public const float ObjectRadius = 4f;

        private static void RPC_Request(long sender, ZPackage pkg) {
            string op;
            // A packet that cannot be read is dropped without a reply.
            try { op = pkg.ReadString(); } catch (Exception) { return; }
            string name = ValheimMMO.Dungeons.DungeonServer.NameOf(sender);
            // Senders that NameOf cannot name are ignored.
            if (string.IsNullOrEmpty(name)) return;

            if (op == "hello") {
                var set = SetOf(name);
                var pk = new ZPackage();
                pk.Write("claimed");
                pk.Write(set.Count);
                foreach (string id in set) pk.Write(id);
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, ReplyRpc, pk);
                return;
            }
            if (op != "claim") return;

            string id2;
            Vector3 at;
            // The client's title is read and thrown away; the server uses its own title from
            // Describe.
            try { id2 = pkg.ReadString(); pkg.ReadString(); /* client label */ at = pkg.ReadVector3(); }
            catch (Exception) { return; }
            // An empty id or one over 120 characters is refused. The client id is only checked and
            // logged; what is stored is the server's own obj.Id.
            if (string.IsNullOrEmpty(id2) || id2.Length > 120) {
                Note("refused " + name + " " + Trunc(id2) + ": bad id"); return;
            }

            LoreObject obj = FindObject(at);
            string verdict = Decide(sender, name, at, obj);
            // Decide returns this only after its null check, so obj is set here.
            if (verdict == "already paid") {
                // no second reward, but the journal still records the find
                ValheimMMO.Server.JournalServer.Record(name, obj.Kind, obj.Id, obj.Title, obj.Position);
                Note("refused " + name + " " + obj.Id + ": " + verdict);
                return;
            }
            if (verdict != null) { Note("refused " + name + " " + Trunc(id2) + ": " + verdict); return; }

            // The id stored is the one the server derived, not the one the client sent.
            SetOf(name).Add(obj.Id);
            // If the save fails, the id is still in memory, so the claim stays paid until the
            // store is reloaded.
            try { JsonStore.Save(_path, _store); }
            catch (Exception e) { Plugin.Log.LogWarning("Lore: could not save: " + e.Message); }
            Note(name + " read " + obj.Id + " (" + obj.Title + ")");
            // the journal records the find too
            ValheimMMO.Server.JournalServer.Record(name, obj.Kind, obj.Id, obj.Title, obj.Position);

            var reply = new ZPackage();
            reply.Write("paid");
            reply.Write(obj.Id);
            // The title is cut to 60 characters for the reply.
            reply.Write(obj.Title.Length > 60 ? obj.Title.Substring(0, 60) : obj.Title);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, ReplyRpc, reply);
        }

        private static string Trunc(string s) { return s == null ? "" : (s.Length > 40 ? s.Substring(0, 40) : s); }

        /// <summary>Nearest lore object within ObjectRadius of the point,
        /// test objects first, or null.</summary>
        public static LoreObject FindObject(Vector3 at) {
            foreach (var t in TestObjects)
                if (Utils.DistanceXZ(t.Position, at) <= ObjectRadius) return t;
            if (ZDOMan.instance == null || ZNetScene.instance == null) return null;
            var zdos = new List<ZDO>();
            // Collects the ZDOs that FindSectorObjects returns for the zone holding the point.
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(at),
                new SimulationDistance(1, 0, false), zdos, null);
            LoreObject best = null; float bestD = ObjectRadius;
            foreach (ZDO zdo in zdos) {
                float d = Utils.DistanceXZ(zdo.GetPosition(), at);
                // bestD starts at ObjectRadius and shrinks with each match, so the result is the
                // nearest describable object within 4 m.
                if (d > bestD) continue;
                var prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                if (prefab == null) continue;
                var o = Describe(prefab, zdo.GetPosition());
                // Non-lore prefabs make Describe return null and are skipped.
                if (o != null) { best = o; bestD = d; }
            }
            return best;
        }

        /// <summary>
        /// Rebuilds the id from the prefab and the ZDO position, using the same seeded text draw
        /// and IdOf rules as the client, so both sides reach the same id.
        /// </summary>
        private static LoreObject Describe(GameObject prefab, Vector3 pos) {
            var rune = prefab.GetComponent<RuneStone>();
            if (rune != null) {
                string label = rune.m_label, topic = rune.m_topic;
                if (rune.m_randomTexts != null && rune.m_randomTexts.Count > 0) {
                    var prev = UnityEngine.Random.state;
                    UnityEngine.Random.InitState((int)pos.x * (int)pos.z);
                    var item = rune.m_randomTexts[UnityEngine.Random.Range(0, rune.m_randomTexts.Count)];
                    UnityEngine.Random.state = prev;
                    label = item.m_label;
                    topic = item.m_topic;
                }
                string title = Localize(topic);
                if (string.IsNullOrEmpty(title)) title = Localize(rune.m_name);
                // Falls back from topic to name to a fixed title, so every rune stone find has a
                // title.
                if (string.IsNullOrEmpty(title)) title = "Lore stone";
                return new LoreObject { Kind = Counter, Id = IdOf(label, prefab.name, pos), Title = title, Position = pos };
            }
            var vv = prefab.GetComponent<Vegvisir>();
            if (vv != null) {
                string t = Localize(vv.m_name);
                return new LoreObject { Kind = "vegvisir", Id = IdOf(null, prefab.name, pos), Title = string.IsNullOrEmpty(t) ? "Vegvisir" : t, Position = pos };
            }
            return null;
        }

        // ---- decisions ---------------------------------------------------------

        /// <summary>Decides one claim: null to pay, otherwise the reason
        /// to refuse. <paramref name="at"/> is where the client claims from;
        /// <paramref name="obj"/> is the server's detection there.</summary>
        public static string Decide(long sender, string name, Vector3 at, LoreObject obj) {
            if (!On) return "off";
            float last;
            // A claim inside two seconds is refused without resetting the timer. Any claim past
            // this check updates it, even if it is refused later.
            if (LastAsk.TryGetValue(sender, out last) && Time.time - last < 2f) return "too fast";
            LastAsk[sender] = Time.time;
            var peer = ZNet.instance != null ? ZNet.instance.GetPeer(sender) : null;
            var zdo = peer != null && !peer.m_characterID.IsNone()
                ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;
            // Uses the peer's character ZDO position. The host's own claims use the local player.
            // Otherwise infinity makes the distance check fail.
            Vector3 here = zdo != null ? zdo.GetPosition()
                : (Player.m_localPlayer != null && sender == ZNet.GetUID()
                    ? Player.m_localPlayer.transform.position : Vector3.positiveInfinity);
            // Both the claimed point and the object found must be near the player.
            if (Vector3.Distance(here, at) > ClaimRadius) return "not near it";
            if (obj == null) return "no lore there";
            if (Vector3.Distance(here, obj.Position) > ClaimRadius) return "not near it";
            if (SetOf(name).Contains(obj.Id)) return "already paid";
            return null;
        }

        private static void Note(string line) {
            Plugin.Log.LogInfo("Lore: " + line);
            Log.Add(line);
            // Keeps only the last 50 lines.
            if (Log.Count > 50) Log.RemoveAt(0);
        }

        public static object AdminReset(string name) {
            // Removes the character's whole set; save errors are ignored, so the reset may last
            // only in memory.
            var s = Data(); s.Characters.Remove(name.ToLowerInvariant());
            try { JsonStore.Save(_path, _store); } catch (Exception) { }
            return ServerState(name);
        }

        public static object ServerState(string name) {
            List<string> set;
            return new {
                name = name,
                found = name != null && Data().Characters.TryGetValue(name.ToLowerInvariant(), out set)
                    ? set.ToArray() : new string[0],
                log = Log.ToArray()
            };
        }

        public static readonly List<string> Log = new List<string>();
    }
}
