/*
 * Runs world events and world bosses on the server. Tick drives everything: it loads the per-world
 * schedule state, sweeps creatures left from an earlier session, draws a zone by weighting the
 * levels of online players, starts and advances event runs, and wakes, fights and retires bosses.
 * It also sends map listings and tracker lines to clients over routed RPCs. Damage and time spent
 * nearby are credited to per-fight Tally tables through the Owners map, and these tables decide
 * scaling and who gets paid. Timers, the warned boss and daily lockouts are kept in a StateFile
 * that is saved as JSON after any change. Only one event and one boss may be active at a time, and
 * WorldEventSync can hand a draw to another server of the realm group.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Currency;
using ValheimMMO.Dungeons;
using ValheimMMO.Humans;
using ValheimMMO.Loot;
using ValheimMMO.Pets;
using ValheimMMO.Progression;
using ValheimMMO.Quests;
using ValheimMMO.Raids;
using ValheimMMO.Server;
using ValheimMMO.Territory;
using ValheimMMO.World;
using ValheimMMO.Social;
using Zone = ValheimMMO.World.Zones.Zone;

namespace ValheimMMO.WorldEvents
{
    /// <summary>
    /// World events (open zones) and world bosses (all zones, one at a time).
    /// </summary>
    public static class WorldEventServer
    {
        /// How long a world boss is announced before it appears.
        private static ConfigEntry<float> _bossWarnMinutes;

        /// What a player above a zone's band counts for it.
        private static ConfigEntry<float> _overLevelWeight;

        /// Each counted player standing in a zone adds this much weight more.
        private static ConfigEntry<float> _inZoneWeight;

        /// How many levels below/above a zone's band still count as "can take part in".
        private static ConfigEntry<int> _bandBelow;
        private static ConfigEntry<int> _bandAbove;

        /// Admin override of the next random event's zone.
        private static string _forcedZone;
        /// <summary>
        /// Master switch. The Enabled property treats it as on until Bind has run, and the same
        /// holds for the other two switches.
        /// </summary>
        private static ConfigEntry<bool> _enabled;

        /// Server rules: events and bosses may be switched off independently, and the
        /// schedule tightened or relaxed.
        private static ConfigEntry<bool> _eventsOn;
        /// <summary>
        /// Read through the EventsOn and BossesOn properties. When either is off, Tick skips that
        /// half of the schedule, but a run or boss that is already active still plays out.
        /// </summary>
        private static ConfigEntry<bool> _bossesOn;
        private static ConfigEntry<float> _minMinutes;
        private static ConfigEntry<float> _maxMinutes;
        private static ConfigEntry<float> _warnMinutes;
        /// <summary>
        /// Hour band from which NextBossSeconds draws the gap between bosses.
        /// </summary>
        private static ConfigEntry<float> _bossMinHours;
        private static ConfigEntry<float> _bossMaxHours;
        /// <summary>
        /// Feeds BossHealthScale, which multiplies both rift health and boss health.
        /// </summary>
        private static ConfigEntry<float> _bossHealth;
        /// <summary>
        /// Feeds MinPresence. That value never drops below ScalePresence and, for bosses, is capped
        /// at 60 s.
        /// </summary>
        private static ConfigEntry<float> _minPresence;
        /// <summary>
        /// Feeds ScaleMax, the cap on the player count that any health or wave size is scaled for.
        /// </summary>
        private static ConfigEntry<int> _scaleMax;
        /// Per-player scaling: presence seconds that count, the window a player counts
        /// in, and how often the scale may change.
        public const float ScalePresence = 10f;
        /// <summary>
        /// Also sets how often SendList resends the full listing, even when nothing has changed.
        /// </summary>
        public const float ScaleWindow = 30f;
        /// <summary>
        /// Minimum number of seconds between two health rescales of the same rift or boss, so that
        /// players stepping in and out of range don't make health jump every tick.
        /// </summary>
        public const float ScaleEvery = 3f;

        // ---- networking ---------------------------------------------------------

        public const string TagKey = "ValheimMMO.WorldEvent";
        /// <summary>
        /// Written to the rift's ZDO with its current full health, next to the game's own health
        /// value.
        /// </summary>
        public const string RiftMaxKey = "ValheimMMO.RiftMax";
        /// <summary>
        /// Written to the boss ZDO as its full health, already scaled for the current player count.
        /// It is set at spawn and again by Rescale.
        /// </summary>
        public const string BossHealthKey = "ValheimMMO.WBHealth";
        /// <summary>
        /// Written to the boss ZDO as its damage. Enrage multiplies it, and Reset puts the base
        /// value back.
        /// </summary>
        public const string BossDamageKey = "ValheimMMO.WBDamage";
        /// <summary>
        /// Clients receive the map listing on ListRpc, tracker lines on TrackRpc and realm-wide
        /// text on AnnounceRpc.
        /// </summary>
        public const string ListRpc = "ValheimMMO_WEList";
        public const string TrackRpc = "ValheimMMO_WETrack";
        public const string AnnounceRpc = "ValheimMMO_WEAnnounce";
        /// (x, z, radius, seconds) decal on the ground everyone can see.
        public const string TelegraphRpc = "ValheimMMO_WETelegraph";
        /// <summary>
        /// Sent to one player with a packed reward. Pay writes the fields in a fixed order, and the
        /// receiver reads them back in that order.
        /// </summary>
        public const string RewardRpc = "ValheimMMO_WEReward";
        // ---- config -------------------------------------------------------------

        private static void BindSchedule(ConfigFile config)
        {
            // Binds the five settings that shape the zone draw and the boss warning. Bind calls
            // this last.
            _bossWarnMinutes = ServerConfig.Bind(config, "WorldEvents", "BossWarnMinutes", 15f,
                "A world boss is announced realm-wide this long before it wakes");
            _bandBelow = ServerConfig.Bind(config, "WorldEvents", "BandBelow", 2,
                "Where events and bosses happen: a player counts for a zone from this many levels below its band...");
            _bandAbove = ServerConfig.Bind(config, "WorldEvents", "BandAbove", 3, "... to this many above it");
            _overLevelWeight = ServerConfig.Bind(config, "WorldEvents", "OverLevelWeight", 0.25f,
                "A player above a zone's band counts this much for it (only while someone at its levels is online)");
            _inZoneWeight = ServerConfig.Bind(config, "WorldEvents", "InZoneWeight", 0.5f,
                "Each counted player standing in the zone now counts this much more");
        }

        /// <summary>
        /// The gap is never shorter than one minute. Before binding it defaults to 120–180 minutes.
        /// </summary>
        private static float EventGapMin => Mathf.Max(1f, _minMinutes?.Value ?? 120f);
        private static float EventGapMax => Mathf.Max(EventGapMin, _maxMinutes?.Value ?? 180f);

        /// <summary>
        /// Returns the gap in seconds. With 120–180 minutes the result falls between 7200 and
        /// 10800.
        /// </summary>
        public static long RandomEventGap() =>
            (long)(UnityEngine.Random.Range(EventGapMin, EventGapMax) * 60f);

        // ---- scheduling ---------------------------------------------------------
        // Level-banded, like everything else: the zone is drawn from who is online.

        private static Zone ZoneAt(Vector3 pos) =>
            WorldGenerator.instance != null && !HeightLayers.Sky(pos.y)
                ? Zones.ForBiome(WorldGenerator.instance.GetBiome(pos)) : null;

        /// One row per online player: level and the zone now standing in (null: anywhere
        /// else in the surface world).
        private static List<Who> Online(List<PeerView> peers) =>
            peers.Select(p => new Who
            {
                Name = p.Name,
                Level = ReputationServer.LevelOf(p.Name),
                In = ZoneAt(p.Pos)
            }).ToList();

        /// Who counts for a zone and how much: in its band is full weight; above it the
        /// over-level weight; and standing in it counts more on top. The why goes with
        /// the weight into the log.
        public static List<ZoneWeight> Weigh(IEnumerable<Who> players, Func<Zone, bool> eligible)
        {
            // Negative settings are clamped to zero, so a band can't shrink inside a zone's own
            // levels and no weight can turn negative.
            int below = Mathf.Max(0, _bandBelow?.Value ?? 2);
            int above = Mathf.Max(0, _bandAbove?.Value ?? 3);
            float over = Mathf.Max(0f, _overLevelWeight?.Value ?? 0.25f);
            float inZone = Mathf.Max(0f, _inZoneWeight?.Value ?? 0.5f);
            var weights = new List<ZoneWeight>();
            // Every zone that passes the filter gets a row, even with weight zero, so Plan and the
            // log can show why a zone was passed over.
            foreach (Zone z in Zones.All)
            {
                if (!eligible(z)) continue;
                var w = new ZoneWeight { Zone = z };
                foreach (Who p in players)
                {
                    // A player whose level is zero or below never counts for any zone.
                    if (p.Level <= 0) continue;
                    // Take a zone for levels 10–15 with below 2 and above 3. Levels 8 to 18 add 1
                    // each. Level 19 and up adds the over-level weight, 0.25 by default. Level 7
                    // and below is skipped and can't earn the in-zone bonus either.
                    if (p.Level >= z.Min - below && p.Level <= z.Max + above) { w.Fit++; w.Weight += 1f; }
                    else if (p.Level > z.Max + above) { w.Over++; w.Weight += over; }
                    else continue;
                    // The bonus only goes to players who already counted for the zone, whether fit
                    // or over.
                    if (p.In == z) { w.There++; w.Weight += inZone; }
                }
                // A zone that only over-levelled players could reach gets weight zero. For
                // example, two level-40 players standing in a 10–15 zone would otherwise add
                // 2×(0.25+0.5).
                if (w.Fit == 0) w.Weight = 0f;
                // The reason string is built after the zeroing, so its weight matches what Draw
                // sees.
                w.Why = w.Fit == 0
                    ? $"nobody online at its levels ({z.Min - below}-{z.Max + above})"
                    : $"{w.Fit} online at its levels ({z.Min - below}-{z.Max + above}), {w.Over} above (x{over:0.##}), {w.There} there now (+{inZone:0.##} each): weight {w.Weight:0.##}";
                weights.Add(w);
            }
            return weights;
        }

        /// One zone, by its weights; null when nobody at this level is online anywhere.
        public static ZoneWeight Draw(List<ZoneWeight> weights)
        {
            // A weighted roulette. With weights A 2, B 0 and C 1 the total is 3. A roll of 1.5
            // takes A away to −0.5 and picks A. A roll of 2.5 leaves 0.5 after A, skips B and
            // picks C.
            float total = weights.Sum(w => Mathf.Max(0f, w.Weight));
            // Null means nobody in any zone's band is online. The schedulers then try again later.
            if (total <= 0f) return null;
            float roll = UnityEngine.Random.value * total;
            foreach (ZoneWeight w in weights)
            {
                if (w.Weight <= 0f) continue;
                roll -= w.Weight;
                if (roll <= 0f) return w;
            }
            // A fallback for float rounding that leaves the roll above zero. A positive total
            // means at least one row has positive weight, so Last finds one.
            return weights.Last(w => w.Weight > 0f);
        }

        /// <summary>
        /// A zone can host an event only while it is open and at least one event definition belongs
        /// to it.
        /// </summary>
        private static bool EventZone(Zone z) =>
            OpenZones.IsOpen(z) && WorldEventDefs.Data.events.Any(e => WorldEventDefs.ZoneOf(e.zone) == z);
        /// <summary>
        /// Takes the first boss definition for the zone, so a second boss listed for the same zone
        /// is never drawn.
        /// </summary>
        private static WorldBossDef BossOf(Zone z) =>
            WorldEventDefs.Data.bosses.FirstOrDefault(b => WorldEventDefs.ZoneOf(b.zone) == z);
        /// <summary>
        /// Besides its zone being open, the boss's own saved timer must have passed. A timer of 0,
        /// as created by SaveOf, counts as free.
        /// </summary>
        private static bool BossZone(Zone z)
        {
            WorldBossDef b = BossOf(z);
            return b != null && OpenZones.IsOpen(z) && Unix >= SaveOf(b).next;
        }

        // ---- events -------------------------------------------------------------

        public static bool AnyEventOn => Runs.Any(r => r.Phase == "soon" || r.Running);

        /// <summary>
        /// A boss also counts as awake if its saved awake time survived a restart before its
        /// BossRun was rebuilt, or if a boss is warned but not yet woken.
        /// </summary>
        public static bool AnyBossAwake =>
            Bosses.Count > 0 || _state.bosses.Values.Any(s => s.awakeSince > 0) ||
            !string.IsNullOrEmpty(_state.pendingBoss);

        /// <summary>
        /// Called once a second while events are enabled and this server may schedule. It only acts
        /// when the realm timer is due, and every path moves the timer forward.
        /// </summary>
        private static void ScheduleEvents(List<PeerView> peers)
        {
            long now = Unix;
            // With no saved timer, the first call only draws one. An event never starts right
            // after a fresh world loads.
            if (_state.nextRealmEvent == 0) { _state.nextRealmEvent = now + RandomEventGap(); _dirty = true; return; }
            if (now < _state.nextRealmEvent) return;
            // While any event is on, here or on another server of the group, the draw waits and is
            // checked again in 300 s.
            if (AnyEventOn || WorldEventSync.RemoteEventOn) { _state.nextRealmEvent = now + 300; _dirty = true; return; }
            if (peers.Count == 0)
            {
                // Nobody to help (or to take the reward): try again in five minutes.
                _state.nextRealmEvent = now + 300; _dirty = true;
                LastEventPick = "nobody online: again in 5 min";
                return;
            }
            var weights = Weigh(Online(peers), EventZone);
            // A forced zone is matched by name, ignoring case, among the rows that passed
            // EventZone. It wins even with weight zero. A name that matches no row falls back to
            // the normal draw.
            ZoneWeight pick = _forcedZone != null
                ? weights.FirstOrDefault(w => string.Equals(w.Zone.Name, _forcedZone, StringComparison.OrdinalIgnoreCase)) ?? Draw(weights)
                : Draw(weights);
            bool forced = _forcedZone != null;
            // The admin override is used for one draw only, whether or not that draw succeeds.
            _forcedZone = null;
            if (pick == null)
            {
                _state.nextRealmEvent = now + 600; _dirty = true;
                LastEventPick = "no open zone has players online at its levels: again in 10 min";
                return;
            }
            // The pool can't be empty: the picked row passed EventZone, which requires at least
            // one event in that zone.
            var pool = WorldEventDefs.Data.events.Where(e => WorldEventDefs.ZoneOf(e.zone) == pick.Zone).ToList();
            // The integer Random.Range excludes its upper end, so every index in the pool can be
            // chosen.
            EventDef def = pool[UnityEngine.Random.Range(0, pool.Count)];
            float warn = (_warnMinutes?.Value ?? 10f) * 60f;
            // Another server of the realm group may run it; otherwise it starts here.
            string decided = WorldEventSync.Delegate("event", def.id, warn);
            // Start returns null on success or a reason on failure. A failure makes the timer
            // retry in 600 s instead of drawing a full gap.
            string err = decided == null ? Start(def, warn, null, out _) : null;
            if (decided != null) Note($"{def.id}: runs on {decided} for the realm group");
            _state.nextRealmEvent = now + (err == null ? RandomEventGap() : 600L); _dirty = true;
            // What the draw saw, per zone.
            LastEventPick = $"{def.id} in the {pick.Zone.Name}{(forced ? " (set by an admin)" : "")}: " + pick.Why + (err != null ? $"; not started: {err}" : "")
                + " | " + string.Join("; ", weights.Select(w => $"{w.Zone.Name} {w.Weight:0.##}").ToArray());
            Note(LastEventPick);
        }

        /// <summary>
        /// Used when this server may not schedule but still has a boss warned through StartForSync.
        /// The pending id is cleared before waking, so a failed wake is logged once and not
        /// retried.
        /// </summary>
        private static void WakePendingBoss()
        {
            if (string.IsNullOrEmpty(_state.pendingBoss) || Unix < _state.pendingBossAt) return;
            WorldBossDef def = WorldEventDefs.Boss(_state.pendingBoss);
            _state.pendingBoss = null; _dirty = true;
            if (def != null && Bosses.Count == 0)
            {
                string err = Awaken(def, null);
                if (err != null) Note($"{def.id} didn't wake: {err}");
            }
        }

        /// One world boss, the same way: whoever is online and can take part, weighted
        /// by level, its last one passed over while another can be drawn. Warned
        /// realm-wide, then woken once the warning has run out.
        private static void ScheduleBoss(List<PeerView> peers)
        {
            long now = Unix;
            // While a boss is warned, nothing else is drawn. Once the warning runs out it is
            // woken, unless a boss is already in Bosses. The pending id is cleared first, so a
            // failed wake is not tried again.
            if (!string.IsNullOrEmpty(_state.pendingBoss))
            {
                if (now >= _state.pendingBossAt)
                {
                    WorldBossDef warned = WorldEventDefs.Boss(_state.pendingBoss);
                    _state.pendingBoss = null; _dirty = true;
                    if (warned != null && Bosses.Count == 0)
                    {
                        string err = Awaken(warned, null);
                        if (err != null) Note($"{warned.id} didn't wake: {err}");
                    }
                }
                return;
            }
            // No new draw while any boss is awake or warned here, or while one is up on another
            // server.
            if (AnyBossAwake || WorldEventSync.RemoteBossOn) return;
            // A world with no saved boss timer first draws one, the same way the event timer is
            // first drawn.
            if (_state.nextBossAt == 0) { _state.nextBossAt = now + NextBossSeconds(); _dirty = true; return; }
            if (now < _state.nextBossAt) return;
            if (peers.Count == 0) { _state.nextBossAt = now + 600; _dirty = true; LastBossPick = "nobody online: again in 10 min"; return; }
            var weights = Weigh(Online(peers), BossZone);
            // Finds the row of the boss that woke last, looked up by id through its zone's boss
            // definition.
            var last = weights.FirstOrDefault(w => BossOf(w.Zone)?.id == _state.lastBoss);
            bool skipped = false;
            // The last boss is only passed over if some other zone still has positive weight. With
            // last 2 and another 0.5, the last one drops to 0. If it is the only candidate, it can
            // be drawn again.
            if (last != null && last.Weight > 0f && weights.Any(w => w != last && w.Weight > 0f))
            {
                last.Weight = 0f;
                last.Why += " (the last boss: passed over)";
                skipped = true;
            }
            var pick = Draw(weights);
            // Nobody fits any boss zone, so the next try comes 30 minutes later.
            if (pick == null) { _state.nextBossAt = now + 1800; _dirty = true; LastBossPick = "no open zone has players online at its levels: again in 30 min"; return; }
            // The definition is never null here, because every row passed BossZone, which requires
            // one.
            WorldBossDef def = BossOf(pick.Zone);
            float warn = Mathf.Max(0f, _bossWarnMinutes?.Value ?? 15f) * 60f;
            // One server may decide for all of them.
            string decided = WorldEventSync.Delegate("boss", def.id, warn);
            // When the realm group runs it elsewhere, this server still moves its own timer on and
            // records the last boss, so both servers pass over the same boss next time.
            if (decided != null)
            {
                _state.lastBoss = def.id; _state.nextBossAt = now + NextBossSeconds(); _dirty = true;
                LastBossPick = $"{def.id} in the {pick.Zone.Name}: runs on {decided} for the realm group: " + pick.Why;
                Note(LastBossPick);
                return;
            }
            // Here the boss is only warned. nextBossAt stays where it is until BossDone sets it,
            // after the boss dies or goes back to sleep, and AnyBossAwake holds off new draws in
            // between.
            _state.pendingBoss = def.id;
            _state.pendingBossAt = now + (long)warn;
            _state.lastBoss = def.id; _dirty = true;
            LastBossPick = $"{def.id} in the {pick.Zone.Name}: " + pick.Why
                + (skipped ? "" : "") + " | "
                + string.Join("; ", weights.Select(w => $"{w.Zone.Name} {w.Weight:0.##}").ToArray());
            Note(LastBossPick);
            // The minutes in the text are rounded, so a 15-minute warning reads "15 min" and a
            // 30-second one reads "0 min".
            Announce($"World boss: {def.name} stirs in the {pick.Zone.Name} (level {def.level}). It awakens " +
                     $"in {Mathf.RoundToInt(warn / 60f)} min, where it is marked on your map!");
        }

        /// <summary>
        /// Gives the realm timer and this boss's own timer the same new wake time, drawn from the
        /// hour band. The same boss therefore also fails BossZone until then.
        /// </summary>
        private static void BossDone(WorldBossDef def)
        {
            long now = Unix + NextBossSeconds();
            _state.nextBossAt = now;
            _state.lastBoss = def.id;
            SaveOf(def).next = now;
            _dirty = true;
        }

        /// Admin: make the next random event start now or `seconds` from now. The zone
        /// may be forced (one of the zones that has an event); null: the draw again.
        public static void SetNextEvent(string zone, float seconds)
        {
            // A value of 0 makes the event due on the next one-second pass. ScheduleEvents still
            // holds back while another event is on.
            _state.nextRealmEvent = Unix + (long)seconds;
            _forcedZone = string.IsNullOrEmpty(zone) ? null : zone;
            _dirty = true;
        }

        /// Set one world boss's timer (from the editor), wherever it currently sits.
        public static void SetBossTimer(WorldBossDef def, float seconds)
        {
            // Moves both this boss's own timer and the realm timer. Even a boss that isn't next in
            // line is then due at that moment.
            long t = Unix + (long)seconds;
            SaveOf(def).next = t;
            _state.nextBossAt = t;
            _dirty = true;
        }

        /// Who the schedule counts right now: online players and the zone each is
        /// standing in, the timers, and both weight draws.
        public static object Plan()
        {
            long now = Unix;
            // Outside a network session the online list is empty, so every weight in the plan is
            // zero.
            List<Who> online = Online(ZNet.instance != null ? Peers() : new List<PeerView>());
            // The same row shape serves both draws, so events and bosses read alike in the output.
            Func<List<ZoneWeight>, object> rows = ws =>
                ws.Select(w => new { w.Zone.Name, w.Weight, w.Fit, w.Over, w.There, w.Why }).ToArray();
            return new
            {
                events = new
                {
                    nextIn = _state.nextRealmEvent > 0 ? _state.nextRealmEvent - now : -1L,
                    gapMin = EventGapMin,
                    gapMax = EventGapMax,
                    warn = _warnMinutes?.Value ?? 10f,
                    on = Runs.Where(r => r.Phase == "soon" || r.Running).Select(r => r.Key).ToArray(),
                    forced = _forcedZone,
                    lastPick = LastEventPick,
                    weights = rows(Weigh(online, EventZone))
                },
                bosses = new
                {
                    nextIn = _state.nextBossAt > 0 ? _state.nextBossAt - now : -1L,
                    minHours = _bossMinHours?.Value ?? 18f,
                    maxHours = _bossMaxHours?.Value ?? 30f,
                    warn = _bossWarnMinutes?.Value ?? 15f,
                    pending = _state.pendingBoss,
                    pendingIn = string.IsNullOrEmpty(_state.pendingBoss) ? -1L : _state.pendingBossAt - now,
                    awake = Bosses.Keys.ToArray(),
                    last = _state.lastBoss,
                    lastPick = LastBossPick,
                    weights = rows(Weigh(online, BossZone))
                },
                online = online.Select(p => new { p.Name, p.Level, zone = p.In?.Name }).ToArray(),
                rules = new
                {
                    below = _bandBelow?.Value ?? 2,
                    above = _bandAbove?.Value ?? 3,
                    over = _overLevelWeight?.Value ?? 0.25f,
                    inZone = _inZoneWeight?.Value ?? 0.5f
                },
                announcements = "not posted: world event announcements go to the game's chat and toasts only (the chat bridge relays players' chat, not system notices)"
            };
        }

        /// <summary>The schedule draw on a made-up group: `players` are levels with the
        /// zone each is standing in (empty for off every zone). Nobody is real; the
        /// weights the real draw uses, and why.</summary>
        public static object WeighFor(IEnumerable<System.Collections.Generic.KeyValuePair<int, string>> players, bool bosses)
        {
            // Each pair is a level and a zone name. An empty name means standing outside every
            // zone, and the made-up players are named Test0, Test1 and so on.
            var group = players.Select((p, i) => new Who
            {
                Name = "Test" + i, Level = p.Key,
                In = string.IsNullOrEmpty(p.Value) ? null : WorldEventDefs.ZoneOf(p.Value)
            }).ToList();
            // The cast gives both branches of the conditional the same delegate type.
            return Weigh(group, bosses ? (Func<Zone, bool>)BossZone : EventZone)
                .Select(w => new { w.Zone.Name, w.Weight, w.Fit, w.Over, w.There, w.Why }).ToArray();
        }

        public static bool Enabled => _enabled == null || _enabled.Value;
        public static bool EventsOn => _eventsOn == null || _eventsOn.Value;
        public static bool BossesOn => _bossesOn == null || _bossesOn.Value;

        /// <summary>The server's tuning, for tools: health multiplier, attendance seconds
        /// that earn rewards, and the player range health scales over.</summary>
        public static float BossHealthScale => _bossHealth == null ? 1f : Mathf.Max(0.01f, _bossHealth.Value);
        /// <summary>
        /// The presence needed for a reward never drops below ScalePresence (10 s) and defaults to
        /// 90 s.
        /// </summary>
        private static float MinPresence => _minPresence == null ? 90f : Mathf.Max(ScalePresence, _minPresence.Value);
        /// <summary>
        /// Scaling always allows at least one player, with 20 as the default before binding.
        /// </summary>
        public static int ScaleMax => _scaleMax == null ? 20 : Mathf.Max(1, _scaleMax.Value);

        /// <summary>
        /// Registers every setting through ServerConfig. Until this runs, each getter falls back to
        /// the default written next to it.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            _enabled = ServerConfig.Bind(config, "WorldEvents", "Enabled", true,
                "World events in the open zones and world bosses");
            _eventsOn = ServerConfig.Bind(config, "WorldEvents", "EventsEnabled", true,
                "World events (rifts and invasions in the open zones) are drawn; off: only the world bosses run (a running event finishes)");
            _bossesOn = ServerConfig.Bind(config, "WorldEvents", "BossesEnabled", true,
                "World bosses wake; off: only the events run (a boss already awake finishes)");
            _minMinutes = ServerConfig.Bind(config, "WorldEvents", "MinMinutes", 120f,
                "One world event for the whole realm every MinMinutes... (in a zone drawn from the players online: WorldEventSchedule)");
            _maxMinutes = ServerConfig.Bind(config, "WorldEvents", "MaxMinutes", 180f,
                "... to MaxMinutes (never two at once)");
            _warnMinutes = ServerConfig.Bind(config, "WorldEvents", "WarnMinutes", 10f,
                "An event is announced realm-wide this long before it starts (time to travel there)");
            _bossMinHours = ServerConfig.Bind(config, "WorldEvents", "BossMinHours", 18f,
                "One world boss for the whole realm wakes every BossMinHours...");
            _bossMaxHours = ServerConfig.Bind(config, "WorldEvents", "BossMaxHours", 30f,
                "... to BossMaxHours after the last was beaten or went back to sleep (one awake at a time; saved: restarts don't reset it)");
            _bossHealth = ServerConfig.Bind(config, "WorldEvents", "BossHealthScale", 1f,
                "Multiplier on every world boss's and rift's health (tuning)");
            _minPresence = ServerConfig.Bind(config, "WorldEvents", "MinPresenceSeconds", 90f,
                "Time in an event's area that earns its rewards without 1% of the damage (healers)");
            _scaleMax = ServerConfig.Bind(config, "WorldEvents", "ScaleMaxPlayers", 20,
                "Rift and world boss health (and wave sizes) grow with at most this many players taking part");
            BindSchedule(config);
        }

        // ---- schedule state (state/worldevents/<world>.json) ---------------------

        private sealed class BossSave
        {
            public long next;          // next wake time (unix seconds), 0: free
            public long awakeSince;     // when it woke, 0: asleep
        }

        /// <summary>
        /// The saved schedule. JsonStore reads and writes its public fields, and Load rebuilds the
        /// dictionaries so that lookups ignore case.
        /// </summary>
        private sealed class StateFile
        {
            /// <summary>
            /// Unix seconds at which the next realm event is due. Zero means no timer has been
            /// drawn yet.
            /// </summary>
            public long nextRealmEvent;
            /// <summary>
            /// Unix seconds at which the next boss draw is due. Zero means none has been drawn yet.
            /// </summary>
            public long nextBossAt;
            /// <summary>
            /// Id of a boss that has been announced but not yet woken. pendingBossAt holds the unix
            /// second it wakes.
            /// </summary>
            public string pendingBoss;
            /// <summary>
            /// Id of the boss drawn most recently. ScheduleBoss passes it over when another zone
            /// can be drawn.
            /// </summary>
            public string lastBoss;
            public long pendingBossAt;
            public Dictionary<string, long> nextEvent = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, BossSave> bosses = new Dictionary<string, BossSave>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Days come from Today. Load drops every entry older than today, and drops a character
            /// once nothing is left.
            /// </summary>
            public Dictionary<string, Dictionary<string, int>> lockouts =
                new Dictionary<string, Dictionary<string, int>>(StringComparer.OrdinalIgnoreCase);   // name -> bossId->day
        }
        /// <summary>
        /// Wall-clock seconds are used for everything that is saved, so schedules survive restarts.
        /// Time.time is used for live fight timing.
        /// </summary>
        private static long Unix => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        private static StateFile _state = new StateFile();
        /// <summary>
        /// Key-and-phase signature of the listing last sent. Tick resends as soon as the current
        /// one differs.
        /// </summary>
        private static string _listSig = "";
        /// <summary>
        /// Peers that have received the listing. A peer not in this set makes Tick resend at once.
        /// </summary>
        private static readonly HashSet<long> Told = new HashSet<long>();
        /// <summary>
        /// Each missing prefab or creature spec is warned about once per process.
        /// </summary>
        private static readonly HashSet<string> Missing = new HashSet<string>();
        /// <summary>
        /// Name of the loaded world. A different name on the next Tick triggers Load.
        /// </summary>
        private static string _world;
        /// <summary>
        /// Next Time.time at which the half-second encounter pass runs.
        /// </summary>
        private static float _nextBoss;
        /// <summary>
        /// Next Time.time at which the listing is resent even if unchanged.
        /// </summary>
        private static float _nextList;
        private static float _nextTrack;
        /// <summary>
        /// Sequence number appended to each run key, so keys stay unique within a session.
        /// </summary>
        private static int _runSeq;
        /// <summary>
        /// Counter that makes result ids unique within a session.
        /// </summary>
        private static int _resultIds;

        // ---- diagnostics --------------------------------------------------------

        public static readonly List<string> Log = new List<string>();
        /// <summary>
        /// Human-readable outcome of the last event and boss draws, shown by Plan and Describe.
        /// </summary>
        public static string LastEventPick = ""; public static string LastBossPick = "";
        /// <summary>
        /// The last mechanic cast, with player count and targets, for tuning.
        /// </summary>
        public static string LastCast = "";
        /// <summary>
        /// Count of mechanics that have landed, and how many players the last one hit.
        /// </summary>
        public static int MechanicsLanded;
        public static int LastMechanicHits;
        /// <summary>
        /// Loot lines of recent boss kills, capped at 20 by NoteLoot.
        /// </summary>
        public static readonly List<string> LastLoot = new List<string>();
        /// <summary>
        /// Win, loss and sleep texts. They are shown for 30 s and dropped on the next AddResult
        /// after that.
        /// </summary>
        private static readonly List<Result> Results = new List<Result>();

        /// <summary>
        /// Keeps the last 100 notes in memory for the admin tools and writes each one to the plugin
        /// log.
        /// </summary>
        private static void Note(string text)
        {
            Log.Add(text);
            if (Log.Count > 100) Log.RemoveAt(0);
            Plugin.Log.LogInfo("World events: " + text);
        }

        /// <summary>
        /// One counted player: level and current zone. A null zone means outside every zone, or up
        /// in the sky layer.
        /// </summary>
        public class Who
        {
            public string Name;
            public int Level;
            public Zone In;
        }

        /// <summary>
        /// One zone's row of a draw. Fit, Over and There count players in band, above band and
        /// standing in the zone.
        /// </summary>
        public class ZoneWeight
        {
            public Zone Zone;
            public float Weight;
            public int Fit;
            public int Over;
            public int There;
            public string Why;
        }

        /// <summary>
        /// A connected player as the scheduler sees them: peer uid, character name and position.
        /// </summary>
        private class PeerView
        {
            public long Uid;
            public string Name;
            public Vector3 Pos;
        }

        /// <summary>
        /// One map listing row. Seconds counts down to start, to end, or to enrage, depending on
        /// what the row is.
        /// </summary>
        public class Entry
        {
            public string Key;
            public string Kind;
            public string Name;
            public string Phase;
            public Vector3 Pos;
            public float Radius;
            public float Seconds;
        }

        /// <summary>
        /// A recent outcome text. At is in Time.time, so it only means something within this
        /// session.
        /// </summary>
        private class Result
        {
            public string Id;
            public string Of;
            public string Text;
            public float At;
        }

        /// <summary>
        /// A mechanic that has been telegraphed and is waiting to land. When is the Time.time at
        /// which it lands.
        /// </summary>
        public class Windup
        {
            public MechanicDef Mechanic;
            public Vector3 At;
            public float When;             // landing time
            public float Radius;
            public float Damage;
        }

        /// <summary>Per player: what they did to this event or boss: damage dealt,
        /// seconds spent in its area, and when they were last seen.</summary>
        public sealed class Contribution
        {
            /// <summary>
            /// Damage is health taken off tracked targets. Presence counts one per once-a-second
            /// tick spent inside the fight's radius. LastSeen is a Time.time.
            /// </summary>
            public float Damage, Presence, LastSeen;
        }

        /// <summary>One share table for one event or boss: who did what, and who was
        /// around (for scaling).</summary>
        public sealed class Tally
        {
            /// <summary>
            /// Contributions keyed by character name, ignoring case.
            /// </summary>
            public readonly Dictionary<string, Contribution> By = new Dictionary<string, Contribution>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Sum of every contribution's damage. Eligible measures the 1% share against it.
            /// </summary>
            public float Total;

            /// <summary>
            /// Creates an empty contribution the first time a name is used, so callers can add to
            /// it straight away.
            /// </summary>
            public Contribution Of(string name)
            {
                if (!By.TryGetValue(name, out Contribution c)) By[name] = c = new Contribution();
                return c;
            }

            /// Players who count for scaling: seen within the window, with damage or
            /// enough presence.
            public int ScaleCount(float now, int cap) => ScaleCount(By.Values, now, ScaleWindow, ScalePresence, cap);

            /// <summary>
            /// Suppose three contributors, with the window at 30 s and presence needed at 10. One
            /// was last seen 40 s ago, one has no damage and 5 s presence, and one dealt damage.
            /// The count is 1.
            /// </summary>
            public static int ScaleCount(IEnumerable<Contribution> all, float now, float window, float minPresence, int cap)
            {
                int count = 0;
                foreach (Contribution c in all)
                {
                    if (now - c.LastSeen > window) continue;
                    if (c.Damage > 0f || c.Presence >= minPresence) count++;
                }
                // Never below 1, so an empty fight scales as one player, and never above the cap.
                // A cap under 1 is treated as 1.
                return Mathf.Clamp(count, 1, Mathf.Max(1, cap));
            }

            /// 1% of the damage, or enough time in the area.
            public bool Eligible(string name, float activeSeconds, float minPresence)
            {
                // A name that never dealt damage or stood in range is never eligible.
                if (!By.TryGetValue(name, out Contribution c)) return false;
                // With Total 10000, a player with 150 damage (1.5%) qualifies. The damage > 0
                // check keeps a fight with no damage at all from qualifying everyone.
                if (c.Damage > 0f && c.Damage >= Total * 0.01f) return true;
                // Time alone must reach the larger of the minimum and 40% of the active time. In a
                // 600 s fight with a 90 s minimum, that is 240 s.
                return c.Presence >= Mathf.Max(minPresence, activeSeconds * 0.4f);
            }
        }

        /// <summary>
        /// One event from its warning to its removal. Runs keeps finished runs for 90 s after they
        /// end.
        /// </summary>
        public sealed class Run
        {
            public string Key;             // def id and a sequence number
            public EventDef Def;
            public Zone Zone;
            public int Level;
            public Vector3 Spot;
            public Vector3 From;           // where attackers spawn from (assault)
            public string Camp;
            public string Phase = "soon";  // "soon" | "running" | "won" | "lost"
            /// <summary>
            /// Time.time values. StartsAt is when the warning ends, and EndsAt is set by Begin.
            /// </summary>
            public float StartsAt;
            public float EndsAt;

            // -- live state --
            public float RunningSince;
            /// <summary>
            /// Player count the rift and wave size are currently scaled for. NextScale is the
            /// earliest time it may change again.
            /// </summary>
            public int ScalePlayers = 1;
            public float NextScale;
            public float RiftMax;          // the rift's full health right now
            /// <summary>
            /// Waves spawned so far. WavesBeaten counts cleared waves and raises the reward.
            /// </summary>
            public int Wave;
            public int WavesBeaten;
            /// <summary>
            /// Players inside the radius this tick. A win needs at least one.
            /// </summary>
            public int Present;
            /// <summary>
            /// Time of the next wave. WaveStartedAt feeds the assault's wave timeout.
            /// </summary>
            public float NextWaveAt;
            public float WaveStartedAt;
            /// <summary>
            /// True while no wave is outstanding. It starts true, and SpawnWave sets it false until
            /// that wave's creatures are gone.
            /// </summary>
            public bool WaveCounted = true;
            /// <summary>
            /// Gate health from 0 to 100. It drops while attackers stand at the gate, and the
            /// assault is lost at 0.
            /// </summary>
            public float Integrity = 100f;
            /// <summary>
            /// ZDO of the rift. None until it has been spawned, and again once it is gone.
            /// </summary>
            public ZDOID Rift = ZDOID.None;
            /// The rift's current health as 0..1.
            public float RiftFrac = 1f;
            /// <summary>
            /// Mobs holds every living event creature. WaveMobs holds only the current assault
            /// wave, which decides when that wave is beaten.
            /// </summary>
            public readonly List<ZDOID> Mobs = new List<ZDOID>();
            public readonly List<ZDOID> WaveMobs = new List<ZDOID>();
            public readonly Tally Tally = new Tally();
            /// <summary>
            /// Set by Reward, so each run pays out at most once.
            /// </summary>
            public bool Rewarded;
            public float EndedAt;
            public bool Running => Phase == "running";
        }

        /// <summary>
        /// An awake world boss. It is rebuilt after a restart from the saved awake time and the
        /// lair search.
        /// </summary>
        public class BossRun
        {
            public WorldBossDef Def;
            public Zone Zone;
            /// <summary>
            /// The lair, which is the spawn point, the leash centre and where Reset sends the boss
            /// back.
            /// </summary>
            public Vector3 Home;
            public bool Engaged;
            public bool Enraged;
            public float EngagedAt;
            public float LastNear;
            public float NextScale;
            public int Present;
            public ZDOID Zdo = ZDOID.None;
            /// <summary>
            /// Time.time when the boss left its leash range. −1 means it is inside.
            /// </summary>
            public float OutsideSince = -1f;
            /// <summary>
            /// The boss's last seen health as a fraction. Under 0.25 when its ZDO vanishes, it
            /// counts as killed.
            /// </summary>
            public float LastHealth = 1f;
            public int ScalePlayers = 1;
            /// <summary>
            /// One slot per mechanic. 0 means not armed yet, a positive value is the next cast
            /// time, and −1 means a one-shot that is spent.
            /// </summary>
            public float[] NextAt = new float[0];
            /// <summary>
            /// Casts per mechanic. The count is passed to Cast so pulse damage can grow with each
            /// cast.
            /// </summary>
            public int[] Casts = new int[0];
            public readonly List<Windup> Windups = new List<Windup>();
            public readonly List<ZDOID> Adds = new List<ZDOID>();
            /// <summary>
            /// Replaced with a fresh table on Reset, which drops the credit earned before the
            /// reset.
            /// </summary>
            public Tally Tally = new Tally();
        }

        /// <summary>
        /// Runs in every phase, including ended ones waiting out their 90 s.
        /// </summary>
        public readonly static List<Run> Runs = new List<Run>();

        /// Awake world bosses by id.
        public readonly static Dictionary<string, BossRun> Bosses = new Dictionary<string, BossRun>(StringComparer.OrdinalIgnoreCase);

        /// ZDO -> the tally its damage counts for: a boss, its adds, a rift, or an
        /// event's creatures.
        private readonly static Dictionary<ZDOID, Tally> Owners = new Dictionary<ZDOID, Tally>();
        /// <summary>
        /// Boss lairs found this session. Load and a lost network clear them, and a failed search
        /// is not stored, so it is tried again.
        /// </summary>
        private readonly static Dictionary<string, Vector3> BossSpots = new Dictionary<string, Vector3>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Only ready peers that have a character are listed. The name comes from CharacterServer
        /// when it knows the uid, and the position from the character's ZDO, with the peer's
        /// reference position as fallback.
        /// </summary>
        private static List<PeerView> Peers()
        {
            var list = new List<PeerView>();
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (!peer.IsReady() || peer.m_characterID.IsNone()) continue;
                string name = CharacterServer.CharacterOf(peer.m_uid) ?? peer.m_playerName;
                ZDO zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
                list.Add(new PeerView { Uid = peer.m_uid, Name = name, Pos = zdo != null ? zdo.GetPosition() : peer.GetRefPos() });
            }
            // A listen-server host isn't in its own peer list, so the local player is added by
            // hand.
            if (!ZNet.instance.IsDedicated() && Player.m_localPlayer != null)
                list.Add(new PeerView { Uid = ZNet.GetUID(), Name = Player.m_localPlayer.GetPlayerName(), Pos = Player.m_localPlayer.transform.position });
            return list;
        }

        /// <summary>
        /// Called often, and throttled inside: encounters run every 0.5 s, scheduling, runs and the
        /// listing every 1 s, trackers every 2 s.
        /// </summary>
        public static void Tick()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null ||
                ZNetScene.instance == null || ZDOMan.instance == null)
            {
                // Session state is only wiped once the network is gone, that is, after leaving the
                // world. A singleton that is briefly missing only skips this call.
                if (ZNet.instance == null)
                {
                    Runs.Clear(); Bosses.Clear(); Owners.Clear(); BossSpots.Clear();
                    _world = null; _swept = false; Told.Clear();
                }
                return;
            }
            string world = ZNet.instance.GetWorldName();
            if (string.IsNullOrEmpty(world)) return;
            // A new world replaces the saved state and clears every live run and boss from the old
            // one.
            if (_world != world) Load(world);
            // Saves happen at most once per ScalePresence (10 s), and only after something has
            // marked the state dirty.
            if (_dirty && Time.time >= _nextSave) Save();
            // Spot searches need the world generator and the camps, so nothing runs until both
            // exist.
            if (WorldGenerator.instance == null || Camps.All.Count == 0) return;
            // The sweep is repeated until the leftover index is ready, and it finishes once.
            if (!_swept) _swept = Sweep();
            if (Time.time >= _nextBoss)
            {
                _nextBoss = Time.time + 0.5f;
                // Iterates a copy of the awake bosses.
                foreach (BossRun b in Bosses.Values.ToList()) Encounter(b);
            }
            if (Time.time < _next) return;
            _next = Time.time + 1f;
            List<PeerView> peers = Peers();
            // Drawing happens only where the realm group allows it. Otherwise a boss warned
            // through StartForSync is still woken here when its time comes.
            if (Enabled && WorldEventSync.MaySchedule)
            {
                if (EventsOn) ScheduleEvents(peers);
                if (BossesOn) ScheduleBoss(peers);
            }
            else if (Enabled && BossesOn)
                WakePendingBoss();
            WorldEventSync.Tick();
            // A copy, because TickRun removes runs whose 90 s after the end have passed.
            foreach (Run r in Runs.ToList()) TickRun(r, peers);
            TickBosses(peers);
            // The listing is resent on its 30 s timer, when its key and phase signature changes,
            // or when some peer hasn't received it yet.
            if (Time.time >= _nextList || ListSignature() != _listSig || peers.Any(p => !Told.Contains(p.Uid)))
                SendList(peers);
            if (Time.time >= _nextTrack)
            {
                _nextTrack = Time.time + 2f;
                SendTrack(peers);
            }
        }

        /// Start an event: warned for `warnSeconds`, at `at` or a spot of its own.
        /// Returns why not, or null.
        public static string Start(EventDef def, float warnSeconds, Vector3? at, out Run run)
        {
            // run stays null on every failure path.
            run = null;
            Zone zone = WorldEventDefs.ZoneOf(def.zone);
            if (zone == null) return "no such zone " + def.zone;
            if (!OpenZones.IsOpen(zone)) return "the " + zone.Name + " is closed";
            // The same definition can't run twice. This also holds while an ended run of it is
            // still in Runs.
            if (Runs.Any(r => r.Def == def)) return "already running";
            // Only a warned or running run blocks. An ended one waiting for removal does not.
            Run on = Runs.FirstOrDefault(r => r.Phase == "soon" || r.Running);
            if (on != null) return on.Def.name + " is on: one world event at a time";
            var made = new Run { Def = def, Zone = zone, Level = WorldEventDefs.LevelOf(zone) };
            // The sequence number keeps keys unique, for example "def:7". Repeat runs of one
            // definition therefore also draw different spots, since the key seeds the search.
            made.Key = def.id + ":" + (++_runSeq).ToString(CultureInfo.InvariantCulture);
            Camps.Camp camp = Camps.Get(def.camp);
            if (def.type == "assault")
            {
                if (camp == null) return "no camp " + def.camp;
                if (Runs.Any(r => r.Camp == camp.Id)) return camp.Name + " is already in an event";
                made.Camp = camp.Id;
                // The gate and the spawn point both come from the camp's ward. No dry bearing
                // means no assault.
                if (!GateOf(camp, made.Key, out made.Spot, out made.From)) return "no dry ground around " + camp.Name;
            }
            else if (def.type == "rift")
            {
                // Without an explicit spot, the search rings out from the camp, or else from the
                // start temple, or else from the world origin.
                Vector3? spot = at ?? RiftSpot(zone, camp, made.Key);
                if (!spot.HasValue) return "no spot for a rift in the " + zone.Name;
                made.Spot = made.From = spot.Value;
            }
            else return "unknown type " + def.type;
            // An assault always happens at its camp's gate, so an explicit spot is refused.
            if (at.HasValue && def.type == "assault") return "an assault is always at its camp";
            // Any run, even an ended one, keeps a new run 400 m away.
            Run near = Runs.FirstOrDefault(r => Utils.DistanceXZ(r.Spot, made.Spot) < 400f);
            if (near != null) return "too close to " + near.Def.name;
            made.StartsAt = Time.time + Mathf.Max(0f, warnSeconds);
            Runs.Add(made);
            run = made;
            string where = def.type == "assault" ? camp.Name : "the " + zone.Name;
            // Warnings of a minute or more are shown in minutes, so 600 reads "10 min" and 45
            // reads "45 s". A zero warning skips this and relies on Begin's message.
            if (warnSeconds > 0f)
                Announce(string.Format("World event in {0}: {1} (levels {2}-{3}, {4}). It is marked on the map.",
                    warnSeconds >= 60f ? Mathf.RoundToInt(warnSeconds / 60f) + " min" : Mathf.RoundToInt(warnSeconds) + " s",
                    def.name, zone.Min, zone.Max, where));
            Note(string.Format("{0} at {1:0},{2:0} in {3:0} s", def.id, made.Spot.x, made.Spot.z, warnSeconds));
            // With no warning, the run starts at once, in the same call.
            if (warnSeconds <= 0f) Begin(made);
            return null;
        }

        /// <summary>
        /// Moves a run into its running phase and announces it.
        /// </summary>
        private static void Begin(Run r)
        {
            r.Phase = "running";
            r.RunningSince = Time.time;
            r.EndsAt = Time.time + r.Def.minutes * 60f;
            // The first wave is due immediately, on the next TickRun.
            r.NextWaveAt = Time.time;
            Announce($"World event: {r.Def.name}! {r.Def.objective} ({Mathf.RoundToInt(r.Def.minutes)} min).");
        }

        /// A camp's gate (dry ground just outside its ward) and where attackers come
        /// from, on a bearing drawn from the seed.
        private static bool GateOf(Camps.Camp camp, string seed, out Vector3 gate, out Vector3 from)
        {
            // Searches bearings around the camp for a gate on dry, lava-free ground. The seed
            // fixes where the search starts, so one run key always gives the same gate.
            WorldGenerator gen = WorldGenerator.instance;
            float ward = Camps.WardRadiusOf(camp);
            // Dry means at least 1 m above water, or 0.2 m in a swamp, where most ground sits
            // barely above water.
            float dry = (ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f) +
                        (gen.GetBiome(camp.Position.x, camp.Position.z, 0.02f, false) == Heightmap.Biome.Swamp ? 0.2f : 1f);
            // The hash picks a starting bearing (hash mod 360 degrees). 24 steps of 15° then cover
            // the whole circle.
            uint hash = QuestAreas.Hash(seed);
            // Reaches are tried from far to near: 75, 55 and 40 m past the ward. Only if no
            // bearing works at any reach does the search fail.
            foreach (float reach in new[] { 75f, 55f, 40f })
            {
                for (int i = 0; i < 24; i++)
                {
                    float angle = ((hash % 360u) + i * 15f) * Mathf.Deg2Rad;
                    var dir = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                    // The gate is 20 m outside the ward. The spawn point is further out along the
                    // same bearing.
                    Vector3 near = camp.Position + dir * (ward + 20f);
                    Vector3 far = camp.Position + dir * (ward + reach);
                    // Both points must be dry and free of lava. A point in water makes the whole
                    // bearing fail at that reach.
                    if (gen.GetHeight(near.x, near.z) < dry || gen.GetHeight(far.x, far.z) < dry) continue;
                    if (ZoneSystem.IsLavaPreHeightmap(near, 0.3f) || ZoneSystem.IsLavaPreHeightmap(far, 0.3f)) continue;
                    gate = new Vector3(near.x, gen.GetHeight(near.x, near.z), near.z);
                    from = new Vector3(far.x, gen.GetHeight(far.x, far.z), far.z);
                    return true;
                }
            }
            // Both outs are zero when this returns false.
            gate = from = Vector3.zero;
            return false;
        }

        /// <summary>
        /// Rifts go 300 to 1400 m from their origin and avoid other events and lairs.
        /// </summary>
        private static Vector3? RiftSpot(Zone zone, Camps.Camp camp, string seed) =>
            FindSpot(zone, camp != null ? camp.Position : WorldUtil.TryGetStartTemple(out Vector3 temple) ? temple : Vector3.zero,
                300f, 1400f, seed, true);

        /// Rings around `origin`: dry, flat-ish ground in the zone's biome, away from
        /// camps (and, if asked, from other events and boss lairs). A second pass
        /// accepts rough ground.
        private static Vector3? FindSpot(Zone zone, Vector3 origin, float minDist, float maxDist, string seed, bool avoidEvents)
        {
            // Rings outward from origin, every 50 m, until one point fits. The seed turns the
            // start angle, so the same seed and world always give the same spot.
            WorldGenerator gen = WorldGenerator.instance;
            // Dry means 2 m above water, or 0.6 m in a swamp.
            float dry = (ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f) +
                        (zone.Biome == Heightmap.Biome.Swamp ? 0.6f : 2f);
            // The hash picks the start angle in tenths of a degree: 0–3599 scaled to 0–2π.
            float start = (QuestAreas.Hash(seed) % 3600u) / 3600f * 2f * Mathf.PI;
            for (int pass = 0; pass < 2; pass++)
            {
                for (float dist = minDist; dist <= maxDist; dist += 50f)
                {
                    // Roughly one sample per 40 m of circumference, never fewer than 16. At 300 m
                    // that is round(2π·300/40) = 47 points.
                    int steps = Mathf.Max(16, Mathf.RoundToInt(2f * Mathf.PI * dist / 40f));
                    for (int i = 0; i < steps; i++)
                    {
                        float angle = start + i * 2f * Mathf.PI / steps;
                        float x = origin.x + Mathf.Cos(angle) * dist;
                        float z = origin.z + Mathf.Sin(angle) * dist;
                        // The point must lie in the zone's own biome, at the same sampling the
                        // gate search uses.
                        if (gen.GetBiome(x, z, 0.02f, false) != zone.Biome) continue;
                        float y = gen.GetHeight(x, z);
                        if (y < dry || ZoneSystem.IsLavaPreHeightmap(new Vector3(x, 0f, z), 0.3f)) continue;
                        // The first pass only takes ground with height steps of at most 4 m. The
                        // second pass retries every ring without that limit.
                        if (pass == 0 && Rough(gen, x, z, y, dry) > 4f) continue;
                        var at = new Vector3(x, y, z);
                        // Stays 120 m beyond each camp's no-build radius and 150 m from fixed
                        // bandit camps. Patrol camps are ignored.
                        if (Camps.All.Any(c => Utils.DistanceXZ(c.Position, at) < CampNoBuild.LegacyRadiusOf(c) + 120f)) continue;
                        if (BanditCamps.All.Any(c => !c.Patrol && Utils.DistanceXZ(c.Center, at) < 150f)) continue;
                        // Only when asked, stays 400 m from any run and 200 m from any boss lair
                        // already found this session.
                        if (avoidEvents && Runs.Any(rr => Utils.DistanceXZ(rr.Spot, at) < 400f)) continue;
                        if (avoidEvents && BossSpots.Values.Any(b => Utils.DistanceXZ(b, at) < 200f)) continue;
                        return at;
                    }
                }
            }
            return null;
        }

        /// Largest height step to the ground 12 m around; 99 when any of it is wet.
        private static float Rough(WorldGenerator gen, float x, float z, float y, float dry)
        {
            // Samples 8 points, one every 45°, 12 m from the spot.
            float most = 0f;
            for (int i = 0; i < 8; i++)
            {
                float angle = i * Mathf.PI / 4f;
                float h = gen.GetHeight(x + Mathf.Cos(angle) * 12f, z + Mathf.Sin(angle) * 12f);
                // Any wet sample returns 99, which is far above the 4 m limit, so the first pass
                // always rejects it.
                if (h < dry) return 99f;
                most = Mathf.Max(most, Mathf.Abs(h - y));
            }
            return most;
        }

        /// A world boss's lair (found once per session).
        public static Vector3? BossSpot(WorldBossDef def)
        {
            // The lair is fixed per boss for the session. The seed depends only on the boss id, so
            // the search gives the same spot again after a restart.
            if (BossSpots.TryGetValue(def.id, out Vector3 known)) return known;
            Zone zone = WorldEventDefs.ZoneOf(def.zone);
            Camps.Camp camp = Camps.Get(def.camp);
            // Without its zone or the world generator there is no lair, and nothing is cached.
            if (zone == null || WorldGenerator.instance == null) return null;
            Vector3 origin = camp != null ? camp.Position : WorldUtil.TryGetStartTemple(out Vector3 temple) ? temple : Vector3.zero;
            // Searches from the boss's set distance out to 1500 m past it. Other events are not
            // avoided here.
            Vector3? spot = FindSpot(zone, origin, def.distance, def.distance + 1500f, "worldboss:" + def.id, false);
            if (spot.HasValue) BossSpots[def.id] = spot.Value;
            return spot;
        }

        /// <summary>
        /// Whether the zone at a point is loaded here. Creatures and rifts only spawn into loaded
        /// zones.
        /// </summary>
        private static bool Loaded(Vector3 p) => ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(p);

        /// <summary>
        /// Uses the loaded ground when there is one, and the generated height otherwise, then lifts
        /// the point 0.3 m so the spawned object doesn't clip into the ground.
        /// </summary>
        private static Vector3 Ground(Vector3 p) =>
            new Vector3(p.x, (ZoneSystem.instance.GetGroundHeight(p, out float h) ? h : WorldGenerator.instance.GetHeight(p.x, p.z)) + 0.3f, p.z);

        /// <summary>
        /// With waveSize 4, perPlayer 1.5 and 3 players the size is 4 + round(1.5·2) = 7, clamped
        /// to between 1 and maxWave.
        /// </summary>
        private static int WaveSize(Run r) =>
            Mathf.Clamp(r.Def.waveSize + Mathf.RoundToInt(r.Def.perPlayer * (r.ScalePlayers - 1)), 1, Mathf.Max(1, r.Def.maxWave));

        /// <summary>
        /// Advances one run by one second. It handles the warning, time spent in range, scaling and
        /// the type-specific step, then times the run out.
        /// </summary>
        private static void TickRun(Run r, List<PeerView> peers)
        {
            float now = Time.time;
            if (r.Phase == "soon")
            {
                // Once the warning is over, the run begins. The next tick does the rest.
                if (now >= r.StartsAt) Begin(r);
                return;
            }
            if (!r.Running)
            {
                // An ended run stays 90 s and is then removed, together with its creatures and
                // rift.
                if (now - r.EndedAt > 90f) Remove(r);
                return;
            }
            // Presence rises by one per tick, which this once-a-second call turns into seconds.
            r.Present = 0;
            foreach (PeerView p in peers)
            {
                if (Utils.DistanceXZ(p.Pos, r.Spot) > r.Def.radius) continue;
                r.Present++;
                Contribution c = r.Tally.Of(p.Name);
                c.Presence += 1f;
                c.LastSeen = now;
            }
            // Scaling follows recent contributors, not just the players present. A change waits
            // for ScaleEvery since the last one.
            int n = r.Tally.ScaleCount(now, ScaleMax);
            if (n != r.ScalePlayers && now >= r.NextScale)
            {
                r.ScalePlayers = n;
                r.NextScale = now + ScaleEvery;
                ScaleRift(r);
            }
            // Dead or gone creatures leave both lists first, so the win and wave checks below only
            // see living ones.
            Prune(r.Mobs);
            Prune(r.WaveMobs);
            if (r.Def.type == "assault") Assault(r, now);
            else Rift(r, now);
            // Checked after the type step, so a win or loss in the same tick comes first.
            if (r.Running && now >= r.EndsAt) End(r, false, "Time ran out.");
        }

        /// <summary>
        /// Drops ids whose ZDO is gone, or whose instance here is dead.
        /// </summary>
        private static void Prune(List<ZDOID> list) =>
            list.RemoveAll(id => ZDOMan.instance.GetZDO(id) == null || Dead(id));

        /// <summary>
        /// A creature not instanced here never counts as dead. Only its missing ZDO removes it from
        /// the lists.
        /// </summary>
        private static bool Dead(ZDOID id)
        {
            GameObject go = ZNetScene.instance.FindInstance(id);
            Character c = go != null ? go.GetComponent<Character>() : null;
            return c != null && c.IsDead();
        }

        /// <summary>
        /// Runs one tick of an assault: counting beaten waves, checking for a win, spawning waves
        /// and letting attackers at the gate wear it down.
        /// </summary>
        private static void Assault(Run r, float now)
        {
            // Waves spawn only while both the spawn point and the gate are loaded.
            bool loaded = Loaded(r.From) && Loaded(r.Spot);
            // A wave counts as beaten once all its creatures are gone. The next one comes waveGap
            // seconds later, and no message follows the last wave.
            if (r.WaveMobs.Count == 0 && !r.WaveCounted)
            {
                r.WaveCounted = true;
                r.WavesBeaten++;
                r.NextWaveAt = now + r.Def.waveGap;
                if (r.Wave < r.Def.waves)
                    Tell(r, $"Wave {r.Wave} of {r.Def.waves} beaten. The next comes in {Mathf.RoundToInt(r.Def.waveGap)} s.");
            }
            // A win needs every wave spawned, the last one beaten, no creature alive from any
            // wave, and someone at the gate. With nobody there, it waits until someone arrives or
            // time runs out.
            if (r.Wave >= r.Def.waves && r.WaveCounted && r.Mobs.Count == 0 && r.Present > 0)
            {
                End(r, true, "The gate held.");
                return;
            }
            // A wave spawns when it is the first, when the last is beaten and its gap has passed,
            // or when waveTimeout has passed since the last one started even with it still alive.
            if ((r.Wave == 0 || r.WaveCounted && now >= r.NextWaveAt || now - r.WaveStartedAt > r.Def.waveTimeout) &&
                r.Wave < r.Def.waves && loaded)
                SpawnWave(r, now);
            // Creatures within 14 m of the gate count as attacking it.
            int atGate = 0;
            foreach (ZDOID id in r.Mobs)
            {
                ZDO zdo = ZDOMan.instance.GetZDO(id);
                if (zdo != null && Utils.DistanceXZ(zdo.GetPosition(), r.Spot) < 14f) atGate++;
            }
            if (atGate > 0)
            {
                // Each attacker costs breach × 0.25 per tick. With breach 2 and 3 attackers, that
                // is 1.5 a second, so a full gate falls in about 67 s.
                r.Integrity = Mathf.Max(0f, r.Integrity - atGate * r.Def.breach * 0.25f);
                if (r.Integrity <= 0f) End(r, false, "The attackers broke through the gate.");
            }
        }

        private static void SpawnWave(Run r, float now)
        {
            if (!r.WaveCounted && r.WaveMobs.Count > 0) r.WaveCounted = true;
            // Creatures of the previous wave stay in Mobs, but WaveMobs is cleared, so only this
            // wave decides when it counts as beaten.
            r.Wave++;
            r.WaveStartedAt = now;
            r.WaveCounted = false;
            r.WaveMobs.Clear();
            var specs = new List<string>();
            int size = WaveSize(r);
            // Each creature is drawn at random from the run's mobs. The last wave also gets every
            // entry of finalWave.
            for (int i = 0; i < size; i++) specs.Add(r.Def.mobs[UnityEngine.Random.Range(0, r.Def.mobs.Count)]);
            if (r.Wave == r.Def.waves) specs.AddRange(r.Def.finalWave);
            foreach (string spec in specs)
            {
                // Attackers spawn within 9 m of the spawn point, at a level drawn from the run
                // level up to the zone's maximum.
                Character c = SpawnCreature(spec, r.From, 9f, r, "event|" + r.Key, 0, null);
                if (c == null) continue;
                ZDO zdo = c.GetComponent<ZNetView>().GetZDO();
                // The gate becomes their patrol point, which makes them walk to it.
                zdo.Set(ZDOVars.s_patrolPoint, r.Spot);
                zdo.Set(ZDOVars.s_patrol, true);
                r.WaveMobs.Add(zdo.m_uid);
                r.Mobs.Add(zdo.m_uid);
            }
            // If nothing could spawn, the wave counts as beaten at once, so the run doesn't wait
            // forever for kills.
            if (r.WaveMobs.Count == 0) r.WaveCounted = true;
            Tell(r, r.Wave == r.Def.waves
                ? $"The last wave! ({r.WaveMobs.Count} attackers)"
                : $"Wave {r.Wave} of {r.Def.waves}: {r.WaveMobs.Count} attackers.");
        }

        /// <summary>
        /// Runs one tick of a rift: spawning the rift itself, winning when it is destroyed, and
        /// spilling waves on a timer up to a cap.
        /// </summary>
        private static void Rift(Run r, float now)
        {
            // The rift object spawns once its spot is loaded. Waves start on a later tick.
            if (r.Rift.IsNone())
            {
                if (!Loaded(r.Spot)) return;
                SpawnRift(r);
                return;
            }
            ZDO zdo = ZDOMan.instance.GetZDO(r.Rift);
            // A rift ZDO that no longer exists means players destroyed it, which is the win.
            if (zdo == null)
            {
                r.Rift = ZDOID.None;
                End(r, true, "The rift is closed.");
                return;
            }
            // Kept as a fraction for the listing. Until RiftMax is known it reads as full.
            r.RiftFrac = r.RiftMax > 0f ? Mathf.Clamp01(zdo.GetFloat(ZDOVars.s_health, r.RiftMax) / r.RiftMax) : 1f;
            // Waves need their time, a loaded spot, and room under maxAlive.
            if (now < r.NextWaveAt || !Loaded(r.Spot) || r.Mobs.Count >= r.Def.maxAlive) return;
            r.NextWaveAt = now + r.Def.waveEvery;
            r.Wave++;
            // Only the room left is filled. With maxAlive 12, 9 alive and a wave size of 5, three
            // spawn.
            int count = Mathf.Min(WaveSize(r), r.Def.maxAlive - r.Mobs.Count);
            for (int i = 0; i < count; i++)
            {
                Character c = SpawnCreature(r.Def.mobs[UnityEngine.Random.Range(0, r.Def.mobs.Count)], r.Spot, 10f, r, "event|" + r.Key, 0, null);
                if (c == null) continue;
                ZDO mob = c.GetComponent<ZNetView>().GetZDO();
                mob.Set(ZDOVars.s_patrolPoint, r.Spot);
                mob.Set(ZDOVars.s_patrol, true);
                r.Mobs.Add(mob.m_uid);
            }
            // Every wave before the current one counts as beaten, and this count raises the win
            // reward.
            if (r.Wave > 1) r.WavesBeaten = r.Wave - 1;
            Tell(r, $"The rift spills out wave {r.Wave}!");
        }

        private static void SpawnRift(Run r)
        {
            // Spawns the rift object at the run's spot, tags it, scales its health and registers
            // it for damage credit.
            GameObject prefab = ZNetScene.instance.GetPrefab("MMO_WorldRift");
            if (prefab == null)
            {
                // Warns only once. The run keeps trying every tick while the prefab is missing.
                if (Missing.Add("rift")) Plugin.Log.LogWarning("World events: no rift prefab");
                return;
            }
            GameObject go = UnityEngine.Object.Instantiate(prefab, Ground(r.Spot), Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            ZNetView view = go.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
            {
                UnityEngine.Object.Destroy(go);
                return;
            }
            ZDO zdo = view.GetZDO();
            // The tag lets the next session's Sweep find and remove it.
            zdo.Set(TagKey, "rift|" + r.Key);
            r.Rift = zdo.m_uid;
            // Zero makes ScaleRift treat the new rift as being at full health.
            r.RiftMax = 0f;
            ScaleRift(r);
            // Hits on the rift are credited to the run's tally.
            Owners[zdo.m_uid] = r.Tally;
        }

        /// The rift's full health follows the players taking part; its current health
        /// keeps its fraction.
        private static void ScaleRift(Run r)
        {
            // Only the ZDO's owner writes health. Elsewhere the call changes nothing, and RiftMax
            // keeps its old value.
            ZDO zdo = r.Rift.IsNone() ? null : ZDOMan.instance.GetZDO(r.Rift);
            if (zdo == null || !zdo.IsOwner()) return;
            float max = RiftHealth(r.Def, r.ScalePlayers);
            // Current health keeps its fraction. At 4000 of 10000 (0.4), a new maximum of 15000
            // sets health to 6000.
            float frac = r.RiftMax > 0f ? Mathf.Clamp01(zdo.GetFloat(ZDOVars.s_health, r.RiftMax) / r.RiftMax) : 1f;
            r.RiftMax = max;
            zdo.Set(RiftMaxKey, max);
            zdo.Set(ZDOVars.s_health, max * frac);
        }

        /// <summary>
        /// With riftHealth 5000, riftPerPlayer 0.5 and 3 players: 5000 × (1 + 0.5·2) = 10000, times
        /// the tuning scale. The player count is clamped to between 1 and ScaleMax.
        /// </summary>
        public static float RiftHealth(EventDef def, int n) =>
            def.riftHealth * (1f + def.riftPerPlayer * (Mathf.Clamp(n, 1, ScaleMax) - 1)) * BossHealthScale;

        /// <summary>
        /// Uses the same formula as rift health: base health times the tuning scale, plus perPlayer
        /// for each player above the first.
        /// </summary>
        public static float BossHealth(WorldBossDef def, int n) =>
            def.health * BossHealthScale * (1f + def.perPlayer * (Mathf.Clamp(n, 1, ScaleMax) - 1));

        private static Character SpawnCreature(string spec, Vector3 near, float spread, Run r, string tag, int level = 0, Tally tally = null)
        {
            // Resolve turns a spec into a prefab name and an optional rank suffix. An unknown spec
            // is warned about once and spawns nothing.
            string prefabName = WorldEventDefs.Resolve(spec, out string rankSpec);
            if (prefabName == null)
            {
                if (Missing.Add(spec)) Plugin.Log.LogWarning("World events: no creature '" + spec + "'");
                return null;
            }
            // Boss adds pass no run. They get no zone, and their level comes from the caller.
            Zone zone = r != null ? r.Zone : null;
            MobRank rank = MobRank.Normal;
            // A run's rank applies to all its creatures. Normal ones can roll up to Elite by
            // eliteChance, and a rank in the spec overrides both.
            if (r != null)
            {
                rank = RaidMob.ParseRank(r.Def.rank);
                if (rank == MobRank.Normal && UnityEngine.Random.value < r.Def.eliteChance) rank = MobRank.Elite;
            }
            if (rankSpec != null) rank = RaidMob.ParseRank(rankSpec);
            // Scatters the spawn within spread metres on the ground, then hands the point to
            // GuardGround.Free.
            Vector2 offset = UnityEngine.Random.insideUnitCircle * spread;
            Vector3 pos = GuardGround.Free(Ground(near + new Vector3(offset.x, 0f, offset.y)), 10f);
            GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
            Character c;
            // Human prefabs spawn through the bandit-camp code. Anything else is instantiated with
            // a random facing.
            if (HumanRoster.IsHuman(prefabName))
                c = BanditCamps.SpawnHuman(prefab, pos, -1);
            else
            {
                c = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f)).GetComponent<Character>();
                c?.GetBaseAI()?.SetPatrolPoint();
            }
            ZNetView view = c != null ? c.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid()) return null;
            // Tags the creature with its run or boss, so leftovers can be found later.
            view.GetZDO().Set(TagKey, tag);
            WorldEventPatches.Untamable(c);
            // An explicit level wins. Otherwise the level is drawn from the run level up to the
            // zone's maximum (the integer Range excludes its top, hence +1), or set to 1 without a
            // zone.
            int mobLevel = level > 0 ? level : zone != null ? UnityEngine.Random.Range(r.Level, zone.Max + 1) : 1;
            MobLevels.SetZoneLevel(c, mobLevel);
            MobLevels.SetRank(c, rank);
            if (HumanRoster.TryParse(prefabName, out HumanRoster.Band band, out Archetype archetype) && archetype == Archetype.Leader)
                BanditCamps.MakeLeader(c, band);
            // Damage to this creature counts for the given tally or the run's. A null entry is
            // ignored by OnDamage.
            Owners[view.GetZDO().m_uid] = tally ?? (r != null ? r.Tally : null);
            return c;
        }

        private static void End(Run r, bool won, string why)
        {
            // Only a running run can end, so a second End does nothing.
            if (!r.Running) return;
            r.Phase = won ? "won" : "lost";
            r.EndedAt = Time.time;
            // A lost rift is removed at once. A won rift is already gone, or stays until Remove
            // clears the run.
            if (!won && !r.Rift.IsNone())
            {
                DestroyZdo(r.Rift);
                r.Rift = ZDOID.None;
            }
            string text = won ? r.Def.name + ": victory! " + why : r.Def.name + ": failed. " + why;
            Announce(text);
            AddResult(r.Key, text);
            Note($"{r.Def.id} {(won ? "won" : "lost")}: {why} ({r.Tally.By.Count} took part, waves {r.WavesBeaten})");
            // Only a win pays out and counts in the realm digest.
            if (won)
            {
                Reward(r);
                RealmDigest.OnEventWon();
            }
        }

        private static void Remove(Run r)
        {
            // Removes everything the run spawned, including stragglers of older waves, then drops
            // every damage-credit entry that points at its tally.
            foreach (ZDOID id in r.Mobs) DestroyZdo(id);
            if (!r.Rift.IsNone()) DestroyZdo(r.Rift);
            foreach (ZDOID id in Owners.Where(kv => kv.Value == r.Tally).Select(kv => kv.Key).ToList())
                Owners.Remove(id);
            Runs.Remove(r);
        }

        /// Admin: end a run now (won or called off); it is cleared on the next tick.
        public static void Stop(Run r, bool won)
        {
            // A warned run is first made running, so End accepts it.
            if (r.Phase == "soon")
            {
                r.Phase = "running";
                r.RunningSince = Time.time;
            }
            if (r.Running) End(r, won, won ? "Ended by an admin." : "Called off.");
            // Backdating EndedAt past TickRun's 90 s makes the run removed on the next one-second
            // pass.
            r.EndedAt = Time.time - 100f;
        }

        private static void DestroyZdo(ZDOID id)
        {
            // Missing ZDOs are ignored.
            ZDO zdo = ZDOMan.instance.GetZDO(id);
            if (zdo == null) return;
            ZNetView view = ZNetScene.instance.FindInstance(zdo);
            // An instanced object is claimed and destroyed through the scene. A ZDO with no
            // instance here is claimed by this session and destroyed directly.
            if (view != null && view.IsValid())
            {
                view.ClaimOwnership();
                ZNetScene.instance.Destroy(view.gameObject);
                return;
            }
            zdo.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(zdo);
        }

        private static bool Sweep()
        {
            // The index is built once. Later calls only check whether it is ready.
            if (_leftovers == null)
            {
                var prefabs = new HashSet<int>();
                // Tracks non-player creatures and the rift, but only ZDOs that carry the event
                // tag.
                foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                {
                    if (prefab == null) continue;
                    if ((prefab.GetComponent<Character>() != null && prefab.GetComponent<Player>() == null) ||
                        prefab.name == "MMO_WorldRift")
                        prefabs.Add(prefab.name.GetStableHashCode());
                }
                _leftovers = WorldIndex.TrackWhere("worldEventLeftovers",
                    z => prefabs.Contains(z.GetPrefab()) && z.GetString(TagKey, "").Length > 0);
            }
            // Until the index is ready, nothing is removed, and Tick calls again.
            if (!_leftovers.Ready) return false;
            List<ZDOID> leftovers = _leftovers.IdsNow();
            // Every tagged leftover goes, and the count is logged.
            foreach (ZDOID id in leftovers) DestroyZdo(id);
            if (leftovers.Count > 0)
                Note($"removed {leftovers.Count} creatures and rifts of the last session's events");
            return true;
        }

        /// Every ZDO that belongs to an event or a boss but isn't current content (a
        /// session that died mid-run): swept at the first tick.
        private static bool _swept;
        private static ZdoSet _leftovers;
        private static float _next;

        /// Damage hook: credits a player's hit to the fight its target belongs to.
        public static void OnDamage(ZDOID target, long peer, float lost)
        {
            // Cheap early exits: no loss, no attacker, or nothing tracked at all.
            if (lost <= 0f || peer == 0 || Owners.Count == 0) return;
            if (!Owners.TryGetValue(target, out Tally key) || key == null) return;
            // Damage from game-master peers is never credited.
            if (CharacterServer.IsGmPeer(peer)) return;
            // The character name from CharacterServer is preferred, and the player list's name is
            // the fallback. With no name, nothing is credited.
            string name = CharacterServer.CharacterOf(peer) ?? ServerPlayers.NameOf(peer);
            if (string.IsNullOrEmpty(name)) return;
            // The hit also refreshes LastSeen, so a damage dealer stays in the scaling window.
            Contribution c = key.Of(name); c.Damage += lost; c.LastSeen = Time.time; key.Total += lost;
        }

        /// <summary>
        /// Until the sweep is done, every id counts as known. After that, only ids with a credit
        /// entry or held by a live run or boss do.
        /// </summary>
        public static bool Knows(ZDOID id) =>
            !_swept || Owners.ContainsKey(id) ||
            Runs.Any(r => r.Rift == id || r.Mobs.Contains(id)) ||
            Bosses.Values.Any(b => b.Zdo == id || b.Adds.Contains(id));

        /// True for a world creature this server's scene created (it knows its Owners
        /// entry).
        public static bool Tracked(ZDOID id) => Owners.Count > 0 && Owners.ContainsKey(id);
        /// Credit a run's win to the online players who took enough part (once).
        private static void Reward(Run r)
        {
            // The flag is set before anything is paid, so a second call pays nothing.
            if (r.Rewarded) return;
            r.Rewarded = true;
            // Seconds since the run began. Eligible measures the 40% presence share against it.
            float active = Time.time - r.RunningSince;
            // Coins are the quest reward at the run level times (rewardQuests + perWaveQuests ×
            // WavesBeaten). At 100c, 2 + 0.5 × 4 gives 400c.
            long coins = (long)Mathf.Round(Economy.QuestReward(r.Level) *
                                           (r.Def.rewardQuests + r.Def.perWaveQuests * r.WavesBeaten));
            // Only players online at the moment of the win are paid. A contributor who has left
            // gets nothing.
            foreach (PeerView p in Peers())
            {
                if (!r.Tally.By.TryGetValue(p.Name, out Contribution c)) continue;
                // Players who fell short are told so, but only if they dealt damage or stayed at
                // least ScalePresence seconds. Passers-by are not messaged.
                if (!r.Tally.Eligible(p.Name, active, MinPresence))
                {
                    if (c.Damage > 0f || c.Presence >= ScalePresence)
                        TellPeer(p.Uid, string.Format("{0}: you didn't take enough part for a reward (1% of the damage, or {1} s in the area).",
                            r.Def.name, Mathf.RoundToInt(Mathf.Max(MinPresence, active * 0.4f))));
                    continue;
                }
                // Gear keyed to the level the rewarded character is rewarded at.
                int renderLevel = LevelSync.RewardLevel(p.Name, r.Level);
                List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
                if (UnityEngine.Random.value < r.Def.lootChance)
                {
                    // At the run's own level the tier is the zone's, capped at the highest open
                    // tier. At any other reward level it comes from that level instead.
                    ItemDrop.ItemData piece = LootRoller.CreateUncollectedGear(
                        renderLevel == r.Level ? Mathf.Min(r.Zone.Tier, LootRoller.MaxOpenTier) : LootRoller.TierForLevel(renderLevel),
                        LootRoller.RollRarity(renderLevel, true), RoleOf(p.Name),
                        DiscoveryServer.SetOf(p.Name).Contains);
                    if (piece != null) items.Add(piece);
                }
                // Copper is adjusted per character by LevelSync before it is paid.
                Pay(p, r.Def.name, LevelSync.RewardCopper(p.Name, coins, r.Level), r.Def.xpLevels,
                    renderLevel, items);
                if (r.Zone != null)
                    Weeklies.Credit(p.Uid, "worldevent", r.Zone.Name);
                GroupQuestServer.OnWorldEvent(p.Name, r.Zone?.Name);
                if (r.Zone != null)
                    PetRewards.OnZoneContent(p.Name, r.Zone.Tier, r.Def.name);
            }
        }

        /// The item role to roll for: mostly the character's class role, else a
        /// biased random one.
        private static ItemRole RoleOf(string name)
        {
            // A class with a role gets that role 80% of the time, and a biased random role
            // otherwise. A character with no class role always gets the random one.
            ItemRole role = ItemRoles.RoleOfClass(CharacterServer.ByName(name)?.ClassId);
            return role != ItemRole.None && UnityEngine.Random.value < 0.8f ? role : LootRoller.BiasedRole();
        }

        /// <summary>Pay one player: currency, levels and items, with a reward message.</summary>
        private static void Pay(PeerView p, string title, long copper, float xpLevels, int level, List<ItemDrop.ItemData> items)
        {
            // Rare and better items are counted for the character's records along with the copper.
            int rares = items.Count(i => LootRoller.GetRarity(i) == Rarity.Rare);
            int epics = items.Count(i => LootRoller.GetRarity(i) >= Rarity.Epic);
            CharacterServer.Credit(p.Name, copper, rares, epics);
            EconomyTelemetry.Count("worldEvent", copper, p.Name);
            // Field order: title, copper, levels, item level, item count, then each packed item.
            // The receiving client reads them in this order.
            var package = new ZPackage();
            package.Write(title); package.Write(copper); package.Write(xpLevels);
            package.Write(level); package.Write(items.Count);
            foreach (ItemDrop.ItemData item in items) package.Write(ItemCodec.Pack(item));
            ZRoutedRpc.instance.InvokeRoutedRPC(p.Uid, RewardRpc, package);
            Note($"paid {p.Name} {copper}c, {xpLevels:0.##} levels, {items.Count} items for {title}");
        }

        // ---- bosses -------------------------------------------------------------

        private static int Today => Bounties.AddDays(Bounties.DayOf(DateTime.UtcNow), TestDayOffset);
        /// <summary>Test hook: days to add to UtcNow when the boss lockout dates are read,
        /// so a test can walk across the UTC midnight without waiting a day.</summary>
        public static int TestDayOffset;

        /// At most this many adds alive per boss.
        public const int MaxAdds = 24;

        /// Has this character already beaten this boss today?
        public static bool Saved(string name, string bossId) =>
            name != null && _state.lockouts.TryGetValue(name, out Dictionary<string, int> l) &&
            l.TryGetValue(bossId, out int day) && day == Today;

        /// <summary>
        /// Records today as the day this character last beat this boss, which Saved then checks.
        /// </summary>
        private static void SaveTo(string name, string bossId)
        {
            if (!_state.lockouts.TryGetValue(name, out Dictionary<string, int> l))
                _state.lockouts[name] = l = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            l[bossId] = Today;
            _dirty = true;
        }

        /// Clear one character's lockouts, or everyone's for an empty name.
        public static void ClearLockouts(string name)
        {
            // An empty name clears everyone's lockouts.
            if (string.IsNullOrEmpty(name)) _state.lockouts.Clear();
            else _state.lockouts.Remove(name);
            _dirty = true;
        }

        /// <summary>
        /// Creates a boss's save entry on first use, with timer 0 (free), and marks the state for
        /// saving.
        /// </summary>
        private static BossSave SaveOf(WorldBossDef def)
        {
            if (_state.bosses.TryGetValue(def.id, out BossSave s)) return s;
            _state.bosses[def.id] = s = new BossSave { next = 0 };
            _dirty = true;
            return s;
        }

        public static long RandomBossGap() => NextBossSeconds();

        /// <summary>When the next world boss may wake: a band of hours, drawn each
        /// time.</summary>
        private static long NextBossSeconds()
        {
            // The minimum is at least 0.05 h, that is 3 minutes. 18–30 h gives 64800–108000 s.
            float min = Mathf.Max(0.05f, _bossMinHours?.Value ?? 18f);
            float max = Mathf.Max(min, _bossMaxHours?.Value ?? 30f);
            return (long)(UnityEngine.Random.Range(min, max) * 3600f);
        }

        private static void TickBosses(List<PeerView> peers)
        {
            // Runs once a second for every boss definition. Only awake bosses in open zones are
            // handled.
            long now = Unix;
            foreach (WorldBossDef def in WorldEventDefs.Data.bosses)
            {
                Zone zone = WorldEventDefs.ZoneOf(def.zone);
                if (zone == null || !OpenZones.IsOpen(zone)) continue;
                BossSave save = SaveOf(def);
                Bosses.TryGetValue(def.id, out BossRun b);
                // The saved awake time decides. A boss awake before a restart gets its BossRun
                // rebuilt here from the lair search.
                if (save.awakeSince == 0) continue;
                if (b == null)
                {
                    Vector3? home = BossSpot(def);
                    if (!home.HasValue) continue;
                    Bosses[def.id] = b = new BossRun { Def = def, Zone = zone, Home = home.Value };
                }
                ZDO zdo = b.Zdo.IsNone() ? null : ZDOMan.instance.GetZDO(b.Zdo);
                // The creature's ZDO is gone. Under 25% health it counts as killed. Otherwise it
                // is forgotten and respawned at its lair on a later pass.
                if (!b.Zdo.IsNone() && zdo == null)
                {
                    if (b.LastHealth < 0.25f) BossDied(b, b.Home);
                    else
                    {
                        b.Zdo = ZDOID.None;
                        Note(def.name + " vanished; it comes back");
                    }
                    continue;
                }
                if (zdo != null)
                {
                    // Health fraction from the ZDO. The maximum is taken as at least 1.
                    b.LastHealth = Mathf.Clamp01(zdo.GetFloat(ZDOVars.s_health, 1f) / Mathf.Max(1f, zdo.GetFloat(ZDOVars.s_maxHealth, 1f)));
                    b.Present = 0;
                    Vector3 pos = zdo.GetPosition();
                    foreach (PeerView p in peers)
                    {
                        if (Utils.DistanceXZ(p.Pos, pos) > def.radius) continue;
                        b.Present++;
                        // Standing near the boss only counts once it is engaged or has lost
                        // health, so idling by a sleeping boss earns nothing.
                        if (b.Engaged || b.LastHealth <= 0.999f)
                        {
                            Contribution c = b.Tally.Of(p.Name);
                            c.Presence += 1f;
                            c.LastSeen = Time.time;
                        }
                    }
                }
                else if (Loaded(b.Home))
                    SpawnBoss(b);
                // A boss sleeps again after despawnHours without being engaged. An engaged boss
                // stays past that.
                if (!b.Engaged && now - save.awakeSince > def.despawnHours * 3600f)
                    Slumber(b, def.name + " goes back to sleep, unbeaten.");
            }
        }

        /// Wake a world boss at `at` or its lair. Returns why not, or null.
        public static string Awaken(WorldBossDef def, Vector3? at = null)
        {
            // Awaken only records the boss as awake and announces it. TickBosses spawns the
            // creature later, once the lair is loaded.
            Zone zone = WorldEventDefs.ZoneOf(def.zone);
            if (zone == null) return "no such zone " + def.zone;
            Vector3? spot = at ?? BossSpot(def);
            if (!spot.HasValue) return "no spot in the " + zone.Name;
            // Only a spawned creature blocks. A BossRun without a creature is replaced.
            if (Bosses.TryGetValue(def.id, out BossRun already) && !already.Zdo.IsNone()) return def.name + " is already awake";
            BossRun other = Bosses.Values.FirstOrDefault(x => x.Def != def);
            if (other != null) return other.Def.name + " is awake: one world boss at a time";
            // Waking the warned boss clears the warning.
            if (_state.pendingBoss == def.id) _state.pendingBoss = null;
            // Saved as the awake time, so the boss stays awake across restarts.
            SaveOf(def).awakeSince = Unix;
            _dirty = true;
            Bosses[def.id] = new BossRun { Def = def, Zone = zone, Home = spot.Value };
            Announce($"World boss: {def.name} has awoken in the {zone.Name} (level {def.level})! It is marked on the map.");
            Note($"{def.id} awake at {spot.Value.x:0},{spot.Value.z:0}");
            return null;
        }

        private static void SpawnBoss(BossRun b)
        {
            WorldBossDef def = b.Def;
            // An unresolvable prefab is warned about once. TickBosses keeps calling while the lair
            // is loaded, and nothing spawns.
            string prefabName = WorldEventDefs.Resolve(def.prefab, out _);
            if (prefabName == null)
            {
                if (Missing.Add(def.prefab)) Plugin.Log.LogWarning("World events: no boss creature '" + def.prefab + "'");
                return;
            }
            GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefabName), Ground(b.Home),
                Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            Character c = go.GetComponent<Character>();
            ZNetView view = go.GetComponent<ZNetView>();
            if (c == null || view == null || !view.IsValid())
            {
                UnityEngine.Object.Destroy(go);
                return;
            }
            ZDO zdo = view.GetZDO();
            // The tag lets the next session's Sweep find it. Base damage and one-player health are
            // stored on the ZDO.
            zdo.Set(TagKey, "boss|" + def.id);
            zdo.Set(BossDamageKey, def.damage);
            zdo.Set(BossHealthKey, def.health * BossHealthScale);
            WorldEventPatches.Setup(c);
            c.GetBaseAI()?.SetPatrolPoint();
            MobLevels.SetZoneLevel(c, def.level);
            MobLevels.SetRank(c, MobRank.Normal);
            // Spawns at full health after its level is set.
            c.SetHealth(c.GetMaxHealth());
            b.Zdo = zdo.m_uid;
            b.LastHealth = 1f;
            // Hits on the boss are credited to its tally.
            Owners[zdo.m_uid] = b.Tally;
            Note($"{def.name} spawned ({c.GetMaxHealth():0} health)");
        }

        private static Character Instance(BossRun b)
        {
            // Null unless the boss creature is instanced here.
            GameObject go = b.Zdo.IsNone() ? null : ZNetScene.instance.FindInstance(b.Zdo);
            return go != null ? go.GetComponent<Character>() : null;
        }

        /// The fight, on the boss's owner: engage, leash and reset, scaling, enrage,
        /// timed mechanics and their landing.
        private static void Encounter(BossRun b)
        {
            // Runs only where the creature is instanced, alive and owned here. Other machines skip
            // it.
            Character c = Instance(b);
            if (c == null || c.IsDead() || !c.IsOwner()) return;
            WorldBossDef def = b.Def;
            float now = Time.time;
            Vector3 pos = c.transform.position;
            // Living, non-ghost players within the boss's radius. They are the targets and the
            // leash check.
            List<Player> near = Player.GetAllPlayers().Where(p =>
                p != null && !p.IsDead() && !p.InGhostMode() && Utils.DistanceXZ(p.transform.position, pos) <= def.radius).ToList();
            if (!b.Engaged)
            {
                // A sleeping boss engages when it has been damaged or its AI is alerted, and
                // someone is in range.
                bool struck = c.GetHealthPercentage() < 0.999f || c.GetBaseAI() != null && c.GetBaseAI().IsAlerted();
                if (!struck || near.Count == 0) return;
                Engage(b, c);
            }
            // With nobody in range for 12 s, the boss resets.
            if (near.Count > 0) b.LastNear = now;
            else if (now - b.LastNear > 12f)
            {
                Reset(b, c, def.name + " has no one left to fight and recovers.");
                return;
            }
            // Leaving the leash range for more than 5 s in a row also resets it. Coming back in
            // clears the timer.
            if (Utils.DistanceXZ(pos, b.Home) > def.leash)
            {
                if (b.OutsideSince < 0f) b.OutsideSince = now;
                else if (now - b.OutsideSince > 5f)
                {
                    Reset(b, c, def.name + " was pulled from its lair and returns to it, whole again.");
                    return;
                }
            }
            else b.OutsideSince = -1f;
            // Scaling follows recent contributors, throttled by ScaleEvery like the rifts.
            int n = b.Tally.ScaleCount(now, ScaleMax);
            if (n != b.ScalePlayers && now >= b.NextScale)
            {
                b.ScalePlayers = n;
                b.NextScale = now + ScaleEvery;
                Rescale(b, c);
            }
            // Enrage happens once per engagement and multiplies the stored damage. Reset restores
            // the base value.
            if (!b.Enraged && now - b.EngagedAt >= def.enrageSeconds)
            {
                b.Enraged = true;
                c.GetComponent<ZNetView>().GetZDO().Set(BossDamageKey, def.damage * def.enrageDamage);
                Yell(pos, def.name + " becomes enraged!");
            }
            float health = c.GetHealthPercentage();
            // The arrays are resized if the mechanic count changes, which also clears their
            // timers.
            if (b.NextAt.Length != def.mechanics.Count) b.NextAt = new float[def.mechanics.Count];
            if (b.Casts.Length != def.mechanics.Count) b.Casts = new int[def.mechanics.Count];
            // A mechanic is armed once health drops to its threshold. Example: below 0.5, first
            // 10, every 30, reached at t=100. It casts at 110, 140, 170, and so on. With every ≤ 0
            // it casts once.
            for (int i = 0; i < def.mechanics.Count; i++)
            {
                MechanicDef m = def.mechanics[i];
                if (health > m.below) continue;
                if (b.NextAt[i] == 0f) b.NextAt[i] = now + m.first;
                else if (b.NextAt[i] >= 0f && now >= b.NextAt[i])
                {
                    // The repeat interval is never under 2 s. −1 marks a one-shot as spent.
                    b.NextAt[i] = m.every > 0f ? now + Mathf.Max(2f, m.every) : -1f;
                    Cast(b, c, m, near, b.Casts[i]++);
                }
            }
            // Windups that are due land now. A copy is taken because each one is removed from the
            // list as it lands.
            foreach (Windup w in b.Windups.Where(w => now >= w.When).ToList())
            {
                b.Windups.Remove(w);
                Land(b, c, w);
            }
            // Scripted mechanics registered for this boss run every pass as well. Their adds join
            // the boss's tally and add list.
            string key = "worldboss:" + def.id;
            if (BossMechanics.Has(key))
                BossMechanics.Run(new BossContext
                {
                    Key = key, Boss = c, Engaged = near, Home = b.Home,
                    SpawnAdd = (prefab, at) => MechanicAdd(b, prefab, at)
                });
        }

        private static Character MechanicAdd(BossRun b, string prefab, Vector3 at)
        {
            // Adds are two levels below the boss, at least 1, and credit the boss's tally.
            Character c = SpawnCreature(prefab, at, 1f, null, "add|" + b.Def.id, Mathf.Max(1, b.Def.level - 2), b.Tally);
            if (c == null) return null;
            MobLevels.MarkSummoned(c);
            b.Adds.Add(c.GetComponent<ZNetView>().GetZDO().m_uid);
            return c;
        }

        private static void Engage(BossRun b, Character c)
        {
            // Starts a fresh engagement: the enrage clock, the last time someone was near,
            // scaling, and mechanic timers cleared.
            b.Engaged = true;
            b.Enraged = false;
            b.EngagedAt = b.LastNear = Time.time;
            // Scales at once here, without waiting for ScaleEvery.
            int n = b.Tally.ScaleCount(Time.time, ScaleMax);
            if (n != b.ScalePlayers)
            {
                b.ScalePlayers = n;
                Rescale(b, c);
            }
            b.NextAt = new float[b.Def.mechanics.Count];
            b.Casts = new int[b.Def.mechanics.Count];
            b.Windups.Clear();
            if (!string.IsNullOrEmpty(b.Def.yell)) Yell(c.transform.position, b.Def.yell);
            Note(b.Def.name + " engaged");
        }

        /// Back to its lair, whole, with a fresh tally and its adds gone.
        private static void Reset(BossRun b, Character c, string text)
        {
            // Clears scripted mechanic state, adds and windups, then drops every credit entry of
            // the old tally except the boss itself.
            BossMechanics.Reset(c);
            foreach (ZDOID id in b.Adds) DestroyZdo(id);
            b.Adds.Clear();
            b.Engaged = b.Enraged = false;
            b.Windups.Clear();
            b.ScalePlayers = 1;
            b.OutsideSince = -1f;
            foreach (ZDOID id in Owners.Where(kv => kv.Value == b.Tally && kv.Key != b.Zdo).Select(kv => kv.Key).ToList())
                Owners.Remove(id);
            b.Tally = new Tally();
            // The boss now credits a fresh tally, so damage from before the reset counts for
            // nothing.
            Owners[b.Zdo] = b.Tally;
            // Damage goes back to base, in case the boss was enraged.
            c.GetComponent<ZNetView>().GetZDO().Set(BossDamageKey, b.Def.damage);
            // ScalePlayers was set to 1 just above, so health goes back to its one-player value
            // before the heal to full.
            Rescale(b, c);
            c.SetHealth(c.GetMaxHealth());
            Threat.Forget(c);
            // Moved to the lair, including its rigidbody and, unless kinematic, with its velocity
            // cleared.
            Vector3 home = Ground(b.Home);
            c.transform.position = home;
            Rigidbody body = c.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.position = home;
                if (!body.isKinematic) body.linearVelocity = Vector3.zero;
            }
            Yell(home, text);
            Note(b.Def.name + " reset: " + text);
        }

        private static void Rescale(BossRun b, Character c)
        {
            // The health fraction is read before the new maximum is stored, then applied to the
            // maximum read after SetLevel.
            float frac = c.GetHealthPercentage();
            c.GetComponent<ZNetView>().GetZDO().Set(BossHealthKey, BossHealth(b.Def, b.ScalePlayers));
            c.SetLevel(c.GetLevel());
            c.SetHealth(c.GetMaxHealth() * frac);
        }

        private static void Cast(BossRun b, Character c, MechanicDef m, List<Player> near, int cast)
        {
            // {boss} in a mechanic's text becomes the boss's name, and {target} the target names
            // or "everyone".
            string text = (m.text ?? "").Replace("{boss}", b.Def.name);
            int n = Mathf.Max(1, b.ScalePlayers);
            LastCast = $"{m.type} n={n}";
            switch (m.type)
            {
                case "slam":
                {
                    // Slam picks up to Targets(n) random players in range. Each gets a windup at
                    // the spot they stood on when it was cast, so moving away dodges it.
                    List<Player> targets = near.OrderBy(_ => UnityEngine.Random.value).Take(m.Targets(n)).ToList();
                    foreach (Player target in targets)
                    {
                        Vector3 at = target.transform.position;
                        b.Windups.Add(new Windup { Mechanic = m, At = at, When = Time.time + m.windup, Radius = m.radius, Damage = m.damage });
                        Telegraph(at, m.radius, m.windup);
                    }
                    LastCast += $" targets={targets.Count}/{m.Targets(n)}";
                    if (targets.Count > 0 && text.Length > 0)
                        Yell(c.transform.position, text.Replace("{target}", string.Join(", ", targets.Select(t => t.GetPlayerName()).ToArray())));
                    break;
                }
                // Nova lands on the boss's own position when cast.
                case "nova":
                {
                    Vector3 at = c.transform.position;
                    b.Windups.Add(new Windup { Mechanic = m, At = at, When = Time.time + m.windup, Radius = m.radius, Damage = m.damage });
                    Telegraph(at, m.radius, m.windup);
                    if (text.Length > 0) Yell(at, text.Replace("{target}", "everyone"));
                    break;
                }
                // Pulse covers the boss's radius unless it has its own. Its damage comes from
                // PulseDamage with the cast count, which starts at 0.
                case "pulse":
                {
                    Vector3 at = c.transform.position;
                    float radius = m.radius > 0f ? m.radius : b.Def.radius;
                    float damage = m.PulseDamage(cast);
                    b.Windups.Add(new Windup { Mechanic = m, At = at, When = Time.time + m.windup, Radius = radius, Damage = damage });
                    Telegraph(at, radius, m.windup);
                    if (text.Length > 0) Yell(at, text.Replace("{target}", "everyone"));
                    LastCast += $" damage={damage:0.#}";
                    break;
                }
                // Adds are counted after dropping those whose ZDO is gone. Spawning stops once 24
                // are alive.
                case "adds":
                {
                    if (text.Length > 0) Yell(c.transform.position, text);
                    b.Adds.RemoveAll(id => ZDOMan.instance.GetZDO(id) == null);
                    int wanted = m.AddCount(n);
                    int spawned = 0;
                    for (int i = 0; i < wanted; i++)
                    {
                        if (b.Adds.Count >= MaxAdds) break;
                        // Cycles through the add list, so 5 wanted from 2 prefabs gives A, B, A,
                        // B, A.
                        Character add = SpawnCreature(m.adds[i % m.adds.Count], c.transform.position, 6f, null, "add|" + b.Def.id,
                            Mathf.Max(1, b.Def.level - 2), b.Tally);
                        if (add == null) continue;
                        MobLevels.MarkSummoned(add);
                        b.Adds.Add(add.GetComponent<ZNetView>().GetZDO().m_uid);
                        // Adds go for whoever stands farthest from the boss.
                        Player farthest = near.Count > 0
                            ? near.OrderByDescending(p => Utils.DistanceXZ(p.transform.position, c.transform.position)).First()
                            : null;
                        if (farthest != null) DungeonMobs.SetTarget(add, farthest);
                        spawned++;
                    }
                    LastCast += $" adds={spawned}/{wanted}";
                    break;
                }
            }
        }

        private static void Land(BossRun b, Character c, Windup w)
        {
            MechanicDef m = w.Mechanic;
            int hits = 0;
            foreach (Player p in Player.GetAllPlayers())
            {
                // Hits every living player within the radius at the moment it lands, whether or
                // not they were in range when it was cast.
                if (p == null || p.IsDead() || Utils.DistanceXZ(p.transform.position, w.At) > w.Radius) continue;
                // Pushes away from the centre on the ground plane. A player standing on the centre
                // is pushed along the boss's facing.
                Vector3 dir = p.transform.position - w.At;
                dir.y = 0f;
                var hit = new HitData
                {
                    m_point = p.GetCenterPoint(),
                    m_dir = dir.sqrMagnitude > 0.01f ? dir.normalized : c.transform.forward,
                    m_pushForce = m.push,
                    m_hitType = HitData.HitType.EnemyHit
                };
                // Enrage is checked at landing, so a windup cast before enrage hits harder if
                // enrage comes first.
                float damage = Mathf.Max(0f, w.Damage) * (b.Enraged ? b.Def.enrageDamage : 1f);
                // The element picks the damage type. Unknown or missing elements deal blunt
                // damage.
                switch ((m.element ?? "blunt").ToLowerInvariant())
                {
                    case "slash": hit.m_damage.m_slash = damage; break;
                    case "pierce": hit.m_damage.m_pierce = damage; break;
                    case "fire": hit.m_damage.m_fire = damage; break;
                    case "frost": hit.m_damage.m_frost = damage; break;
                    case "lightning": hit.m_damage.m_lightning = damage; break;
                    case "poison": hit.m_damage.m_poison = damage; break;
                    case "spirit": hit.m_damage.m_spirit = damage; break;
                    default: hit.m_damage.m_blunt = damage; break;
                }
                hit.SetAttacker(c);
                // The flag marks this damage as a boss mechanic while it is applied. finally
                // clears it even if Damage throws.
                WorldEventPatches.ApplyingMechanic = true;
                try { p.Damage(hit); }
                finally { WorldEventPatches.ApplyingMechanic = false; }
                hits++;
            }
            PlayFx(w.At, m.fx, m.sfx);
            MechanicsLanded++;
            LastMechanicHits = hits;
        }

        /// What a boss's mechanics do for `n` players (tuning).
        public static object MechanicsFor(WorldBossDef def, int n)
        {
            // Clamped like every other scaling, to between 1 and ScaleMax.
            n = Mathf.Clamp(n, 1, ScaleMax);
            // For a pulse, the cast count reached at 300 s. With first 20 and every 40:
            // floor(280/40) = 7.
            return def.mechanics.Select(m => new
            {
                m.type,
                m.name,
                players = n,
                targets = m.type == "slam" ? m.Targets(n) : 0,
                adds = m.type == "adds" ? Mathf.Min(m.AddCount(n), MaxAdds) : 0,
                m.damage,
                pulse = m.type == "pulse" ? m.PulseDamage(0) : 0f,
                pulseAt5Min = m.type == "pulse" && m.every > 0f ? m.PulseDamage(Mathf.FloorToInt((300f - m.first) / m.every)) : 0f,
                m.every,
                m.perPlayers,
                m.maxExtra,
                m.growth
            }).ToArray();
        }

        /// How long `n` players dealing `dps` each for `uptime` of the fight take,
        /// against the enrage timer.
        public static object Pace(WorldBossDef def, int n, float dps, float uptime)
        {
            // With health 60000, 4 players at 250 dps and 0.6 uptime: 60000 / 600 = 100 s. Against
            // 300 s of enrage that is one third.
            n = Mathf.Clamp(n, 1, ScaleMax);
            float health = BossHealth(def, n);
            float seconds = health / Mathf.Max(0.01f, n * dps * Mathf.Clamp01(uptime));
            return new { players = n, health, seconds, enrage = def.enrageSeconds, ofEnrage = seconds / Mathf.Max(1f, def.enrageSeconds) };
        }

        /// <summary>Cast one of the boss's mechanics now (admin). Returns why not, or
        /// null.</summary>
        public static string Force(BossRun b, string type)
        {
            // Only the machine that owns the boss can force a cast.
            Character c = Instance(b);
            if (c == null || !c.IsOwner()) return "the boss isn't here";
            MechanicDef m = b.Def.mechanics.FirstOrDefault(x => x.type == type);
            if (m == null) return "no such mechanic";
            // A forced cast engages the boss, which resets the mechanic timers and starts the
            // enrage clock.
            if (!b.Engaged) Engage(b, c);
            List<Player> near = Player.GetAllPlayers().Where(p =>
                p != null && !p.IsDead() && Utils.DistanceXZ(p.transform.position, c.transform.position) <= b.Def.radius).ToList();
            // Casts the first mechanic of that type, with its count raised like a timed cast.
            int index = b.Def.mechanics.IndexOf(m);
            if (b.Casts.Length != b.Def.mechanics.Count) b.Casts = new int[b.Def.mechanics.Count];
            Cast(b, c, m, near, b.Casts[index]++);
            return null;
        }

        /// The boss is down: its adds go, the next is scheduled, and those who took
        /// part and aren't locked out today are paid and get their loot.
        public static void BossDied(BossRun b, Vector3 at)
        {
            // Active time runs from engagement. An unengaged boss has 0, so only its 1% damage
            // share counts.
            WorldBossDef def = b.Def;
            float active = b.Engaged ? Time.time - b.EngagedAt : 0f;
            foreach (ZDOID id in b.Adds) DestroyZdo(id);
            b.Adds.Clear();
            // The creature is forgotten and the boss leaves the awake list before payment.
            // BossDone draws both timers.
            Owners.Remove(b.Zdo);
            Bosses.Remove(def.id);
            RealmDigest.OnEventWon();
            SaveOf(def).awakeSince = 0;
            BossDone(def);
            var rewarded = new List<PeerView>();
            var saved = new List<string>();
            foreach (PeerView p in Peers())
            {
                if (!b.Tally.By.ContainsKey(p.Name)) continue;
                // Bosses ask for at most 60 s of presence, less than events do.
                if (!b.Tally.Eligible(p.Name, active, Mathf.Min(MinPresence, 60f)))
                    TellPeer(p.Uid, def.name + ": you didn't take enough part for a reward.");
                else if (Saved(p.Name, def.id))
                {
                    saved.Add(p.Name);
                    TellPeer(p.Uid, "You already defeated " + def.name + " today: no reward until the daily reset.");
                }
                else rewarded.Add(p);
            }
            // Lockouts are written before anyone is paid.
            foreach (PeerView p in rewarded) SaveTo(p.Name, def.id);
            // The text names up to 8 players, paid first, then locked-out ones, with "and others"
            // beyond that.
            int count = rewarded.Count + saved.Count;
            string text = def.name + " has been defeated" +
                (count > 0
                    ? " by " + string.Join(", ", rewarded.Select(p => p.Name).Concat(saved).Take(8).ToArray()) + (count > 8 ? " and others" : "") + "!"
                    : "!") +
                (string.IsNullOrEmpty(def.deathYell) ? "" : " " + def.deathYell);
            Announce(text);
            AddResult("boss:" + def.id, text);
            Note($"{def.id} down after {active:0} s: {rewarded.Count} rewarded, {saved.Count} saved already");
            Zone zone = b.Zone ?? WorldEventDefs.ZoneOf(def.zone);
            // Coins are the quest reward at the boss's level times rewardQuests. Each player's
            // copper and item level are then adjusted by LevelSync.
            long coins = (long)Mathf.Round(Economy.QuestReward(def.level) * def.rewardQuests);
            foreach (PeerView p in rewarded)
            {
                Pay(p, def.name, LevelSync.RewardCopper(p.Name, coins, def.level), def.xpLevels,
                    LevelSync.RewardLevel(p.Name, def.level), new List<ItemDrop.ItemData>());
                if (zone != null) Weeklies.Credit(p.Uid, "worldboss", zone.Name);
                if (zone != null) PetRewards.OnZoneContent(p.Name, zone.Tier, def.name);
            }
            // Personal loot needs a zone for its tier. Without one, only coins and levels are
            // paid.
            if (zone != null) GiveLoot(def, zone, rewarded, at);
        }

        /// <summary>
        /// At least one item, even if the definition sets none.
        /// </summary>
        public static int PersonalItems(WorldBossDef def) => Mathf.Max(1, def.items);

        private static void GiveLoot(WorldBossDef def, Zone zone, List<PeerView> eligible, Vector3 at)
        {
            foreach (PeerView p in eligible)
            {
                // Each player rolls their own loot. A roll that made nothing sends nothing.
                List<ItemDrop.ItemData> items = RollPersonal(def, zone, p.Name);
                if (items.Count == 0) continue;
                int rares = items.Count(i => LootRoller.GetRarity(i) == Rarity.Rare);
                int epics = items.Count(i => LootRoller.GetRarity(i) >= Rarity.Epic);
                // Records the rare and epic items without adding coin.
                CharacterServer.Credit(p.Name, 0L, rares, epics);
                // Loot package: source key, title, drop point 1 m above the death spot, one
                // recipient with name, then the item count and the packed items.
                var package = new ZPackage();
                package.Write("personal:worldboss:" + def.id);
                package.Write(def.name);
                package.Write(at + Vector3.up);
                package.Write(1);
                package.Write(p.Name);
                package.Write(items.Count);
                foreach (ItemDrop.ItemData item in items) package.Write(ItemCodec.Pack(item));
                ZRoutedRpc.instance.InvokeRoutedRPC(p.Uid, "ValheimMMO_RaidLoot", package);
                foreach (ItemDrop.ItemData item in items) Highlights.OnItem(p.Name, item, def.name);
                NoteLoot(def, items, p.Name);
            }
        }

        /// One player's personal boss loot: gear (the first slots uncollected pieces),
        /// raised to the boss's item level and bound on pickup, plus a named item roll.
        public static List<ItemDrop.ItemData> RollPersonal(WorldBossDef def, Zone zone, string name)
        {
            var items = new List<ItemDrop.ItemData>();
            int count = PersonalItems(def);
            // The first slots go to pieces this character hasn't collected yet. The rest are
            // ordinary gear.
            int uncollected = LootRoller.UncollectedSlots(count);
            HashSet<string> known = DiscoveryServer.SetOf(name);
            for (int i = 0; i < count; i++)
            {
                // Rarity is the best one for the boss's level, the same for every slot.
                Rarity rarity = LootRoller.BestForLevel(def.level);
                ItemDrop.ItemData item = i < uncollected
                    ? LootRoller.CreateUncollectedGear(zone.Tier, rarity, RoleOf(name), known.Contains)
                    : LootRoller.CreateGear(zone.Tier, rarity, RoleOf(name));
                if (item == null) continue;
                // The tier's item level plus 2 per rarity step, then raised into the range from
                // that value to that value plus the boss's bonus.
                int itemLevel = Zones.ItemLevelForTier(zone.Tier) + 2 * (int)LootRoller.GetRarity(item);
                RaidLoot.RaiseTo(item, itemLevel, itemLevel + def.itemLevelBonus);
                // Bound on pickup and marked as world boss loot with the boss's name.
                Binding.Set(item, BindType.Pickup);
                item.m_customData["ValheimMMO.RaidLoot"] = "World boss|" + def.name;
                items.Add(item);
            }
            string classId = CharacterServer.ByName(name)?.ClassId;
            // One named item roll, filtered to the character's class if they have one.
            ItemDrop.ItemData named = NamedItems.Roll("worldboss", def.id, string.IsNullOrEmpty(classId) ? null : new[] { classId },
                def.itemLevelBonus, 1f);
            if (named != null) items.Add(named);
            return items;
        }

        /// What each of `names` would get from this boss (a dry roll).
        public static List<string> LootPlan(WorldBossDef def, IEnumerable<string> names)
        {
            // Rolls real items but hands out nothing. An unknown zone gives an empty plan.
            Zone zone = WorldEventDefs.ZoneOf(def.zone);
            var lines = new List<string>();
            if (zone == null) return lines;
            foreach (string name in names) lines.Add(LootLine(def, RollPersonal(def, zone, name), name));
            return lines;
        }

        private static string LootLine(WorldBossDef def, List<ItemDrop.ItemData> items, string name) =>
            def.name + ": " + string.Join(", ", items.Select(i => ItemCodec.DisplayName(i)).ToArray()) + " for " + name;

        private static void NoteLoot(WorldBossDef def, List<ItemDrop.ItemData> items, string name)
        {
            LastLoot.Add(LootLine(def, items, name));
            if (LastLoot.Count > 20) LastLoot.RemoveAt(0);
        }

        /// The boss goes back to sleep (unbeaten); the next is scheduled.
        public static void Slumber(BossRun b, string text = null)
        {
            // Removes the adds and the boss creature, clears the awake flag, and draws the next
            // boss timer.
            foreach (ZDOID id in b.Adds) DestroyZdo(id);
            if (!b.Zdo.IsNone())
            {
                Owners.Remove(b.Zdo);
                DestroyZdo(b.Zdo);
            }
            Bosses.Remove(b.Def.id);
            SaveOf(b.Def).awakeSince = 0;
            BossDone(b.Def);
            // Without a text it sleeps silently, as TestQuiet uses it.
            if (text != null)
            {
                Announce(text);
                AddResult("boss:" + b.Def.id, text);
            }
        }

        /// Death hook: a world boss creature died on the server.
        public static void OnBossDeath(string id, Character c)
        {
            // Only the server handles this, and only for an awake boss by that id.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || !Bosses.TryGetValue(id, out BossRun b)) return;
            ZNetView view = c.GetComponent<ZNetView>();
            // The dead creature must be this boss's current ZDO, so a stale creature with the same
            // id pays nothing.
            if (view == null || !view.IsValid() || view.GetZDO().m_uid != b.Zdo) return;
            BossDied(b, c.transform.position);
        }

        // ---- messages -----------------------------------------------------------

        private static void Announce(string text)
        {
            // Uid 0 sends the text to every peer. It is also noted in the log.
            Note("announce: " + text);
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, AnnounceRpc, text);
        }

        private static void TellPeer(long uid, string text) => DamageLedger.Tell(uid, text);

        /// <summary>
        /// Reaches players within the event's radius plus 60 m.
        /// </summary>
        private static void Tell(Run r, string text) =>
            Player.MessageAllInRange(r.Spot, r.Def.radius + 60f, MessageHud.MessageType.Center, text, null);

        /// <summary>
        /// Boss shouts reach players within 90 m.
        /// </summary>
        private static void Yell(Vector3 at, string text) =>
            Player.MessageAllInRange(at, 90f, MessageHud.MessageType.Center, text, null);

        /// <summary>
        /// Warns players within 100 m. The arguments are centre, radius and the seconds until
        /// landing.
        /// </summary>
        private static void Telegraph(Vector3 at, float radius, float seconds)
        {
            foreach (PeerView p in Peers())
                if (Utils.DistanceXZ(p.Pos, at) < 100f)
                    ZRoutedRpc.instance.InvokeRoutedRPC(p.Uid, TelegraphRpc, at, radius, seconds);
        }

        private static void PlayFx(Vector3 at, string fx, string sfx)
        {
            if (string.IsNullOrEmpty(fx) && string.IsNullOrEmpty(sfx)) return;
            foreach (PeerView p in Peers())
                if (Utils.DistanceXZ(p.Pos, at) < 100f)
                    ZRoutedRpc.instance.InvokeRoutedRPC(p.Uid, "ValheimMMO_RaidFx", fx ?? "", sfx ?? "", at);
        }

        // ---- listings -----------------------------------------------------------

        /// <summary>Everything a viewer needs to show one run or boss on their map:
        /// centre, radius, phase and countdown (seconds from now).</summary>
        public static List<Entry> Entries()
        {
            // Ended runs are left out. Bosses and a warned boss are added after the runs.
            var list = new List<Entry>();
            float now = Time.time;
            foreach (Run r in Runs)
            {
                if (r.Phase != "soon" && !r.Running) continue;
                list.Add(new Entry
                {
                    Key = r.Key, Kind = r.Def.type, Name = r.Def.name, Phase = r.Phase, Pos = r.Spot, Radius = r.Def.radius,
                    Seconds = r.Phase == "soon" ? r.StartsAt - now : r.EndsAt - now
                });
            }
            // Shows the boss where its ZDO is, or at the lair. The countdown runs to enrage and
            // stays 0 until engaged.
            foreach (BossRun b in Bosses.Values)
            {
                ZDO zdo = b.Zdo.IsNone() ? null : ZDOMan.instance.GetZDO(b.Zdo);
                list.Add(new Entry
                {
                    Key = "boss:" + b.Def.id, Kind = "boss", Name = b.Def.name, Phase = b.Engaged ? "engaged" : "awake",
                    Pos = zdo != null ? zdo.GetPosition() : b.Home, Radius = b.Def.radius,
                    Seconds = b.Engaged ? Mathf.Max(0f, b.Def.enrageSeconds - (now - b.EngagedAt)) : 0f
                });
            }
            // A warned boss gets a "soon" row at its lair, unless it is already awake. BossSpot
            // may run the lair search here.
            WorldBossDef pending = string.IsNullOrEmpty(_state.pendingBoss) || Bosses.ContainsKey(_state.pendingBoss)
                ? null : WorldEventDefs.Boss(_state.pendingBoss);
            Vector3? spot = pending == null ? null : BossSpot(pending);
            if (spot.HasValue)
                list.Add(new Entry
                {
                    Key = "boss:" + pending.id, Kind = "boss", Name = pending.name, Phase = "soon", Pos = spot.Value,
                    Radius = pending.radius, Seconds = Mathf.Max(0f, (float)(_state.pendingBossAt - Unix))
                });
            return list;
        }

        /// <summary>
        /// Only keys and phases go into the signature, so countdowns ticking down don't trigger a
        /// resend.
        /// </summary>
        private static string ListSignature() =>
            string.Join(";", Entries().Concat(WorldEventSync.RemoteEntries()).Select(e => e.Key + e.Phase).ToArray());

        /// The listing as JSON rows (with their tracker lines and level band), and the
        /// results of the last half minute.
        public static List<JObject> PublicState()
        {
            // Builds the JSON rows for each listed run or boss, followed by the results of the
            // last 30 s.
            float now = Time.time;
            var list = new List<JObject>();
            foreach (Entry e in Entries())
            {
                var lines = new List<string>();
                Run r = Runs.FirstOrDefault(x => x.Key == e.Key);
                // Rows whose zone can't be found show levels 1 to 99.
                int min = 1, max = 99;
                if (r != null)
                {
                    min = r.Zone.Min;
                    max = r.Zone.Max;
                    lines.Add("Objective|" + r.Def.objective);
                    if (r.Phase == "soon") lines.Add("Starts in|" + Clock(r.StartsAt - now));
                    else
                    {
                        if (r.Def.type == "assault")
                        {
                            lines.Add($"Wave|{Mathf.Max(1, r.Wave)} of {r.Def.waves}");
                            lines.Add($"Gate|{Mathf.CeilToInt(r.Integrity)}%");
                        }
                        else
                        {
                            lines.Add($"Rift|{Mathf.CeilToInt(r.RiftFrac * 100f)}%");
                            lines.Add($"Wave|{r.Wave}");
                        }
                        lines.Add("Time left|" + Clock(r.EndsAt - now));
                    }
                    lines.Add($"Players|{Mathf.Max(r.Present, 0)}");
                }
                else if (e.Key.StartsWith("boss:", StringComparison.Ordinal))
                {
                    WorldBossDef def = WorldEventDefs.Boss(e.Key.Substring(5));
                    Zone zone = def != null ? WorldEventDefs.ZoneOf(def.zone) : null;
                    if (zone != null)
                    {
                        min = zone.Min;
                        max = zone.Max;
                    }
                    lines.Add("Objective|Defeat " + e.Name);
                    if (Bosses.TryGetValue(e.Key.Substring(5), out BossRun b))
                    {
                        lines.Add($"Health|{Mathf.CeilToInt(b.LastHealth * 100f)}%");
                        lines.Add(b.Engaged ? (b.Enraged ? "Enrage|Enraged" : "Enrage in|" + Clock(b.Def.enrageSeconds - (now - b.EngagedAt))) : "State|Not engaged");
                        lines.Add($"Players|{b.Present}");
                    }
                    else lines.Add("Awakens in|" + Clock(e.Seconds));
                }
                // Health is −1 for runs, and for a warned boss that isn't awake yet.
                float health = e.Key.StartsWith("boss:", StringComparison.Ordinal) && Bosses.TryGetValue(e.Key.Substring(5), out BossRun hb)
                    ? hb.LastHealth : -1f;
                list.Add(new JObject
                {
                    ["key"] = e.Key,
                    ["kind"] = e.Kind,
                    ["name"] = e.Name,
                    ["phase"] = e.Phase,
                    ["pos"] = new JArray(e.Pos.x, e.Pos.y, e.Pos.z),
                    ["radius"] = e.Radius,
                    ["seconds"] = e.Seconds,
                    ["min"] = min,
                    ["max"] = max,
                    ["lines"] = string.Join("\n", lines.ToArray()),
                    ["health"] = health
                });
            }
            list.AddRange(RecentResults());
            return list;
        }

        private static void AddResult(string key, string text)
        {
            // Drops results older than 30 s before adding a new one.
            Results.RemoveAll(x => Time.time - x.At > 30f);
            Results.Add(new Result
            {
                Id = (++_resultIds) + ":" + Unix,
                Of = key,
                Text = text,
                At = Time.time
            });
        }

        private static IEnumerable<JObject> RecentResults() =>
            Results.Where(x => Time.time - x.At <= 30f).Select(x => new JObject
            {
                ["kind"] = "result",
                ["key"] = "result:" + x.Id,
                ["of"] = x.Of,
                ["text"] = x.Text
            });

        // ---- test hooks ---------------------------------------------------------

        /// Re-read the saved schedule as a restart would.
        public static void TestRestartScheduler()
        {
            // Replaces the in-memory state with what is on disk and discards any unsaved change.
            if (_world != null)
                _state = JsonStore.Load<StateFile>(JsonStore.PathFor("worldevents", _world), "World events");
            _dirty = false;
        }

        public static void TestBossDue()
        {
            // Frees every boss timer and makes the realm timer due now. The next one-second pass
            // draws a boss.
            foreach (WorldBossDef t in WorldEventDefs.Data.bosses) SaveOf(t).next = 0;
            _state.nextBossAt = Unix;
            _state.pendingBoss = null;
            SaveNow();
        }

        /// Nothing running, nothing scheduled soon (or a fresh draw of both timers).
        public static void TestQuiet(bool redraw = false)
        {
            // Puts every awake boss to sleep, then pushes both timers a day (86400 s) out, or
            // draws fresh gaps.
            foreach (BossRun b in Bosses.Values.ToList()) Slumber(b, null);
            foreach (WorldBossDef d in WorldEventDefs.Data.bosses) SaveOf(d).awakeSince = 0;
            _state.pendingBoss = null;
            _state.nextBossAt = Unix + (redraw ? NextBossSeconds() : 86400L);
            _state.nextRealmEvent = Unix + (redraw ? RandomEventGap() : 86400L);
            SaveNow();
        }

        public static void TestResult(string key, string text) => AddResult(key, text);

        /// True while anything is on here: a run, an awake boss, or a warned one.
        public static bool AnythingOn => AnyEventOn || AnyBossAwake;

        /// <summary>Start what another server of the realm group drew: a boss is warned
        /// and then woken here as if drawn here; an event starts. Returns why not, or
        /// null.</summary>
        public static string StartForSync(string kind, string defId, float warnSeconds)
        {
            // A boss drawn elsewhere is warned here. ScheduleBoss or WakePendingBoss wakes it once
            // the warning runs out.
            if (kind == "boss")
            {
                WorldBossDef def = WorldEventDefs.Boss(defId);
                if (def == null) return "no such boss " + defId;
                if (AnyBossAwake) return "a world boss is already awake";
                Zone zone = WorldEventDefs.ZoneOf(def.zone);
                // Recorded as the last boss too, so the next draw here passes it over like one
                // drawn locally.
                _state.pendingBoss = def.id;
                _state.pendingBossAt = Unix + (long)Mathf.Max(0f, warnSeconds);
                _state.lastBoss = def.id; _dirty = true;
                Note($"{def.id}: drawn by the realm group, runs here");
                // The message always shows at least 1 min, even for a shorter warning.
                Announce($"World boss: {def.name} stirs in the {zone?.Name ?? "wilds"} (level {def.level}). It awakens " +
                         $"in {Mathf.Max(1, Mathf.RoundToInt(warnSeconds / 60f))} min, where it is marked on your map!");
                return null;
            }
            // An event runs through Start like one drawn here, so the one-event rule and the spot
            // search apply.
            EventDef ev = WorldEventDefs.Data.events.FirstOrDefault(e => e.id == defId);
            if (ev == null) return "no such event " + defId;
            return Start(ev, warnSeconds, null, out _);
        }

        /// This character's lockout table (empty when there is none).
        public static Dictionary<string, int> ExportLockouts(string name)
        {
            // Returns a copy, so the caller can't change the saved table.
            return name != null && _state.lockouts.TryGetValue(name, out Dictionary<string, int> l)
                ? new Dictionary<string, int>(l) : new Dictionary<string, int>();
        }

        /// <summary>Take over a character's lockouts. Merges by boss (the later day
        /// wins) unless asked to replace.</summary>
        public static void ImportLockouts(string name, Dictionary<string, int> from, bool merge)
        {
            if (string.IsNullOrEmpty(name) || from == null) return;
            // Without merge, the existing lockouts are dropped first.
            if (!merge) _state.lockouts.Remove(name);
            if (!_state.lockouts.TryGetValue(name, out Dictionary<string, int> l))
                _state.lockouts[name] = l = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Per boss the later day wins. An existing day 19000 and an incoming 19001 give 19001.
            foreach (KeyValuePair<string, int> kv in from)
                l[kv.Key] = System.Math.Max(l.TryGetValue(kv.Key, out int d) ? d : 0, kv.Value);
            _dirty = true;
        }

        // --------------------------------------------------------------------------

        private static void SendList(List<PeerView> peers)
        {
            // Every send restarts the 30 s resend timer.
            _nextList = Time.time + ScaleWindow;
            var entries = Entries();
            entries.AddRange(WorldEventSync.RemoteEntries());
            // The signature includes other servers' rows, matching ListSignature, so Tick's
            // comparison sees the same set.
            _listSig = string.Join(";", entries.Select(e => e.Key + e.Phase).ToArray());
            var package = new ZPackage();
            package.Write(entries.Count);
            foreach (Entry e in entries)
            {
                package.Write(e.Key); package.Write(e.Kind); package.Write(e.Name);
                package.Write(e.Phase); package.Write(e.Pos); package.Write(e.Radius); package.Write(e.Seconds);
            }
            foreach (PeerView p in peers)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(p.Uid, ListRpc, package);
                Told.Add(p.Uid);
            }
            // Peers that have left are forgotten, so they get the listing again if they return.
            Told.RemoveWhere(uid => peers.All(p => p.Uid != uid));
        }

        /// Personal tracker lines for every run or boss the player is near.
        private static void SendTrack(List<PeerView> peers)
        {
            // Sends each player tracker lines for runs and bosses within their radius plus 80 m,
            // their own share included.
            float now = Time.time;
            foreach (PeerView p in peers)
            {
                var rows = new List<string[]>();
                foreach (Run r in Runs)
                {
                    if (!r.Running && r.Phase != "soon") continue;
                    if (Utils.DistanceXZ(p.Pos, r.Spot) > r.Def.radius + 80f) continue;
                    var lines = new List<string> { "Objective|" + r.Def.objective };
                    if (r.Phase == "soon") lines.Add("Starts in|" + Clock(r.StartsAt - now));
                    else
                    {
                        if (r.Def.type == "assault")
                        {
                            lines.Add($"Wave|{Mathf.Max(1, r.Wave)} of {r.Def.waves}");
                            lines.Add($"Gate|{Mathf.CeilToInt(r.Integrity)}%");
                        }
                        else
                        {
                            lines.Add($"Rift|{Mathf.CeilToInt(r.RiftFrac * 100f)}%");
                            lines.Add($"Wave|{r.Wave}");
                        }
                        lines.Add("Time left|" + Clock(r.EndsAt - now));
                    }
                    lines.Add($"Players|{Mathf.Max(r.Present, 0)}");
                    // The run's active time counts only while it runs. A warned run's reward line
                    // reads as not yet earned.
                    lines.AddRange(Mine(r.Tally, p.Name, r.Running ? now - r.RunningSince : 0f, MinPresence));
                    rows.Add(new[] { r.Key, r.Def.name, string.Join("\n", lines.ToArray()) });
                }
                foreach (BossRun b in Bosses.Values)
                {
                    ZDO zdo = b.Zdo.IsNone() ? null : ZDOMan.instance.GetZDO(b.Zdo);
                    Vector3 pos = zdo != null ? zdo.GetPosition() : b.Home;
                    if (Utils.DistanceXZ(p.Pos, pos) > b.Def.radius + 80f) continue;
                    var lines = new List<string> { "Objective|Defeat " + b.Def.name };
                    lines.Add($"Health|{Mathf.CeilToInt(b.LastHealth * 100f)}%");
                    lines.Add(b.Engaged ? (b.Enraged ? "Enrage|Enraged" : "Enrage in|" + Clock(b.Def.enrageSeconds - (now - b.EngagedAt))) : "State|Not engaged");
                    lines.Add($"Players|{b.Present}");
                    // Shown when this player has beaten the boss today and would get nothing.
                    if (Saved(p.Name, b.Def.id)) lines.Add("Lockout|Defeated today: no reward");
                    // Bosses use the smaller presence limit, at most 60 s, as BossDied does.
                    lines.AddRange(Mine(b.Tally, p.Name, b.Engaged ? now - b.EngagedAt : 0f, Mathf.Min(MinPresence, 60f)));
                    rows.Add(new[] { "boss:" + b.Def.id, b.Def.name, string.Join("\n", lines.ToArray()) });
                }
                rows.AddRange(WorldEventSync.TrackRows(p.Name, p.Pos));
                // Players with nothing nearby are sent nothing.
                if (rows.Count == 0) continue;
                var package = new ZPackage();
                package.Write(rows.Count);
                foreach (string[] row in rows) { package.Write(row[0]); package.Write(row[1]); package.Write(row[2]); }
                ZRoutedRpc.instance.InvokeRoutedRPC(p.Uid, TrackRpc, package);
            }
        }

        private static System.Collections.Generic.IEnumerable<string> Mine(Tally tally, string name, float active, float minPresence)
        {
            // A player with no contribution reads zero damage and zero time.
            tally.By.TryGetValue(name, out Contribution c);
            float damage = c?.Damage ?? 0f;
            float share = tally.Total > 0f ? damage / tally.Total : 0f;
            // The share is of all damage credited so far, so 500 of 2000 reads "500 (25%)".
            yield return $"Your damage|{Mathf.RoundToInt(damage):N0} ({share * 100f:0}%)";
            yield return "Your time here|" + Clock(c?.Presence ?? 0f);
            yield return "Reward|" + (tally.Eligible(name, active, minPresence) ? "Earned" : "Not yet earned");
        }

        private static string Clock(float seconds)
        {
            // Rounded and never negative. 125.4 s gives "2:05".
            int total = Mathf.Max(0, Mathf.RoundToInt(seconds));
            return $"{total / 60}:{total % 60:00}";
        }

        // ---- persistence --------------------------------------------------------

        private static void Load(string world)
        {
            // Dictionaries are rebuilt to ignore case, and a null one from the file becomes empty.
            _world = world;
            _state = JsonStore.Load<StateFile>(JsonStore.PathFor("worldevents", world), "World events");
            _state.nextEvent = new Dictionary<string, long>(_state.nextEvent ?? new Dictionary<string, long>(), StringComparer.OrdinalIgnoreCase);
            _state.bosses = new Dictionary<string, BossSave>(_state.bosses ?? new Dictionary<string, BossSave>(), StringComparer.OrdinalIgnoreCase);
            _state.lockouts = new Dictionary<string, Dictionary<string, int>>(
                _state.lockouts ?? new Dictionary<string, Dictionary<string, int>>(), StringComparer.OrdinalIgnoreCase);
            // Lockouts from earlier days are dropped, and a character left with none is removed.
            int today = Today;
            foreach (string name in _state.lockouts.Keys.ToList())
            {
                foreach (string id in _state.lockouts[name].Keys.ToList())
                    if (_state.lockouts[name][id] < today)
                        _state.lockouts[name].Remove(id);
                if (_state.lockouts[name].Count == 0) _state.lockouts.Remove(name);
            }
            // Live runs, bosses, credit entries and lairs of the old world are cleared. The sweep
            // runs again.
            Runs.Clear(); Bosses.Clear(); Owners.Clear(); BossSpots.Clear(); _swept = false;
        }

        private static void Save()
        {
            // The dirty flag is cleared before the write. A failed write is logged and not retried
            // until something changes again.
            _dirty = false;
            _nextSave = Time.time + ScalePresence;
            try { JsonStore.Save(JsonStore.PathFor("worldevents", _world), _state); }
            catch (Exception e) { Plugin.Log.LogWarning("World events: could not save: " + e.Message); }
        }
        /// <summary>
        /// Saves immediately, skipping the 10 s throttle, once a world is loaded.
        /// </summary>
        public static void SaveNow() { if (_world != null) Save(); }
        /// <summary>Where this world's event state lives (null until a world loads).</summary>
        public static string StatePath => _world == null ? null : JsonStore.PathFor("worldevents", _world);
        /// <summary>
        /// Set by every state change. Tick saves when it is set and the throttle allows.
        /// </summary>
        private static bool _dirty;
        private static float _nextSave;

        /// <summary>Everything the admin tools print: schedule, runs, bosses, lockouts,
        /// the last mechanics and loot, and the recent log. Distances from `from`.</summary>
        public static object Describe(Vector3? from)
        {
            // Distances are measured on the ground plane from the given point, or −1 without one.
            // Countdowns are in seconds from now.
            long now = Unix;
            float t = Time.time;
            return new {
                Enabled,
                gapMin = EventGapMin,
                gapMax = EventGapMax,
                warn = _warnMinutes?.Value ?? 10f,
                bossMin = _bossMinHours?.Value ?? 18f,
                bossMax = _bossMaxHours?.Value ?? 30f,
                today = Today,
                save = StatePath,
                nextEvent = _state.nextRealmEvent > 0 ? _state.nextRealmEvent - now : -1L,
                nextBoss = _state.nextBossAt > 0 ? _state.nextBossAt - now : -1L,
                pending = _state.pendingBoss,
                eventPick = LastEventPick,
                bossPick = LastBossPick,
                zones = Zones.All.Select(z => new { z.Name, open = OpenZones.IsOpen(z), in_ = _state.nextRealmEvent > 0 ? _state.nextRealmEvent - now : -1L }).ToArray(),
                runs = Runs.Select(r => new {
                    key = r.Key, Id = r.Def.id, type = r.Def.type, name = r.Def.name,
                    zone = r.Zone.Name, camp = r.Camp, phase = r.Phase, level = r.Level,
                    x = r.Spot.x, y = r.Spot.y, z = r.Spot.z,
                    fx = r.From.x, fz = r.From.z,
                    dist = from.HasValue ? Utils.DistanceXZ(from.Value, r.Spot) : -1f,
                    startsIn = r.StartsAt - t, endsIn = r.Running ? r.EndsAt - t : 0f,
                    wave = r.Wave, waves = r.Def.waves, cleared = r.WavesBeaten,
                    waveSize = WaveSize(r), alive = r.Mobs.Count, waveAlive = r.WaveMobs.Count,
                    gate = r.Integrity,
                    rift = r.Rift.IsNone() ? null : r.Rift.ToString(), riftMax = r.RiftMax, riftFrac = r.RiftFrac,
                    present = r.Present, scale = r.ScalePlayers, players = r.ScalePlayers, scaleMax = ScaleMax,
                    total = r.Tally.Total, rewarded = r.Rewarded,
                    mobs = r.Mobs.Select(id => id.ToString()).ToArray(),
                    tallies = r.Tally.By.ToDictionary(kv => kv.Key, kv => new { damage = kv.Value.Damage, presence = kv.Value.Presence,
                        eligible = r.Tally.Eligible(kv.Key, r.Running ? t - r.RunningSince : r.EndedAt - r.RunningSince, MinPresence) })
                }).ToArray(),
                bosses = WorldEventDefs.Data.bosses.Select(d => {
                    // The lair search may run here for bosses that haven't been found yet.
                    Bosses.TryGetValue(d.id, out BossRun b);
                    _state.bosses.TryGetValue(d.id, out BossSave s);
                    Vector3? spot = BossSpot(d);
                    Character c = b != null ? Instance(b) : null;
                    return new {
                        d.id, d.name, d.zone, d.level, open = OpenZones.IsOpen(WorldEventDefs.ZoneOf(d.zone)),
                        alive = s != null && s.awakeSince > 0, inEvery = s != null && s.awakeSince == 0 ? s.next - now : -1L,
                        x = spot?.x ?? 0f, y = spot?.y ?? 0f, z = spot?.z ?? 0f,
                        dist = from.HasValue && spot.HasValue ? Utils.DistanceXZ(from.Value, spot.Value) : -1f,
                        zdo = b != null && !b.Zdo.IsNone() ? b.Zdo.ToString() : null,
                        remote = c != null, remoteOwner = b != null && !b.Zdo.IsNone() ? (ZDOMan.instance.GetZDO(b.Zdo)?.GetOwner() ?? 0L) : 0L,
                        mine = b != null && !b.Zdo.IsNone() && ZDOMan.instance.GetZDO(b.Zdo)?.GetOwner() == ZDOMan.GetSessionID(),
                        health = c != null ? c.GetHealth() : 0f, maxHealth = c != null ? c.GetMaxHealth() : 0f,
                        serverBoss = c != null && c.IsBoss(), creature = c?.m_name,
                        engaged = b != null && b.Engaged, enraged = b != null && b.Enraged,
                        scale = b != null ? b.ScalePlayers : 0, scaleMax = b != null ? ScaleMax : 0,
                        adds = b != null ? b.Adds.Count : 0, items = PersonalItems(d), total = b != null ? b.Tally.Total : 0f,
                        tallies = b != null ? b.Tally.By.ToDictionary(kv => kv.Key, kv => new { damage = kv.Value.Damage, presence = kv.Value.Presence }) : null
                    };
                }).ToArray(),
                lockouts = _state.lockouts.ToDictionary(kv => kv.Key, kv => kv.Value.Where(x => x.Value == Today).Select(x => x.Key).ToArray()),
                landed = MechanicsLanded, hits = LastMechanicHits, loot = LastLoot.ToArray(),
                log = Log.Skip(Math.Max(0, Log.Count - 30)).ToArray()
            };
        }

        /// Where an event would happen (admin preview); null when it has no spot.
        public static Vector3? SpotFor(EventDef def)
        {
            // Uses a fixed ":test" seed, while real runs are seeded with a sequence number. The
            // preview can therefore differ from where a real run lands.
            Zone zone = WorldEventDefs.ZoneOf(def.zone);
            Camps.Camp camp = Camps.Get(def.camp);
            if (zone == null || WorldGenerator.instance == null) return null;
            if (def.type == "assault")
            {
                // Assaults preview their gate. Rifts preview their search around camp or temple.
                if (camp == null || !GateOf(camp, def.id + ":test", out Vector3 gate, out _)) return null;
                return gate;
            }
            return RiftSpot(zone, camp, def.id + ":test");
        }

        public static int RescaleNow(Run r)
        {
            // Rescales at once, ignoring the ScaleEvery throttle, and restarts it.
            r.ScalePlayers = r.Tally.ScaleCount(Time.time, ScaleMax);
            r.NextScale = Time.time + ScaleEvery;
            ScaleRift(r);
            return r.ScalePlayers;
        }

        public static int RescaleNow(BossRun b)
        {
            b.ScalePlayers = b.Tally.ScaleCount(Time.time, ScaleMax);
            b.NextScale = Time.time + ScaleEvery;
            // Boss health only changes where the boss is instanced and owned here. The count is
            // updated regardless.
            Character c = Instance(b);
            if (c != null && c.IsOwner()) Rescale(b, c);
            return b.ScalePlayers;
        }

        public static Character BossInstance(BossRun b) => Instance(b);

        /// Admin: the next wave comes now.
        public static void NextWave(Run r)
        {
            // Zero lets a rift spill at once. A wave start far in the past meets the assault's
            // timeout condition.
            r.NextWaveAt = 0f;
            r.WaveStartedAt = -10000f;
        }

        /// <summary>
        /// Matches a run key exactly, or a definition id ignoring case. The first match wins, ended
        /// runs included.
        /// </summary>
        public static Run RunOf(string idOrKey) =>
            Runs.FirstOrDefault(r => r.Key == idOrKey || string.Equals(r.Def.id, idOrKey, StringComparison.OrdinalIgnoreCase));
    }
}
