/*
 * Runs scripted boss mechanics on the server, driven by a per-boss definition list read from
 * bossmechanics.json. An engine hook calls Run each tick for a boss; the first call builds a State
 * with one MechRun per definition, and later calls refresh who is fighting and tick every mechanic
 * that is not switched off. Tick runs every frame: it registers the prop RPC, sweeps props left
 * over from a previous session, and ends fights whose boss died, changed owner or stopped getting
 * Run calls. Harmony patches on Character feed damage, stagger and health changes back into the
 * live State. Helpers let mechanics hit units, spawn tagged props and send telegraphs, banners and
 * cast bars to nearby clients.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Dungeons;
using ValheimMMO.Humans;
using ValheimMMO.Server;

namespace ValheimMMO.World
{
    /// <summary>The shared boss mechanics: bristlehide, haugbui, galdr, grip, eclipse, weave and ire, listed per boss in
    /// bossmechanics.json. Every live boss with mechanics gets a <see cref="State"/> that is ticked by <see cref="Run"/> while
    /// the boss is engaged and framed by <see cref="Tick"/>; a boss with no engine tick for <see cref="IdleEnd"/> seconds ends.
    /// Mechanic types or boss keys can be switched off in the config.</summary>
    [HarmonyPatch]
    public static class BossMechanics
    {
        /// <summary>
        /// Routed RPC name for effect messages sent to clients; Send writes one package per
        /// receiving peer under this name.
        /// </summary>
        public const string FxRpc = "ValheimMMO_BossFx";
        public const string PropRpc = "ValheimMMO_BossPropUse";
        public const string PropKey = "ValheimMMO.MechProp";
        public const string PropNameKey = "ValheimMMO.MechPropName";
        public const string PropHoldKey = "ValheimMMO.MechPropHold";
        public const string HealthKey = "ValheimMMO.MechHealth";
        public const string LookKey = "ValheimMMO.MechLook";
        /// <summary>
        /// Cast bar value on the boss's ZDO, formatted "name|endTime|broken" by SetCast and emptied
        /// by ClearCast.
        /// </summary>
        public const string CastKey = "ValheimMMO.MechCast";
        /// <summary>
        /// Seconds without a Run call before Tick ends a fight; with the value 4, a boss last run
        /// at t=10 is ended on the first frame after t=14.
        /// </summary>
        public const float IdleEnd = 4f;

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _damage;
        private static ConfigEntry<float> _fxRange;
        private static ConfigEntry<string> _disabled;
        /// <summary>
        /// The only mechanic type names Load accepts without reporting them as unknown.
        /// </summary>
        private static readonly HashSet<string> Kinds = new HashSet<string> { "bristlehide", "haugbui", "galdr", "grip", "eclipse", "weave", "ire" };

        /// <summary>
        /// Replaced as a whole on every Load, so callers should read Data again rather than keep an
        /// old reference.
        /// </summary>
        public static MechFile Data = new MechFile();
        public static readonly List<string> Problems = new List<string>();

        /// <summary>
        /// Each property has a fallback for when Bind has not run yet: enabled, a scale of 1, and a
        /// range of 100.
        /// </summary>
        public static bool Enabled { get { return _enabled == null || _enabled.Value; } }
        /// <summary>
        /// Negative config values are floored to 0, which turns all mechanic damage off instead of
        /// healing.
        /// </summary>
        public static float DamageScale { get { return _damage == null ? 1f : Mathf.Max(0f, _damage.Value); } }
        /// <summary>
        /// Floored at 20 m, so a config value of 10 still reaches players 20 m away.
        /// </summary>
        public static float FxRange { get { return _fxRange == null ? 100f : Mathf.Max(20f, _fxRange.Value); } }

        /// <summary>Binds the config entries.</summary>
        public static void Bind(ConfigFile config)
        {
            // The entries are bound through ServerConfig, so these values come from the server's
            // config.
            _enabled = ServerConfig.Bind(config, "BossMechanics", "Enabled", true, "The shared boss mechanics of bossmechanics.json (Bristle-Hide, Haugbui Rising, Galdr-Song, Elli's Grip, Hati's Eclipse, Norns' Weave, Thor's Ire)");
            _damage = ServerConfig.Bind(config, "BossMechanics", "DamageScale", 1f, "Multiplier on every shared mechanic's damage (tuning)");
            _disabled = ServerConfig.Bind(config, "BossMechanics", "Disabled", "", "Mechanic types or boss keys to switch off, comma-separated (e.g. 'eclipse' or 'zone:Eikthyr')");
            _fxRange = ServerConfig.Bind(config, "BossMechanics", "FxRange", 100f, "Players this close to a boss get its telegraphs and banners");
        }

        /// <summary>Loads bossmechanics.json from the data folder and registers the client side.</summary>
        public static void Register(string dir)
        {
            Load(Path.Combine(dir, "bossmechanics.json"));
            BossMechanicsClient.Register();
        }

        /// <summary>Reads bossmechanics.json. Never fails.</summary>
        public static void Load(string path)
        {
            Problems.Clear();
            try
            {
                // A missing file becomes "{}" and a JSON null becomes an empty MechFile, so Data
                // is never null once this line has run.
                Data = JsonConvert.DeserializeObject<MechFile>(DataFiles.Text(path) ?? "{}") ?? new MechFile();
            }
            catch (Exception ex) { Problems.Add("bossmechanics.json: " + ex.Message); Data = new MechFile(); }
            // The deserialized dictionary compares keys with case, so it is rebuilt
            // case-insensitively; with keys "Alpha" and "alpha", the second is reported as a
            // duplicate and dropped.
            Dictionary<string, List<MechDef>> read = Data.bosses ?? new Dictionary<string, List<MechDef>>();
            Data.bosses = new Dictionary<string, List<MechDef>>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, List<MechDef>> kv in read)
            {
                if (Data.bosses.ContainsKey(kv.Key)) Problems.Add(kv.Key + ": boss key listed more than once");
                else Data.bosses[kv.Key] = kv.Value;
            }

            foreach (KeyValuePair<string, List<MechDef>> kv in Data.bosses)
            {
                // A boss listed with a null mechanic list is passed over without a report.
                foreach (MechDef m in kv.Value ?? new List<MechDef>())
                {
                    // Unknown types are reported but kept in Data; whether they run depends on
                    // MechRun.Create, and Run skips a null result.
                    if (!Kinds.Contains(m.type ?? "")) Problems.Add(kv.Key + ": unknown mechanic type '" + m.type + "'");
                }
            }
            foreach (string problem in Problems) Plugin.Log.LogError("Boss mechanics: " + problem);
            Plugin.Log.LogInfo("Boss mechanics: " + Data.bosses.Sum(kv => kv.Value?.Count ?? 0) + " mechanics on " + Data.bosses.Count + " bosses");
        }

        /// <summary>
        /// True only when the system is enabled and the key maps to at least one definition; Run
        /// depends on this so it can index Data.bosses[key] directly.
        /// </summary>
        public static bool Has(string key) { List<MechDef> l; return Enabled && key != null && Data.bosses.TryGetValue(key, out l) && l != null && l.Count > 0; }

        /// <summary>
        /// Matches each comma-separated entry, trimmed and ignoring case, against the mechanic type
        /// or the boss key. With "eclipse, weave", a weave run is disabled on every boss. The check
        /// runs on every Run call, so a config change applies immediately.
        /// </summary>
        private static bool Disabled(string key, string type)
        {
            string list = _disabled == null ? null : _disabled.Value;
            if (string.IsNullOrEmpty(list)) return false;
            foreach (string one in list.Split(','))
            {
                string t = one.Trim();
                if (t.Length > 0 && (string.Equals(t, type, StringComparison.OrdinalIgnoreCase) || string.Equals(t, key, StringComparison.OrdinalIgnoreCase))) return true;
            }
            return false;
        }

        private static bool IsServer { get { return ZNet.instance != null && ZNet.instance.IsServer(); } }

        /// <summary>One live boss.</summary>
        public sealed class State
        {
            public string Key;
            public Character Boss;
            /// <summary>
            /// Left as None when the boss has no ZDO; prop tags and KnowsProp compare against the
            /// string form of this id.
            /// </summary>
            public ZDOID Zdo = ZDOID.None;
            /// <summary>
            /// Centre for placing props; Run overwrites it whenever the context supplies a non-zero
            /// home.
            /// </summary>
            public Vector3 Home;
            public BossContext Ctx;
            /// <summary>
            /// Time.time of the latest Run call, which Tick compares against IdleEnd.
            /// </summary>
            public float LastRun;
            public float EngagedAt;
            public bool Engaged;
            /// <summary>
            /// A plain localized hover name; BossName also honours a stored rename and is the one
            /// Fill and Describe use.
            /// </summary>
            public string Name { get { return Boss == null ? Key : (Localization.instance == null ? Boss.m_name : Localization.instance.Localize(Boss.GetHoverName())); } }
            /// <summary>What the player sees for this boss: the name stored on its ZDO if it has one, its own name otherwise, localized.</summary>
            public string BossName
            {
                get
                {
                    string raw = Boss == null ? Key : Boss.m_name;
                    ZDO bossZdo = DungeonMobs.Zdo(Boss);
                    string renamed = bossZdo == null ? "" : bossZdo.GetString("ValheimMMO.D5.Name", "");
                    return renamed.Length > 0 ? renamed : (Localization.instance == null ? raw : Localization.instance.Localize(raw));
                }
            }
            /// <summary>How many players the fight is counted for. Always at least one.</summary>
            public int N = 1;
            /// <summary>
            /// Rebuilt from scratch by FillUnits on every Run and Force call.
            /// </summary>
            public readonly List<Unit> Units = new List<Unit>();
            public readonly List<MechRun> Runs = new List<MechRun>();
            public readonly Dictionary<long, float> DamageBy = new Dictionary<long, float>();
            public readonly List<string> Hits = new List<string>();

            /// <summary>
            /// A rolling log of the last 60 entries: adding the 61st drops the oldest, so the count
            /// stays at 60.
            /// </summary>
            public void Log(string line)
            {
                Hits.Add(line);
                if (Hits.Count > 60) Hits.RemoveAt(0);
            }
        }

        /// <summary>One person on a boss's floor, with the peer to address them by and the body to move.</summary>
        public sealed class Unit
        {
            public string Name;
            public Character Body;
            public Player Player;
            /// <summary>
            /// Zero when the player was not found among online players; Note then only logs instead
            /// of sending.
            /// </summary>
            public long Peer;
            public bool StandIn;
            public Vector3 Pos { get { return Body == null ? Vector3.zero : Body.transform.position; } }
            public bool Alive { get { return Body != null && !Body.IsDead() && (Player == null || !Player.InGhostMode()); } }
        }

        /// <summary>Every boss that currently has a running fight here.</summary>
        private static readonly Dictionary<Character, State> ByBoss = new Dictionary<Character, State>();
        public static IEnumerable<State> States { get { return ByBoss.Values; } }

        private static readonly Dictionary<string, Character> StandIns = new Dictionary<string, Character>(StringComparer.OrdinalIgnoreCase);
        public static readonly List<string> SentLog = new List<string>();
        public static readonly Dictionary<string, ZDOID> StandInLookOf = new Dictionary<string, ZDOID>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Names marked dead by SetStandInDead; these are kept out of fights even while their body
        /// is alive.
        /// </summary>
        private static readonly HashSet<string> DeadStandIns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>How many people the fight is counted for.</summary>
        public static int CrowdOf(State s)
        {
            // Precedence: ForcedN, then the context's FixedN, then the dungeon group size for
            // "dungeon:" keys, then the unit count. A plain boss with no units still counts as 1.
            if (ForcedN > 0) return ForcedN;
            return s.Ctx != null && s.Ctx.FixedN > 0 ? s.Ctx.FixedN
                : s.Key != null && s.Key.StartsWith("dungeon:", StringComparison.OrdinalIgnoreCase) ? DungeonServer.GroupSize
                : Mathf.Max(1, s.Units.Count);
        }

        /// <summary>Crowd size set by hand. 0 means the fight counts it.</summary>
        public static int ForcedN;
        public static bool Paused;

        public static State StateOf(Character boss) { State s; return boss != null && ByBoss.TryGetValue(boss, out s) ? s : null; }
        /// <summary>
        /// A linear scan over live fights that returns the first whose key matches, ignoring case.
        /// </summary>
        public static State StateOf(string key) { return ByBoss.Values.FirstOrDefault(s => string.Equals(s.Key, key, StringComparison.OrdinalIgnoreCase)); }

        #region Ticking

        /// <summary>One engine tick for a boss: starts its fight once somebody is engaged and ticks every enabled mechanic.</summary>
        public static void Run(BossContext ctx)
        {
            // Only the server, and only for keys that have mechanics, drives fights.
            if (ctx == null || ctx.Boss == null || !IsServer || !Has(ctx.Key)) return;
            Character boss = ctx.Boss;
            // Only the instance that owns the boss's ZDO runs its mechanics; a non-owner call
            // returns before LastRun is updated, so Tick ends the fight once IdleEnd passes.
            if (!boss.IsOwner() || boss.IsDead()) return;

            float now = Time.time;
            State s;
            if (!ByBoss.TryGetValue(boss, out s))
            {
                s = new State { Key = ctx.Key, Boss = boss, Zdo = DungeonMobs.Zdo(boss)?.m_uid ?? ZDOID.None, Home = ctx.Home };
                // The State and its runs are built once per boss object; a Load afterwards does
                // not change the runs of a fight already in progress.
                foreach (MechDef def in Data.bosses[ctx.Key])
                {
                    MechRun run = MechRun.Create(def);
                    if (run == null) continue;
                    // Each run gets its State and definition set here, before Begin or Tick can
                    // use them.
                    run.S = s; run.Def = def;
                    s.Runs.Add(run);
                }
                ByBoss[boss] = s;
            }
            s.Ctx = ctx;
            s.LastRun = now;
            if (ctx.Home != Vector3.zero) s.Home = ctx.Home;
            FillUnits(s, ctx.Engaged);
            s.N = CrowdOf(s);

            if (!s.Engaged)
            {
                // The fight stays unengaged, with no Begin calls, until at least one unit is
                // present.
                if (s.Units.Count == 0) return;
                s.Engaged = true;
                s.EngagedAt = now;
                // Damage records restart with each engagement.
                s.DamageBy.Clear();
                foreach (MechRun r in s.Runs) r.Begin(now);
            }

            // Read once and passed to every run, so every mechanic sees the same health fraction
            // on this tick.
            float hp = boss.GetHealthPercentage();
            foreach (MechRun r in s.Runs)
            {
                // A disabled type is only skipped here; it still received Begin when the fight was
                // engaged.
                if (Disabled(s.Key, r.Def.type)) continue;
                // Each run is guarded separately, so one failing mechanic leaves the others
                // ticking.
                try { r.Tick(now, hp); }
                catch (Exception ex) { Plugin.Log.LogError("Boss mechanics: " + s.Key + " " + r.Def.type + ": " + ex); }
            }
        }

        public static void Reset(Character boss)
        {
            State s; if (boss == null || !ByBoss.TryGetValue(boss, out s)) return;
            End(s, "reset");
        }

        /// <summary>
        /// Ends every run (each guarded), clears the boss's cast bar, and drops the State from
        /// ByBoss.
        /// </summary>
        private static void End(State s, string why)
        {
            foreach (MechRun r in s.Runs)
            {
                try { r.End(); } catch (Exception ex) { Plugin.Log.LogError("Boss mechanics: ending " + s.Key + " " + r.Def.type + ": " + ex); }
            }
            ClearCast(s);
            if (s.Boss != null) ByBoss.Remove(s.Boss);
            else foreach (Character c in ByBoss.Where(kv => kv.Value == s).Select(kv => kv.Key).ToList()) ByBoss.Remove(c);
            Plugin.Log.LogInfo("Boss mechanics: " + s.Key + " ended (" + why + ")");
        }

        private static void FillUnits(State s, IList<Player> engaged)
        {
            s.Units.Clear();
            List<DungeonServer.Online> online = DungeonServer.OnlinePlayers();
            if (engaged != null)
            {
                foreach (Player p in engaged)
                {
                    if (p == null || p.IsDead() || p.InGhostMode()) continue;
                    // Matches by body to get the account name and peer; a player not in the online
                    // list keeps their in-game name and peer 0.
                    DungeonServer.Online o = online.FirstOrDefault(x => x.Body == p);
                    s.Units.Add(new Unit { Name = (o != null ? o.Name : null) ?? p.GetPlayerName(), Body = p, Player = p, Peer = o != null ? o.Peer : 0 });
                }
            }
            if (StandIns.Count == 0 || s.Boss == null) return;
            foreach (var kv in StandIns)
            {
                if (kv.Value == null || kv.Value.IsDead()) continue;
                if (DeadStandIns.Contains(kv.Key)) continue;
                if (Vector3.Distance(kv.Value.transform.position, s.Boss.transform.position) >= 60f) continue;
                // The negative id is built the same way as StandInId, so damage records and prop
                // uses line up with this unit's Peer.
                s.Units.Add(new Unit { Name = kv.Key, Body = kv.Value, StandIn = true, Peer = -Math.Abs(kv.Key.GetStableHashCode()) - 1L });
            }
        }

        /// <summary>Once per frame: registers the prop RPC, sweeps the last session's props, ends fights that went idle and frames the rest.</summary>
        public static void Tick()
        {
            // Without a network session, all fight state is dropped and registration and sweeping
            // are reset, so the next session starts with a fresh setup.
            if (ZRoutedRpc.instance == null || ZNet.instance == null) { _registeredOn = null; ByBoss.Clear(); _swept = false; return; }
            if (!IsServer) return;
            // Registers again whenever a new ZRoutedRpc instance appears, for example after
            // rejoining a world.
            if (!ReferenceEquals(_registeredOn, ZRoutedRpc.instance))
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<ZDOID, int>(PropRpc, RPC_PropUse);
            }
            // Sweep returns false until the world index is ready, so this is retried every frame
            // until it succeeds once.
            if (!_swept && ZDOMan.instance != null && ZNetScene.instance != null) _swept = Sweep();

            if (ByBoss.Count == 0) return;
            float now = Time.time;
            // Iterates over a copy because End removes entries from ByBoss.
            foreach (State s in ByBoss.Values.ToList())
            {
                if (s.Boss == null || s.Boss.IsDead() || !s.Boss.IsOwner() || now - s.LastRun > IdleEnd)
                {
                    // The reason string names which test failed, for the log line End writes.
                    End(s, s.Boss == null || s.Boss.IsDead() ? "the boss is gone" : !s.Boss.IsOwner() ? "out of the fight: owned by " + DungeonMobs.Zdo(s.Boss)?.GetOwner() + ", not this server" : "out of the fight: no engine tick for " + (now - s.LastRun).ToString("0.0") + " s");
                    continue;
                }
                foreach (MechRun r in s.Runs)
                {
                    try { r.Frame(now); } catch (Exception ex) { Plugin.Log.LogError("Boss mechanics: " + s.Key + " " + r.Def.type + " frame: " + ex); }
                }
            }
        }

        /// <summary>Whether a prop tag belongs to a fight or stand-in this session still knows.</summary>
        public static bool KnowsProp(ZDOID id, string tag)
        {
            // Before the sweep has run, every prop counts as known so it is not removed too early.
            if (!_swept) return true;
            if (tag.StartsWith("standin|", StringComparison.Ordinal))
            {
                foreach (Character standIn in StandIns.Values)
                {
                    ZNetView nv = standIn != null ? standIn.GetComponent<ZNetView>() : null;
                    if (nv != null && nv.IsValid() && nv.GetZDO().m_uid == id) return true;
                }
                return false;
            }
            // Takes the text after the first '|' as the boss id; for "grip|1234:5" this is
            // "1234:5". Without a '|', IndexOf is -1 and the whole tag is used.
            string bossId = tag.Substring(tag.IndexOf('|') + 1);
            foreach (State s in ByBoss.Values) if (s.Zdo.ToString() == bossId) return true;
            return false;
        }

        private static ZdoSet _props;
        private static ZRoutedRpc _registeredOn;
        private static bool _swept;
        private static bool _selfStagger;
        private static int _solidMask;

        private static bool Sweep()
        {
            OrphanCleanup.Prepare();
            // The index query is created once: candidate prefabs with a non-empty PropKey tag.
            if (_props == null) _props = WorldIndex.TrackWhere("bossMechProps", z => OrphanCleanup.IsCandidate(z.GetPrefab()) && z.GetString(PropKey, "").Length > 0);
            if (!_props.Ready) return false;
            List<ZDOID> ours = _props.IdsNow();
            // Destroys every tagged object found at the first sweep, since no fight of this
            // session can own them yet.
            foreach (ZDOID id in ours) DestroyZdo(id); int gone = ours.Count;
            if (gone > 0) Plugin.Log.LogInfo("Boss mechanics: removed " + gone + " props of the last session's fights");
            return true;
        }
        #endregion

        #region Sources and targets

        /// <summary>Records who damaged a boss and lets its mechanics scale the damage it takes.</summary>
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        [HarmonyPrefix]
        private static void Character_RPC_Damage(Character __instance, HitData hit)
        {
            State s;
            // Patches only bosses with a live fight, only on their owner, and never player
            // victims.
            if (ByBoss.Count == 0 || hit == null || __instance is Player || !ByBoss.TryGetValue(__instance, out s) || !__instance.IsOwner()) return;
            Character attacker = hit.GetAttacker();
            if (attacker != null)
            {
                long peer = attacker is Player ? attacker.GetComponent<ZNetView>()?.GetZDO()?.GetOwner() ?? 0L : StandInId(attacker);
                if (peer != 0) { float was; s.DamageBy.TryGetValue(peer, out was); s.DamageBy[peer] = was + hit.GetTotalDamage(); }
            }
            float factor = 1f;
            // Factors multiply: runs returning 0.5 and 0.8 give 0.4. Results at or above 0.999
            // leave the hit unchanged, so this can only reduce damage; a negative product is
            // clamped to 0.
            foreach (MechRun r in s.Runs) factor *= r.TakenFactor(hit, Time.time);
            if (factor < 0.999f) hit.m_damage.Modify(Mathf.Clamp01(factor));
        }

        private static long StandInId(Character c)
        {
            // Same id formula as FillUnits: the negated absolute hash minus one, so the id is
            // always below zero and never 0.
            foreach (var kv in StandIns) if (kv.Value == c) return -Math.Abs(kv.Key.GetStableHashCode()) - 1L;
            return 0;
        }

        /// <summary>While a mechanic is channelling, stagger dealt to the boss goes to that mechanic instead.</summary>
        [HarmonyPatch(typeof(Character), "AddStaggerDamage")]
        [HarmonyPrefix]
        private static bool Character_AddStaggerDamage(Character __instance, float damage, HitData hit, ref bool __result)
        {
            State s;
            if (ByBoss.Count == 0 || !ByBoss.TryGetValue(__instance, out s) || !__instance.IsOwner()) return true;
            // Only the first channelling run takes the stagger, even if several channel at once.
            MechRun r = s.Runs.FirstOrDefault(x => x.Channeling);
            if (r == null) return true;
            r.AddStagger(StaggerOf(r.Def, damage, hit));
            // Returning false skips the game's own stagger accumulation, and a false result tells
            // the caller no stagger was triggered.
            __result = false;
            return false;
        }

        /// <summary>The stagger a channelling mechanic gains from one strike: blunt at the mechanic's bonus, plus slash, pierce and
        /// lightning, times the hit's stagger multiplier. The <paramref name="damage"/> argument is used only when there is no hit.</summary>
        public static float StaggerOf(MechDef d, float damage, HitData hit)
        {
            if (hit == null) return damage;
            HitData.DamageTypes t = hit.m_damage;
            // Example: blunt 10 with bluntBonus 2, slash 5 and a multiplier of 1.5 gives (20 + 5)
            // × 1.5 = 37.5. A bonus under 1 counts as 1, and other damage types add nothing.
            return (t.m_blunt * Mathf.Max(1f, d.bluntBonus) + t.m_slash + t.m_pierce + t.m_lightning) * Mathf.Max(0f, hit.m_staggerMultiplier);
        }

        /// <summary>A boss that gets staggered while a mechanic is channelling tells that mechanic; a stagger made through
        /// <see cref="BossMechanics.StaggerBoss"/> does not count.</summary>
        [HarmonyPatch(typeof(Character), "RPC_Stagger")]
        [HarmonyPostfix]
        private static void Character_RPC_Stagger(Character __instance)
        {
            State s;
            if (_selfStagger || ByBoss.Count == 0 || !ByBoss.TryGetValue(__instance, out s) || !__instance.IsOwner()) return;
            // The channelling runs are copied first because OnStaggered may change which runs are
            // channelling.
            foreach (MechRun r in s.Runs.Where(x => x.Channeling).ToList()) r.OnStaggered();
        }

        public static void StaggerBoss(Character boss, Vector3 from)
        {
            // The flag makes the RPC_Stagger postfix ignore staggers raised here; finally clears
            // it even if Stagger throws.
            _selfStagger = true;
            try { boss.Stagger(from); }
            finally { _selfStagger = false; }
        }

        /// <summary>A character with a recorded health on its ZDO has that as its maximum.</summary>
        [HarmonyPatch(typeof(Character), "GetMaxHealthBase")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void Character_GetMaxHealthBase(Character __instance, ref float __result)
        {
            if (__instance is Player) return;
            ZNetView nv = __instance.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return;
            // A stored value of 0 or less leaves the game's own maximum in place.
            float always = nv.GetZDO().GetFloat(HealthKey, 0f);
            if (always > 0f) { __result = always; return; }
        }
        #endregion

        #region Acting on people

        /// <summary>Hits the unit once with the mechanic's scaled damage and logs it. Returns the damage dealt before resistances.</summary>
        public static float Hit(State s, Unit u, string mechanic, float damage, string element, float push, Vector3 from, bool blockable = false, string extra = "")
        {
            if (u == null || u.Body == null || u.Body.IsDead()) return 0f;
            // Damage from the definition is floored at 0 and then multiplied by the config scale,
            // so a scale of 0 deals nothing.
            float scaled = Mathf.Max(0f, damage) * DamageScale;
            Vector3 dir = u.Pos - from; dir.y = 0;
            HitData hit = new HitData
            {
                m_point = u.Body.GetCenterPoint(),
                m_dir = dir.sqrMagnitude > 0.01f ? dir.normalized : (s.Boss != null ? s.Boss.transform.forward : Vector3.forward),
                m_pushForce = push,
                m_hitType = HitData.HitType.EnemyHit,
                m_blockable = blockable,
                m_dodgeable = false,
            };
            // Unknown or null elements fall back to blunt.
            switch ((element ?? "blunt").ToLowerInvariant())
            {
                case "slash": hit.m_damage.m_slash = scaled; break;
                case "pierce": hit.m_damage.m_pierce = scaled; break;
                case "fire": hit.m_damage.m_fire = scaled; break;
                case "frost": hit.m_damage.m_frost = scaled; break;
                case "lightning": hit.m_damage.m_lightning = scaled; break;
                case "poison": hit.m_damage.m_poison = scaled; break;
                case "spirit": hit.m_damage.m_spirit = scaled; break;
                default: hit.m_damage.m_blunt = scaled; break;
            }
            if (s.Boss != null) hit.SetAttacker(s.Boss);
            float before = u.Body.GetHealth();
            // The flag is raised only for the duration of Damage, and finally clears it even if
            // the call throws.
            DungeonEncounters.MechanicHit = true;
            try { u.Body.Damage(hit); }
            finally { DungeonEncounters.MechanicHit = false; }
            s.Log(mechanic + "|" + u.Name + "|" + scaled.ToString("0.#") + "|" + extra + "|lost " + (u.StandIn ? before - u.Body.GetHealth() : -1f).ToString("0.#"));
            return scaled;
        }

        /// <summary>Spawns a prop for a fight and tags it with its kind, name, hold time and colour.</summary>
        public static ZDOID SpawnProp(State s, string prefab, Vector3 at, string kind, string name, float hold, Color color, float yaw = 0)
        {
            GameObject pf = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (pf == null) { Plugin.Log.LogWarning("Boss mechanics: no prop '" + prefab + "'"); return ZDOID.None; }
            GameObject go = UnityEngine.Object.Instantiate(pf, at, Quaternion.Euler(0, yaw, 0));
            ZNetView nv = go.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) { UnityEngine.Object.Destroy(go); return ZDOID.None; }
            ZDO z = nv.GetZDO();
            // The tag joins the kind with the fight's ZDO id; Sweep and KnowsProp rely on this
            // format.
            z.Set(PropKey, kind + "|" + s.Zdo.ToString());
            z.Set(PropNameKey, name ?? "");
            z.Set(PropHoldKey, hold);
            z.Set("ValheimMMO.MechPropColor", new Vector3(color.r, color.g, color.b));
            return z.m_uid;
        }

        /// <summary>
        /// Indoors, the reference height is kept instead of terrain height; if the ground lookup
        /// fails, the reference height is used too.
        /// </summary>
        public static Vector3 Ground(Vector3 p, Vector3 reference)
        {
            if (Character.InInterior(reference)) return new Vector3(p.x, reference.y, p.z);
            float ground = 0f; bool ok = ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p, out ground);
            return new Vector3(p.x, ok ? ground : reference.y, p.z);
        }

        public static bool FreeSpot(Vector3 at, float radius, float height = 2.4f)
        {
            if (Character.InInterior(at)) return true;
            if (_solidMask == 0) _solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "vehicle");
            ZoneSystem z = ZoneSystem.instance;
            if (z != null)
            {
                // Spots below water level plus 0.3 m are rejected.
                if (at.y < z.m_waterLevel + 0.3f) return false;
                float lo = at.y, hi = at.y;
                // Ground is sampled at four points one radius out; a height spread over 1.2 m
                // counts as too steep.
                foreach (Vector2 d in new[] { new Vector2(1, 0), new Vector2(-1, 0), new Vector2(0, 1), new Vector2(0, -1) })
                {
                    float g;
                    if (!z.GetGroundHeight(at + new Vector3(d.x, 0, d.y) * radius, out g)) continue;
                    lo = Mathf.Min(lo, g); hi = Mathf.Max(hi, g);
                }
                if (hi - lo > 1.2f) return false;
            }
            // The capsule starts above ground level. With radius 0.8 and height 2.4, its centres
            // sit at +1.15 and +1.6, so its lowest point is 0.35 m up and bare ground does not
            // count as blocking.
            Vector3 bottom = at + Vector3.up * (radius + 0.35f), top = at + Vector3.up * Mathf.Max(radius + 0.4f, height - radius);
            return !Physics.CheckCapsule(bottom, top, radius, _solidMask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>Walks a ring around <paramref name="home"/> until a grounded spot is free and far enough from the others; falls back to home.</summary>
        public static bool FindSpot(Vector3 home, float ring, float angle, float radius, IList<Vector3> others, float apart, out Vector3 spot)
            {
                // Seven ring offsets times eleven angle shifts give up to 77 tries. Every angle is
                // tried at the base ring before the ring moves in or out.
                foreach (float push in new[] { 0f, -2.5f, 2.5f, -5f, 5f, -7.5f, 7.5f })
                foreach (float shift in new[] { 0f, 6f, -6f, 12f, -12f, 20f, -20f, 30f, -30f, 45f, -45f })
                {
                    // The ring never drops below 3 m: a ring of 2 with push -2.5 still uses 3.
                    float r = Mathf.Max(3f, ring + push), a = (angle + shift) * Mathf.Deg2Rad;
                    Vector3 at = Ground(home + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * r, home);
                    if (others != null && others.Any(o => Utils.DistanceXZ(o, at) < apart)) continue;
                    if (!FreeSpot(at, radius, 2.4f)) continue;
                    spot = at; return true;
                }
                // When nothing fits, the spot is the grounded home and the method returns false.
                spot = Ground(home, home); return false;
            }

        public static void DestroyZdo(ZDOID id)
        {
            if (id.IsNone() || ZDOMan.instance == null) return;
            ZDO z = ZDOMan.instance.GetZDO(id);
            if (z == null) return;
            ZNetView live = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(z) : null;
            // A loaded object is claimed and destroyed through the scene; otherwise the ZDO is
            // taken over by this session and destroyed directly.
            if (live != null && live.IsValid()) { live.ClaimOwnership(); ZNetScene.instance.Destroy(live.gameObject); return; }
            z.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(z);
        }

        /// <summary>A player's use of a prop arrives as a routed RPC and is passed on for the sender's body.</summary>
        private static void RPC_PropUse(long sender, ZDOID prop, int phase)
        {
            if (!IsServer) return;
            // The sender must be an online player with a living, non-ghost body, or the use is
            // dropped.
            DungeonServer.Online o = DungeonServer.OnlinePlayers().FirstOrDefault(p => p.Peer == sender);
            if (o == null || o.Body == null || o.Body.IsDead() || o.Body.InGhostMode()) return;
            UseProp(o.Name, o.Body, sender, prop, phase);
        }

        /// <summary>A use of a prop, handed to the mechanic that owns it, from a live body or a stand-in.</summary>
        public static string UseProp(string name, Character body, long peer, ZDOID prop, int phase)
        {
            ZDO z = ZDOMan.instance.GetZDO(prop);
            if (z == null) return "no such prop";
            foreach (var kv in ByBoss.Values.ToList())
            {
                foreach (MechRun r in kv.Runs)
                {
                    if (!r.Owns(prop)) continue;
                    // A player who is not a unit of the fight gets a temporary Unit, so props also
                    // work for people outside the engaged list.
                    Unit to = kv.Units.FirstOrDefault(x => x.Peer == peer) ?? new Unit { Name = name, Body = body, Player = body as Player, Peer = peer };
                    // The first run that owns the prop answers; a null answer is reported as "ok".
                    return r.OnPropUse(to, z, phase, Time.time) ?? "ok";
                }
            }
            return "that prop belongs to no fight";
        }
        #endregion

        #region Messages to the client

        public sealed class FxMsg
        {
            public string Kind;
            public Vector3 At, To;
            public float Radius, Seconds;
            public string Text = "", Fx = "", Sfx = "";
            public Color Color = Color.white;
            public ZDOID Target = ZDOID.None;
        }

        /// <summary>One message, to everybody close to the center or to one player.</summary>
        public static void Send(FxMsg m, Vector3 center, long onlyPeer = 0)
        {
            // Every message is logged, even without a network, in a rolling list of 120; marks
            // also record their radius.
            SentLog.Add(m.Kind + "|" + m.Text + (m.Kind == "mark" ? "|r" + m.Radius.ToString("0.#", CultureInfo.InvariantCulture) : ""));
            if (SentLog.Count > 120) SentLog.RemoveAt(0);
            if (ZRoutedRpc.instance == null || ZNet.instance == null) return;
            foreach (DungeonServer.Online o in DungeonServer.OnlinePlayers())
            {
                // With onlyPeer set, only that peer gets the message, at any distance; otherwise
                // each player within FxRange of the centre gets it.
                if (onlyPeer != 0 ? o.Peer != onlyPeer : Vector3.Distance(o.Pos, center) > FxRange) continue;
                ZPackage pkg = new ZPackage();
                pkg.Write(m.Kind ?? "");
                pkg.Write(m.At); pkg.Write(m.To);
                pkg.Write(m.Radius); pkg.Write(m.Seconds);
                // Colour goes as a Vector3 without alpha, so clients receive it fully opaque.
                pkg.Write(new Vector3(m.Color.r, m.Color.g, m.Color.b));
                pkg.Write(m.Text ?? ""); pkg.Write(m.Fx ?? ""); pkg.Write(m.Sfx ?? "");
                pkg.Write(m.Target);
                ZRoutedRpc.instance.InvokeRoutedRPC(o.Peer, FxRpc, pkg);
            }
        }

        public static void Banner(State s, string text, Color color, string sfx = "")
        {
            Send(new FxMsg { Kind = "banner", At = s.Boss != null ? s.Boss.transform.position : s.Home, Text = text, Color = color, Sfx = sfx ?? "" }, s.Boss != null ? s.Boss.transform.position : s.Home);
        }

        public static void Note(State s, Unit u, string text, Color color)
        {
            if (u == null || u.StandIn || u.Peer == 0) { s.Log("note|" + (u != null ? u.Name : null) + "|" + text); return; }
            Send(new FxMsg { Kind = "note", At = u.Pos, Text = text, Color = color }, u.Pos, u.Peer);
        }

        public static void Effect(State s, string kind, Vector3 at, float radius, float seconds, Color color, string fx = "", string sfx = "", string text = "")
        {
            Send(new FxMsg { Kind = kind, At = at, Radius = radius, Seconds = seconds, Color = color, Fx = fx ?? "", Sfx = sfx ?? "", Text = text ?? "" }, at);
        }

        /// <summary>The boss's own bar names what it is doing and how far it has got.</summary>
        public static void SetCast(State s, string name, float seconds, float broken)
        {
            ZDO z = DungeonMobs.Zdo(s.Boss);
            if (z == null) return;
            // Uses network time when there is a session, so clients can count down to the same
            // end. Example: name "Roar", 3 s at time 100 and broken 0.25 give "Roar|103.0|0.25".
            double until = (ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time) + seconds;
            string value = name + "|" + until.ToString("0.0", CultureInfo.InvariantCulture) + "|" + Mathf.Clamp01(broken).ToString("0.00", CultureInfo.InvariantCulture);
            // Writes only when the value changes, so repeated calls with the same cast do not
            // rewrite the ZDO.
            if (z.GetString(CastKey, "") != value) z.Set(CastKey, value);
        }

        public static void ClearCast(State s)
        {
            ZDO z = DungeonMobs.Zdo(s.Boss);
            if (z != null && z.GetString(CastKey, "").Length > 0) z.Set(CastKey, "");
        }

        /// <summary>
        /// "{boss} turns to {target}" with a null target becomes "&lt;BossName&gt; turns to you".
        /// </summary>
        public static string Fill(string text, State s, string target) { return (text ?? "").Replace("{boss}", s.BossName).Replace("{target}", target ?? "you"); }

        /// <summary>Somebody's look as read from the ZDO, one field per part.</summary>
        public static string LookOf(ZDO z, float[] skin)
        {
            if (z == null) return "";
            // Numbers are written with the invariant culture so ApplyLook can parse them on any
            // machine.
            string V(Vector3 v) => string.Join(",", new[] { v.x, v.y, v.z }.Select(f => f.ToString("0.###", CultureInfo.InvariantCulture)).ToArray());
            Vector3 skinColor = skin != null && skin.Length >= 3 ? new Vector3(skin[0], skin[1], skin[2]) : z.GetVec3(ZDOVars.s_skinColor, Vector3.one);
            // Item hashes of 0, or with no object database, give empty fields, which ApplyLook
            // reads back as null.
            string name(int hash) => hash == 0 || ObjectDB.instance == null ? "" : (ObjectDB.instance.GetItemPrefab(hash) is GameObject go ? go.name : "");
            // Nine '|'-separated fields: model, skin colour, hair colour, hair, beard, helmet,
            // chest, legs, shoulder.
            return (z.GetInt(ZDOVars.s_modelIndex, 0).ToString(CultureInfo.InvariantCulture)) + "|" + V(skinColor) + "|" + V(z.GetVec3(ZDOVars.s_hairColor, Vector3.one))
                + "|" + name(z.GetInt(ZDOVars.s_hairItem)) + "|" + name(z.GetInt(ZDOVars.s_beardItem))
                + "|" + name(z.GetInt(ZDOVars.s_helmetItem)) + "|" + name(z.GetInt(ZDOVars.s_chestItem)) + "|" + name(z.GetInt(ZDOVars.s_legItem)) + "|" + name(z.GetInt(ZDOVars.s_shoulderItem));
        }

        /// <summary>Applies a look stored on the ZDO to a human look.</summary>
        public static void ApplyLook(ZDO z, HumanLook look)
        {
            string raw = z != null ? z.GetString(LookKey, "") : "";
            if (raw.Length == 0 || look == null) return;
            string[] f = raw.Split('|');
            // Strings with fewer than nine fields are ignored entirely; the ninth field, the
            // shoulder item, is applied as Cape.
            if (f.Length < 9) return;
            look.Model = int.TryParse(f[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int m) ? m : 0;
            look.Skin = Vec(f[1]); look.HairColor = Vec(f[2]);
            look.Hair = N(f[3]); look.Beard = N(f[4]); look.Helmet = N(f[5]); look.Chest = N(f[6]); look.Legs = N(f[7]); look.Cape = N(f[8]);
        }

        /// <summary>
        /// A vector without exactly three parts becomes (1,1,1), and any part that fails to parse
        /// becomes 1.
        /// </summary>
        private static Vector3 Vec(string s) { string[] v = s.Split(','); return v.Length != 3 ? Vector3.one : new Vector3(F(v[0]), F(v[1]), F(v[2])); }
        private static float F(string s) { float f; return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out f) ? f : 1f; }
        private static string N(string s) { return string.IsNullOrEmpty(s) ? null : s; }

        #endregion

        #region Stand-ins (a second player, for the world)

        /// <summary>Adds a named stand-in to fights near it: a tamed creature with its AI off, a kinematic body and a recorded
        /// health. <paramref name="prefab"/> defaults to a boar.</summary>
        public static Character AddStandIn(string name, Vector3 at, string prefab)
        {
            RemoveStandIn(name);
            GameObject pf = ZNetScene.instance.GetPrefab(string.IsNullOrEmpty(prefab) ? "Boar" : prefab)
                ?? throw new ArgumentException("no prefab " + prefab);
            GameObject go = UnityEngine.Object.Instantiate(pf, at, Quaternion.identity);
            Character c = go.GetComponent<Character>();
            // A prefab without a Character is destroyed and rejected.
            if (c == null) { ZNetScene.instance.Destroy(go); throw new ArgumentException(prefab + " is not a creature"); }
            ZNetView nv = c.GetComponent<ZNetView>();
            // The ZDO is marked tamed and tagged with PropKey; the tag lets KnowsProp treat it as
            // belonging to this session.
            nv.GetZDO().Set(ZDOVars.s_tamed, true);
            nv.GetZDO().Set(PropKey, "standin|");
            BaseAI ai = c.GetBaseAI();
            // With its AI off and a kinematic body, the creature stays where it was placed.
            if (ai != null) ai.enabled = false;
            Rigidbody rb = c.GetComponent<Rigidbody>();
            if (rb != null) rb.isKinematic = true;
            // The GetMaxHealthBase postfix turns this stored value into the base maximum, so the
            // body is then filled to that amount.
            nv.GetZDO().Set(HealthKey, 5000f);
            c.SetLevel(c.GetLevel());
            c.SetHealth(c.GetMaxHealth());
            StandIns[name] = c;
            return c;
        }

        public static void RemoveStandIn(string name)
        {
            if (name == null) { foreach (Character c in StandIns.Values.ToList()) if (c != null) DestroyZdo(c.GetComponent<ZNetView>().GetZDO().m_uid); StandIns.Clear(); DeadStandIns.Clear(); return; }
            DeadStandIns.Remove(name);
            Character dead;
            if (!StandIns.TryGetValue(name, out dead)) return;
            StandIns.Remove(name);
            if (dead != null) DestroyZdo(dead.GetComponent<ZNetView>().GetZDO().m_uid);
        }

        public static Character StandIn(string name) { Character c; return name != null && StandIns.TryGetValue(name, out c) ? c : null; }

        public static string StandInLook(string name, float[] skin)
        {
            ZDOID id; return StandInLookOf.TryGetValue(name, out id) && ZDOMan.instance.GetZDO(id) is ZDO z ? LookOf(z, skin) : "";
        }

        /// <summary>
        /// A snapshot for diagnostics; dead means either dead in game or marked dead, and positions
        /// are rounded to 0.1.
        /// </summary>
        public static object DescribeStandIns() => StandIns.Where(kv => kv.Value != null).Select(kv => new { name = kv.Key, zdo = kv.Value.GetComponent<ZNetView>().GetZDO().m_uid.ToString(), dead = kv.Value.IsDead() || DeadStandIns.Contains(kv.Key), health = Math.Round(kv.Value.GetHealth(), 1), max = Math.Round(kv.Value.GetMaxHealth(), 1), pos = new[] { Math.Round(kv.Value.transform.position.x, 1), Math.Round(kv.Value.transform.position.y, 1), Math.Round(kv.Value.transform.position.z, 1) } }).ToArray();

        /// <summary>Marks a stand-in dead or alive for the fights it is in.</summary>
        public static void SetStandInDead(string name, bool dead)
        {
            if (StandIn(name) == null) throw new ArgumentException("no stand-in " + name);
            if (dead) DeadStandIns.Add(name); else DeadStandIns.Remove(name);
        }
        public static bool StandInDead(string name) { return DeadStandIns.Contains(name); }
        #endregion

        #region Diagnostics

        /// <summary>Forces one mechanic now, starting the fight first if it is not engaged yet.</summary>
        public static string Force(State s, string type)
        {
            // Throws when the boss has no mechanic of that type, ignoring case.
            MechRun r = s.Runs.FirstOrDefault(x => string.Equals(x.Def.type, type, StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException(s.Key + " has no '" + type + "'");
            // Units and crowd size are refreshed only when the fight has a boss and a context from
            // an earlier Run.
            if (s.Boss != null && s.Ctx != null) { FillUnits(s, s.Ctx.Engaged); s.N = CrowdOf(s); }
            if (!s.Engaged)
            {
                // Engages the fight with Begin on every run, as Run does, but leaves the damage
                // record as it is.
                s.Engaged = true; s.EngagedAt = Time.time;
                foreach (MechRun run in s.Runs) run.Begin(Time.time);
            }
            // A null answer from the run is reported as "ok".
            return r.Force(Time.time) ?? "ok";
        }

        public static object Describe(State s)
        {
            return new
            {
                key = s.Key,
                name = s.BossName,
                zdo = s.Zdo.ToString(),
                engaged = s.Engaged,
                n = s.N,
                forcedN = ForcedN,
                units = s.Units.Select(u => new { name = u.Name, stand_in = u.StandIn, alive = u.Alive }).ToArray(),
                home = new[] { Math.Round(s.Home.x, 1), Math.Round(s.Home.y, 1), Math.Round(s.Home.z, 1) },
                cast = DungeonMobs.Zdo(s.Boss)?.GetString(CastKey, ""),
                damageBy = s.DamageBy.ToDictionary(kv => kv.Key.ToString(CultureInfo.InvariantCulture), kv => Math.Round(kv.Value, 1)),
                runs = s.Runs.Select(r => r.Describe(Time.time)).ToArray(),
                hits = s.Hits.ToArray(),
            };
        }

        /// <summary>What each of a boss's mechanics counts for a crowd of <paramref name="n"/>.</summary>
        public static object CountsFor(string key, int n)
        {
            List<MechDef> defs;
            if (!Data.bosses.TryGetValue(key, out defs)) return null;
            // Builds fresh runs outside any fight just to count; an unknown key gives null, and a
            // type Create rejects gives a null entry.
            return defs.Select(m => MechRun.Create(m)?.WithDef(m)?.Counts(n)).ToArray();
        }
        #endregion
    }
}
