/*
 * Runs the local player's side of a battleground match. Tick is called repeatedly: it registers
 * the message handler on each new routed-RPC instance, keeps the arena built, and retries any
 * pending forced teleport. It then applies the arena overrides while the player stands in the
 * entered arena, or undoes them once after leaving. Server messages land in RPC_Msg, which
 * rewrites the shared static state (Status, Entered, Match, the fallen flag, the graveyard).
 * Upkeep, Visuals and the Harmony hooks read that state. Outgoing operations go through Request,
 * which attaches the player's name, level, class and party.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Classes;
using ValheimMMO.Core;
using ValheimMMO.Party;
using ValheimMMO.Progression;
using ValheimMMO.Social;
using ValheimMMO.Stats;
using ValheimMMO.UI;
using ValheimMMO.World;

namespace ValheimMMO.Battlegrounds
{
    // The client half of battlegrounds: queueing, the fall, graveyards, the flags, the
    // capture-point markers, the gates, and the things a fallen player inside an arena
    // must not be able to do.
    [HarmonyPatch]
    public static class BgClient
    {
        /// <summary>
        /// Last queue status from the server. StatusAt holds the Time.time it arrived, so
        /// InviteLeft can count the invite down locally between updates.
        /// </summary>
        public static BgStatus Status = new BgStatus();
        public static float StatusAt = -100f;
        /// <summary>
        /// Latest state of the entered battle. RPC_Msg only accepts a state whose id equals
        /// Entered.match, and the field is cleared on a new match, on GoHome, or 30 seconds after
        /// an ended battle once the player is outside.
        /// </summary>
        public static BgMatchView Match;
        /// <summary>
        /// The previous battle's view, kept after Match is cleared. It is set when a state turns to
        /// ended, when an ended match is let go in Tick, and in GoHome.
        /// </summary>
        public static BgMatchView LastMatch;
        /// <summary>
        /// Set by the "enter" message. Its team may later be overwritten by the player's entry in a
        /// state update.
        /// </summary>
        public static BgEnter Entered;
        public static BgInfo Info;
        public static float InfoAt = -100f;
        public static readonly List<string> Notices = new List<string>();
        /// <summary>
        /// Coordinates of the last trip home, formatted as "x,y,z" with one decimal each.
        /// </summary>
        public static string LastReturn = "";

        /// <summary>
        /// True while the local player is a ghost waiting to rise inside the arena. It is set by
        /// Fall or by a "fallen" message, and cleared by Respawn, Release or a fresh "enter".
        /// </summary>
        public static bool Fallen { get; private set; }
        /// <summary>
        /// Expected rise time. If no "respawn" message comes by 12 seconds after it, Upkeep
        /// respawns the player itself.
        /// </summary>
        public static float RespawnAt { get; private set; }
        /// <summary>
        /// Where a fallen player is held. It is valid only while _graveyardKnown is true, which is
        /// reset on every Fall.
        /// </summary>
        private static Vector3 _graveyard;
        private static bool _graveyardKnown;
        private static float _fallenAt;
        /// <summary>
        /// The routed-RPC instance the message handler was registered on. A different instance, as
        /// after joining another session, triggers one new registration.
        /// </summary>
        private static ZRoutedRpc _registeredOn;

        private static ConfigEntry<KeyCode> _key;
        /// <summary>
        /// Defaults to H until Bind has run.
        /// </summary>
        public static KeyCode Key => _key?.Value ?? KeyCode.H;

        public static void Bind(ConfigFile config)
        {
            _key = config.Bind("Keys", "Battlegrounds", KeyCode.H, "Open the battlegrounds window (queue, scoreboard)");
        }

        public static void Tick()
        {
            // Compares references, so the handler is registered exactly once per ZRoutedRpc
            // instance.
            if ((object)ZRoutedRpc.instance != null && (object)_registeredOn != (object)ZRoutedRpc.instance)
            { _registeredOn = ZRoutedRpc.instance; _registeredOn.Register<string, string>("ValheimMMO_BgMsg", RPC_Msg); }

            var me = Player.m_localPlayer;
            if (me == null || ZNet.instance == null)
            {
                // With no network instance the session is gone, so all match state, arena objects
                // and saved durabilities are dropped. A missing player alone keeps everything.
                if (ZNet.instance == null)
                {
                    BgArena.Clear();
                    Match = null; Entered = null; Status = new BgStatus(); Fallen = false; _forced = false;
                    _durability.Clear();
                }
                return;
            }

            // BgArena.Preview, when set, replaces the player's position as the point the arena
            // update works around.
            BgArena.Tick(BgArena.Preview ?? me.transform.position);

            // A pending forced move is retried until the engine actually takes it.
            if (_goTo.HasValue && !me.IsTeleporting())
            {
                // Writes the player's private teleport cooldown before each retry, the same way Go
                // does.
                _teleportCooldownRef(me) = 10f;
                // The pending move ends when the engine accepts it, or when the 20-second window
                // set by Go (_goUntil) runs out.
                if (me.TeleportTo(_goTo.Value, _goRot, _goDistant) || Time.time > _goUntil)
                    _goTo = null;
            }

            // Upkeep runs on every tick inside. Release runs only once after leaving, because it
            // clears _forced.
            bool inside = InArena;
            if (inside) Upkeep(me); else if (_forced) Release(me);

            // The battle that ended is shown for a while and then let go.
            if (Entered != null && Match != null && Match.phase == "ended" && !inside
                && !me.IsTeleporting() && Time.time - Match.received > 30f)
            { LastMatch = Match; Match = null; Entered = null; }

            Visuals(inside);

            // Standing over an arena: make sure it is built, and ask the server now and
            // then where we belong.
            var pos = me.transform.position;
            BgMapDef map; int copy;
            // Arenas sit above a height of 1000. FindXZ uses a 20-unit margin here, wider than the
            // 6 of InArena and the 4 of Decide. While over an arena but not inside the entered
            // one, "where" is asked at most every 8 seconds and never mid-teleport.
            if (pos.y > 1000f && BgDefs.FindXZ(pos, out map, out copy, 20f))
            {
                BgArena.EnsureBuilt(map, copy);
                if (!inside && Time.time >= _nextWhere && !me.IsTeleporting())
                { _nextWhere = Time.time + 8f; Request("where", null); }
            }
        }

        // ---------------------------------------------------------------- in the arena

        public static BgMapDef MapDef => Entered == null ? null : BgDefs.Get(Entered.map);
        public static bool InArena
        {
            get
            {
                var me = Player.m_localPlayer; var map = MapDef;
                // A 6-unit margin around the entered copy of the map counts as inside.
                return me != null && map != null && BgDefs.Inside(map, Entered.copy, me.transform.position, 6f);
            }
        }
        /// <summary>
        /// True only in the arena of the entered match, with a state for that same match in phase
        /// "active".
        /// </summary>
        public static bool Active => InArena && Match != null && Match.id == Entered.match && Match.phase == "active";
        public static int MyTeam => Entered == null ? -1 : Entered.team;
        /// <summary>
        /// Players are matched to views by display name.
        /// </summary>
        public static BgPlayerView Me => Match == null ? null : Match.players.FirstOrDefault(p => Player.m_localPlayer != null && p.name == Player.m_localPlayer.GetPlayerName());
        public static BgFlagView MyFlag => Match == null || Player.m_localPlayer == null ? null
            : Match.flags.FirstOrDefault(f => f.state == "carried" && f.carrier == Player.m_localPlayer.GetPlayerName());
        /// <summary>
        /// The server's remaining seconds minus the time since that status arrived, floored at
        /// zero. For example, left = 20 with the status 5 seconds old gives 15.
        /// </summary>
        public static float InviteLeft => Status.invite != null ? Mathf.Max(0f, Status.invite.left - (Time.time - StatusAt)) : 0f;

        // What this client has put back on its own gear, and forced on itself, for arena
        // fights. Released the moment it leaves the arena.
        private static readonly Dictionary<ItemDrop.ItemData, float> _durability = new Dictionary<ItemDrop.ItemData, float>();
        /// <summary>
        /// True between the first Upkeep inside the arena and Release. It guards the one-time setup
        /// below.
        /// </summary>
        private static bool _forced;
        /// <summary>
        /// PvP setting found at arena entry, restored by Release.
        /// </summary>
        private static bool _pvpBefore;
        /// <summary>
        /// Next time the slower part of Upkeep may run.
        /// </summary>
        private static float _nextSlow;

        // Who may hurt whom when either player stands over an arena. False leaves the
        // decision to the world.
        public static bool Decide(Player a, Player b, out bool hostile)
        {
            hostile = false;
            // Either player within 4 units of any arena footprint, above height 1000, puts the
            // pair under battleground rules.
            bool inA = a.transform.position.y > 1000f && BgDefs.FindXZ(a.transform.position, out _, out _, 4f);
            bool inB = b.transform.position.y > 1000f && BgDefs.FindXZ(b.transform.position, out _, out _, 4f);
            if (!inA && !inB) return false;
            // Returning true with hostile false means the pair cannot hurt each other.
            if (!Active) return true; // nobody fights outside a reported fight
            var va = Match.players.FirstOrDefault(p => p.name == a.GetPlayerName());
            var vb = Match.players.FirstOrDefault(p => p.name == b.GetPlayerName());
            // A player missing from the match view, or fallen on either side, is not hostile.
            if (va == null || vb == null || va.fallen || vb.fallen) return true;
            if (a == Player.m_localPlayer || b == Player.m_localPlayer)
            { if (Fallen) return true; }
            // Only opposite teams are hostile. Two teammates give false.
            hostile = va.team != vb.team;
            return true;
        }

        // Inside a running battle the local player fights at least at the top level of
        // the bracket.
        public static int StatLevel(Player p, int level)
        {
            // Outside the entered arena, or without a matching state, the level passes through.
            // Inside, a level 12 player in a bracket topped at 20 fights as 20, while a level 25
            // stays 25.
            return p == null || p != Player.m_localPlayer || Match == null || Entered == null
                || Match.id != Entered.match || !InArena ? level : Mathf.Max(level, Match.bracketTop);
        }

        // ------------------------------------------------------------- arena upkeep

        private static void Upkeep(Player me)
        {
            var map = MapDef;

            // One-time setup on the first tick inside: remember PvP, forget old durability
            // baselines, and fix weather and time of day from the map.
            if (!_forced)
            {
                _forced = true;
                _pvpBefore = me.IsPVPEnabled();
                _durability.Clear();
                // the whole fight is played at one time of day and, where the arena has one,
                // in its own weather - set once, here.
                if (EnvMan.instance != null)
                {
                    // The map's environment is forced only when RaidClient reports it as a known
                    // environment.
                    if (!string.IsNullOrEmpty(map.environment) && Raids.RaidClient.HasEnvironment(map.environment))
                        EnvMan.instance.SetForceEnvironment(map.environment);
                    EnvMan.instance.m_debugTimeOfDay = true;
                    EnvMan.instance.m_debugTime = map.dayTime;
                }
                // Makes the stats be computed again now that StatLevel answers differently inside
                // the arena.
                StatCalculator.Invalidate();
            }
            // PvP is forced on every tick. Player_SetPVP also refuses to turn it off while inside.
            if (!me.IsPVPEnabled()) me.SetPVP(true);
            // Everything below runs at most twice per second.
            if (Time.time < _nextSlow) return;
            _nextSlow = Time.time + .5f;

            // Put back the wear the fight did to equipped gear, over and over.
            foreach (var it in me.GetInventory().GetAllItems())
                if (it.m_equipped && it.m_shared.m_useDurability)
                {
                    // The first sighting records the item's durability as its baseline, and any
                    // later drop below it is undone. For example, recorded 80 and worn to 72 comes
                    // back to 80. A repair to 100 is kept, but the baseline stays 80.
                    if (!_durability.TryGetValue(it, out float before)) _durability[it] = it.m_durability;
                    else if (it.m_durability < before) it.m_durability = before;
                }

            // Fallen with a known graveyard: wait there.
            if (Fallen && _graveyardKnown && !me.IsTeleporting()
                && Vector3.Distance(me.transform.position, _graveyard) > 10f
                && Time.time - _fallenAt > 3f)
                Go(_graveyard, me.transform.rotation, false);

            // Keep the fallen a ghost.
            if (Fallen && !me.InGhostMode())
                me.SetGhostMode(true);

            // The server named no graveyard: after a few seconds the own base's graveyard
            // is the next best thing.
            if (Fallen && !_graveyardKnown && Time.time - _fallenAt > 5f && map.bases.Count > MyTeam && MyTeam >= 0)
            {
                // Team index doubles as base index. The guard above keeps it inside map.bases.
                var p = map.bases[MyTeam].graveyard;
                // Lifted 0.6 above the graveyard point of the entered copy.
                _graveyard = BgDefs.ToWorld(map, Entered.copy, p.x, p.z, p.y + .6f);
                _graveyardKnown = true;
                // The respawn delay restarts from this fallback moment, not from the fall.
                RespawnAt = Time.time + map.respawnSeconds;
            }
            // And if the word never comes at all, the client brings its own dead back.
            if (Fallen && Time.time > RespawnAt + 12f)
                Respawn(_graveyardKnown ? _graveyard : me.transform.position);
            // Dropping more than 25 units below the copy's origin counts as a fall with no killer.
            if (!Fallen && me.transform.position.y < BgDefs.Origin(map, Entered.copy).y - 25f)
                Fall(null); // stepped off the platform
        }

        private static void Release(Player me)
        {
            _forced = false;
            // Only touches PvP if it differs from the state saved at entry.
            if (me.IsPVPEnabled() != _pvpBefore) me.SetPVP(_pvpBefore);
            if (EnvMan.instance != null)
            {
                // An empty name clears the forced environment. Time of day returns to normal with
                // the debug flag off.
                EnvMan.instance.SetForceEnvironment("");
                EnvMan.instance.m_debugTimeOfDay = false;
            }
            // A player still fallen when leaving is made solid again, without the respawn
            // restoration.
            if (Fallen) { Fallen = false; me.SetGhostMode(false); }
            _durability.Clear();
            StatCalculator.Invalidate();
        }

        // -------------------------------------------------------- falling and rising

        public static void Fall(string killer)
        {
            var me = Player.m_localPlayer;
            // A second fall while already fallen is ignored, so the server hears "fell" once per
            // death.
            if (me == null || Fallen) return;
            Fallen = true;
            _fallenAt = Time.time;
            _graveyardKnown = false;
            // Uses the map's delay, or 18 seconds when no map is entered. A "fallen" message from
            // the server replaces it.
            RespawnAt = Time.time + (MapDef?.respawnSeconds ?? 18f);
            // Health is held at 1 rather than zero, so the engine's death never runs.
            me.SetHealth(1f); // keeps the body standing
            me.SetGhostMode(true);
            me.Message(MessageHud.MessageType.Center, string.IsNullOrEmpty(killer) ? "You have fallen" : killer + " has struck you down");
            // The killer (empty when unknown) and the position go to the server, which may answer
            // with "fallen" naming the graveyard.
            Request("fell", r => { r.killer = killer ?? ""; var p = me.transform.position; r.x = p.x; r.y = p.y; r.z = p.z; });
        }

        private static void Respawn(Vector3 at)
        {
            var me = Player.m_localPlayer;
            if (me == null) return;
            // Also serves a "respawn" message for a player who was not fallen. Only the message
            // depends on wasFallen.
            bool wasFallen = Fallen;
            Fallen = false;
            me.SetGhostMode(false);
            me.SetHealth(me.GetMaxHealth());

            // Stamina back, and the class resource to zero for rage, to full otherwise.
            me.AddStamina(me.GetMaxStamina());
            // A rage resource restarts empty, any other type full.
            ClassResource.Current = ClassResource.Type == ResourceType.Rage ? 0f : ClassResource.Max;

            var se = me.GetSEMan();
            // Strips the listed elemental and environmental status effects.
            foreach (int eff in new[] { SEMan.s_statusEffectBurning, SEMan.s_statusEffectPoison, SEMan.s_statusEffectFrost,
                SEMan.s_statusEffectLightning, SEMan.s_statusEffectSpirit, SEMan.s_statusEffectWet, SEMan.s_statusEffectSmoked })
                se.RemoveStatusEffect(eff, true);
            // Moves the player only if more than 3 units from the spot.
            if (Vector3.Distance(me.transform.position, at) > 3f) Go(at, me.transform.rotation, false);
            if (wasFallen)
            {
                me.Message(MessageHud.MessageType.Center, "You rise again");
            }
        }

        // Forced travel in and out of the arena. While the engine is busy teleporting, the
        // move is kept and retried from Tick for up to twenty seconds.
        private static Vector3? _goTo;
        private static Quaternion _goRot;
        private static bool _goDistant;
        private static float _goUntil;
        /// <summary>
        /// Field accessor for Player's private teleport cooldown, written before every forced move.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, float> _teleportCooldownRef = AccessTools.FieldRefAccess<Player, float>("m_teleportCooldown");

        private static void Go(Vector3 pos, Quaternion rot, bool distant)
        {
            var me = Player.m_localPlayer;
            if (me == null) return;
            _teleportCooldownRef(me) = 10f;
            // A move the engine accepts at once clears any pending one. Otherwise it is stored for
            // Tick to retry for 20 seconds, replacing any earlier pending move.
            if (!me.IsTeleporting() && me.TeleportTo(pos, rot, distant)) _goTo = null;
            else { _goTo = pos; _goRot = rot; _goDistant = distant; _goUntil = Time.time + 20f; }
        }

        // ------------------------------------------------------ talking to the server

        public static void Request(string op, Action<BgRequest> fill = null)
        {
            // Nothing is sent without a player or a routed-RPC instance.
            var me = Player.m_localPlayer;
            if (me == null || ZRoutedRpc.instance == null) return;
            // The name, level, class and party go along with every request.
            var req = new BgRequest
            {
                name = me.GetPlayerName(),
                level = ProgressionData.Get(me).Level,
                cls = ProgressionData.Get(me).ClassId ?? "",
                leader = PartyManager.Members.FirstOrDefault(m => m.PeerId == PartyManager.LeaderPeer && !m.Simulated)?.Name ?? me.GetPlayerName(),
                roster = PartyManager.Members.Where(m => !m.Simulated).Select(m => m.Name).ToList()
            };
            // The fill callback runs after the defaults, so it may overwrite any of them. bgreport
            // puts the reported name into name.
            fill?.Invoke(req);
            // The operation name and the request serialized as JSON go out as one routed call.
            ZRoutedRpc.instance.InvokeRoutedRPC("ValheimMMO_BgReq", op, BgNet.Json(req));
        }

        /// <summary>
        /// An empty map name queues for "any".
        /// </summary>
        public static void Queue(string map, bool party)
            => Request("queue", r => { r.map = string.IsNullOrEmpty(map) ? "any" : map; r.party = party; });
        public static void Accept()
        {
            var me = Player.m_localPlayer;
            if (me == null) return;
            // A dead player or a spirit cannot accept. The request is not sent.
            if (me.IsDead() || DeathSystem.IsSpirit(me))
            { me.Message(MessageHud.MessageType.Center, "Return to your body before you enter a battle"); return; }
            Request("accept");
        }

        // ------------------------------------------------------------ incoming news

        private static void RPC_Msg(long sender, string kind, string json)
        {
            var me = Player.m_localPlayer;
            switch (kind)
            {
                // Records the arrival time so InviteLeft counts down from it.
                case "status": Status = BgNet.Read<BgStatus>(json); StatusAt = Time.time; break;
                case "info": Info = BgNet.Read<BgInfo>(json); InfoAt = Time.time; break;
                case "notice":
                    var n = BgNet.Read<BgNotice>(json);
                    Note(n.text, n.color);
                    if (me != null && n.center) me.Message(MessageHud.MessageType.Center, n.text);
                    break;
                case "enter":
                    var enter = BgNet.Read<BgEnter>(json);
                    var map = BgDefs.Get(enter.map);
                    if (map == null || me == null) break;
                    // A new match id resets the view and any fall. A repeat "enter" for the same
                    // match only refreshes Entered and the position.
                    bool fresh = Entered == null || Entered.match != enter.match;
                    Entered = enter;
                    if (fresh) { Match = null; Fallen = false; }
                    BgArena.EnsureBuilt(map, enter.copy);
                    // The teleport is skipped when the player is already within 2 units of the
                    // entered copy.
                    if (!BgDefs.Inside(map, enter.copy, me.transform.position, 2f))
                        Go(enter.Pos, Quaternion.Euler(0, enter.yaw, 0), false);
                    if (fresh) me.Message(MessageHud.MessageType.Center, map.name + "\n<size=20>You fight for the " + BgDefs.Tinted(enter.team, BgDefs.TeamName(enter.team)) + "</size>");
                    // The log shows copy numbers counted from 1.
                    Plugin.Log.LogInfo($"Battlegrounds: entering {map.name} copy {enter.copy + 1} for the {BgDefs.TeamName(enter.team)}");
                    break;
                case "state":
                    var v = BgNet.Read<BgMatchView>(json);
                    v.received = Time.time;
                    // States for any other match than the entered one are dropped.
                    if (Entered == null || v.id != Entered.match) break;
                    // Counts the battle once, on the switch into "ended". If the first state seen
                    // is already ended, Match is null and nothing is counted.
                    if (Match != null && Match.phase != v.phase && v.phase == "ended")
                    {
                        LastMatch = v;
                        var mine = v.players.FirstOrDefault(p => me != null && p.name == me.GetPlayerName());
                        Achievements.Count(me, "bgplayed");
                        if (mine != null && v.winner == mine.team) Achievements.Count(me, "bgwins");
                    }
                    Match = v;
                    var meView = v.players.FirstOrDefault(p => me != null && p.name == me.GetPlayerName());
                    // Keeps Entered.team in step with the server's team list.
                    if (meView != null) Entered.team = meView.team; // the server may have moved us to the other side
                    break;
                case "fallen":
                    var s = BgNet.Read<BgSpot>(json);
                    if (me != null)
                    {
                        // The server can start a fall on its own. No "fell" is sent back in that
                        // case.
                        if (!Fallen) { Fallen = true; _fallenAt = Time.time; me.SetGhostMode(true); }
                        // The server's graveyard and delay replace the client's fallback values.
                        _graveyard = s.Pos; _graveyardKnown = true; RespawnAt = Time.time + s.delay;
                        Go(s.Pos, me.transform.rotation, false);
                    }
                    break;
                case "respawn": Respawn(BgNet.Read<BgSpot>(json).Pos); break;
                case "goto":
                    var g = BgNet.Read<BgSpot>(json);
                    // Ignored unless the player is in the entered arena.
                    if (me != null && InArena) Go(g.Pos, Quaternion.Euler(0, g.yaw, 0), false);
                    break;
                case "return":
                    GoHome(BgNet.Read<BgSpot>(json));
                    break;
            }
        }

        private static void GoHome(BgSpot s)
        {
            var me = Player.m_localPlayer;
            // Keeps the view for later before clearing the match.
            if (Match != null) LastMatch = Match;
            Match = null; Entered = null;
            if (me == null) return;
            // Arena overrides are undone right away rather than on the next Tick.
            if (_forced) Release(me);

            if (!string.IsNullOrEmpty(s.why)) { Note(s.why, "#ffd75e"); me.Message(MessageHud.MessageType.Center, s.why); }

            // Only if we are still standing over an arena.
            var pos = me.transform.position;
            // No trip is made if the player is no longer above an arena.
            if (pos.y <= 1000f || !BgDefs.FindXZ(pos, out _, out _, 20f)) return;

            Vector3 home;
            // The home spot is chosen in order: the server's spot, then 1.5 above the start
            // temple, then (0, 40, 0).
            if (s.has) home = s.Pos;
            else if (WorldUtil.TryGetStartTemple(out var start)) home = start + Vector3.up * 1.5f;
            else home = new Vector3(0, 40f, 0);
            if (ZoneSystem.instance == null || !ZoneSystem.instance.IsZoneLoaded(home))
            {
                // The zone is not loaded yet: without a spot from the server, stand on the
                // generated terrain height.
                if (WorldGenerator.instance != null && !s.has)
                    home.y = WorldGenerator.instance.GetHeight(home.x, home.z) + 1.5f;
            }
            // The spot the trip home was sent to.
            LastReturn = $"{home.x:0.0},{home.y:0.0},{home.z:0.0}";
            // Sent as a distant teleport, 0.3 above the spot.
            Go(home + Vector3.up * .3f, me.transform.rotation, true);
        }

        private static void Note(string text, string color)
        {
            if (string.IsNullOrEmpty(text)) return;
            // An empty color falls back to the same gold used for return reasons.
            ClientChat.Show(Notices, color ?? "#ffd75e", "[Battleground] " + text);
        }

        // ------------------------------------------------------------------ visuals

        private static UnityEngine.GameObject[] _dropped = new UnityEngine.GameObject[2];
        private static UnityEngine.GameObject[] _markers = new UnityEngine.GameObject[2];
        /// <summary>
        /// _nextVisual limits the capture-point pass. _nextWhere limits Tick's "where" requests.
        /// </summary>
        private static float _nextVisual, _nextWhere;

        private static void Visuals(bool inArena)
        {
            var map = MapDef;
            // Outside the arena, the drawn flags and markers are destroyed.
            if (!inArena || map == null)
            {
                // Outside the arena the flags and markers we drew go away.
                for (int t = 0; t < 2; t++)
                {
                    if (_markers[t] != null) UnityEngine.Object.Destroy(_markers[t]);
                    if (_dropped[t] != null) UnityEngine.Object.Destroy(_dropped[t]);
                }
                return;
            }
            var cam = Utils.GetMainCamera();
            int k = Entered.copy;
            // True before the battle starts: no state yet, or phase forming or prep. It is passed
            // to the gates as their closed flag.
            bool open = Match == null || Match.phase == "forming" || Match.phase == "prep";

            // The gates stay closed while the battle forms and prepares.
            BgArena.SetGatesClosed(map, k, open);

            var root = BgArena.Root(map, k);
            var built = BgArena.Get(map, k);
            // Nothing more is drawn until the arena copy exists.
            if (root == null || built == null) return;

            // Home banners show while the flag is home, a dropped flag lies where it fell,
            // a carried one gets a marker over its carrier.
            if (map.Ctf && Match != null)
                for (int i = 0; i < 2 && i < Match.flags.Count; i++)
                {
                    var f = Match.flags[i];
                    var home = BgArena.FlagHome(map, k, i);
                    // The home banner is switched only when its state changes.
                    if (home != null && home.activeSelf != (f.state == "home")) home.SetActive(f.state == "home");

                    if (f.state == "dropped")
                    {
                        // Created on first need and reused. It moves with each update while the
                        // flag is dropped.
                        if (_dropped[i] == null) _dropped[i] = BgArena.FlagObject(built, root, i);
                        _dropped[i].transform.position = f.Pos;
                    }
                    else if (_dropped[i] != null) UnityEngine.Object.Destroy(_dropped[i]);

                    // The carrier is found among loaded players by name. An unloaded carrier gets
                    // no marker.
                    var carrier = f.state == "carried" ? Player.GetAllPlayers().FirstOrDefault(p => p.GetPlayerName() == f.carrier) : null;
                    if (carrier != null)
                    {
                        if (_markers[i] == null)
                        {
                            _markers[i] = new UnityEngine.GameObject("ValheimMMO_FlagCarrier");
                            var lbl = BgArena.Label(_markers[i].transform, "FLAG", Vector3.zero, .05f);
                            lbl.color = BgDefs.Team(i).Color;
                            // A marker label and light in flag i's team colour.
                            BgArena.PointLight(null, _markers[i].transform, Vector3.up * .5f, BgDefs.Team(i).color, 9f, 2.2f);
                        }
                        _markers[i].transform.position = carrier.transform.position + Vector3.up * 2.6f;
                        // Turned along the camera-to-marker line so the label faces the viewer.
                        if (cam != null) _markers[i].transform.rotation = Quaternion.LookRotation(_markers[i].transform.position - cam.transform.position);
                    }
                    else if (_markers[i] != null) UnityEngine.Object.Destroy(_markers[i]);
                }

            // Capture points update at most ten times per second.
            if (Time.time < _nextVisual) return;
            _nextVisual = Time.time + .1f;

            // Capture points: lights and label take the owner's colour.
            if (map.Control && Match != null)
                for (int i = 0; i < Match.points.Count; i++)
                {
                    var pv = BgArena.Point(map, k, i);
                    if (pv == null) continue;
                    var p = Match.points[i];
                    var neutral = new Color(.85f, .85f, .85f);
                    var col = p.owner >= 0 ? BgDefs.Team(p.owner).Color : neutral;
                    // The blend weight is .35 + .35·sin(6t)·progress. At progress 1 it swings
                    // between 0 and .7, at progress .5 between .175 and .525.
                    if (p.capTeam >= 0 && p.progress > 0f) // a point being captured pulses toward the capturer's colour
                        col = Color.Lerp(col, BgDefs.Team(p.capTeam).Color, .35f + .35f * Mathf.Sin(Time.time * 6f) * p.progress);
                    foreach (var l in pv.Lights) if (l != null) l.color = col;
                    if (pv.Label != null)
                    {
                        // A contested point shows "(contested)". One being taken shows a whole
                        // percent, e.g. progress .42 gives " (42%)".
                        string note = p.contested ? " (contested)" : p.capTeam >= 0 && p.progress > 0f ? $" ({p.progress * 100f:0}%)" : "";
                        pv.Label.text = p.name + note;
                        pv.Label.color = col;
                    }
                }

            // Every point label is turned toward the camera on each pass, even those without a
            // state entry.
            if (cam != null)
                foreach (var pv in built.Points)
                    if (pv.Label != null) pv.Label.transform.rotation = Quaternion.LookRotation(pv.Label.transform.position - cam.transform.position);
        }

        // ------------------------------------------------------------ the hooks

        private static string _lastAttacker;
        /// <summary>
        /// Name and time of the last player who hit the local player in the arena. They credit a
        /// kill for up to 10 seconds.
        /// </summary>
        private static float _lastAttackerAt;

        // A local player killed inside the arena falls instead of dying.
        [HarmonyPatch(typeof(Character), nameof(Character.CheckDeath))]
        [HarmonyPrefix]
        private static bool Character_CheckDeath(Character __instance)
        {
            // Any other character, or a player who is dead, above zero, or not in a match, goes
            // through the normal death check.
            if (__instance != Player.m_localPlayer || __instance.IsDead() || __instance.GetHealth() > 0f || Entered == null) return true;
            if (!InArena) return true;
            // Health goes back to 1 and the death check is skipped by returning false.
            __instance.SetHealth(1f);
            Fall(Time.time - _lastAttackerAt < 10f ? _lastAttacker : null);
            return false;
        }

        // A blow that takes the local player from alive to zero inside the arena is a fall,
        // credited to the attacker when it was a player, else to the last player who hit us.
        [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
        [HarmonyPrefix]
        private static void Character_ApplyDamage_Pre(Character __instance, out float __state)
        {
            // -1 marks other characters so the postfix ignores them.
            __state = __instance == Player.m_localPlayer ? __instance.GetHealth() : -1f;
        }

        [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
        [HarmonyPostfix]
        private static void Character_ApplyDamage_Post(Character __instance, HitData hit, float __state)
        {
            if (__state <= 0f || __instance != Player.m_localPlayer || Fallen || Entered == null || hit == null) return;
            if (!InArena) return;
            // A fall needs health to have dropped and the blow's total to reach the health before
            // it. For example, 40 health and a 45-damage hit is a fall, while a 30 hit that is
            // stacked with other loss is not.
            if (__instance.GetHealth() >= __state - 0.01f || hit.GetTotalDamage() < __state) return;
            Player p = hit.GetAttacker() as Player;
            Fall(p != null ? p.GetPlayerName() : (Time.time - _lastAttackerAt < 10f ? _lastAttacker : null));
        }

        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
        [HarmonyPrefix]
        private static bool Character_RPC_Damage(Character __instance, HitData hit)
        {
            // Only hits on the local player inside the entered arena are touched.
            if (__instance != Player.m_localPlayer || hit == null || Entered == null || !InArena) return true;
            if (Fallen) return false; // already fallen
            Player otherPlayer = hit.GetAttacker() as Player;
            if (otherPlayer != null && otherPlayer != __instance)
            {
                // Damage from other players is dropped outside an active battle. Non-player damage
                // still passes.
                if (!Active) return false; // no player damage before the fight
                _lastAttacker = otherPlayer.GetPlayerName(); _lastAttackerAt = Time.time;
            }
            var f = MyFlag;
            // A flag carrier takes more damage per stack. With 2 stacks and a debuff of .25,
            // damage is multiplied by 1.5.
            if (f != null && f.stacks > 0) hit.m_damage.Modify(1f + f.stacks * (MapDef?.debuffPct ?? .25f));
            return true;
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        [HarmonyPrefix]
        private static bool Humanoid_StartAttack(Humanoid __instance, ref bool __result)
        {
            // A fallen local player's attacks report failure and never start.
            if (__instance != Player.m_localPlayer || !Fallen) return true;
            __result = false; return false;
        }

        [HarmonyPatch(typeof(AbilityRunner), nameof(AbilityRunner.TryUse))]
        [HarmonyPrefix]
        private static bool AbilityRunner_TryUse(Player player)
        {
            // Abilities are refused with a message while fallen.
            if (player != Player.m_localPlayer || !Fallen) return true;
            player.Message(MessageHud.MessageType.TopLeft, "You have fallen: wait for the resurrection");
            return false;
        }

        [HarmonyPatch(typeof(Player), nameof(Player.GetJogSpeedFactor))]
        [HarmonyPostfix]
        private static void Player_GetJogSpeedFactor(Player __instance, ref float __result) => Slow(__instance, ref __result);
        [HarmonyPatch(typeof(Player), nameof(Player.GetRunSpeedFactor))]
        [HarmonyPostfix]
        private static void Player_GetRunSpeedFactor(Player __instance, ref float __result) => Slow(__instance, ref __result);

        // A flag carrier's pace.
        public static float SpeedFactor => MyFlag != null && InArena ? (MapDef?.carrierSpeed ?? 1f) : 1f;

        /// <summary>
        /// Scales jog and run speed for the local player only, and only with a match entered.
        /// </summary>
        private static void Slow(Character c, ref float factor)
        {
            if (c != Player.m_localPlayer || Entered == null) return;
            factor *= SpeedFactor;
        }

        /// <summary>
        /// Turning PvP on is always allowed. Turning it off is refused for the local player inside
        /// the arena.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.SetPVP))]
        [HarmonyPrefix]
        private static bool Player_SetPVP(Player __instance, bool enabled)
            => enabled || __instance != Player.m_localPlayer || !InArena;

        // --------------------------------------------------------------------- NPC

        public static void Register()
        {
            var db = Quests.QuestManager.Db;
            // Adds the battlemaster only once. Without a quest database nothing is added.
            if (db == null || db.npcs.Any(n => n.id == "battlemaster_capital")) return;
            db.npcs.Add(new Quests.NpcDef
            {
                id = "battlemaster_capital", name = "Hrafnhildr", title = "Battlemaster", role = "battlemaster", camp = "capital",
                greeting = "Two sides, no oaths but the battle's own. Win honor on the fields above the clouds.",
                prefabs = new List<string> { "Hildir", "Haldor" }, offsetX = -16f, offsetZ = -6f, facing = 70f
            });
        }

        // ------------------------------------------------------- console commands

        [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
        [HarmonyPostfix]
        private static void RegisterCommands()
        {
            // Console commands, added each time the terminal is set up.
            new Terminal.ConsoleCommand("bg", "- open the battlegrounds window", args => BattlegroundPanel.Open());
            new Terminal.ConsoleCommand("bgqueue", "[map|any] [party] - join the battleground queue (alone, or your party as its leader)", args =>
            {
                string map = args.Length >= 2 ? args[1] : "any";
                // The party flag is set only when the third word is exactly "party".
                bool party = args.Length >= 3 && args[2] == "party";
                Queue(map, party);
                args.Context.AddString("Asking to queue for " + map + (party ? " with your party" : "") + "...");
            });
            new Terminal.ConsoleCommand("bgleave", "- leave the battleground queue, or the battle you are in (deserter)", args =>
            {
                // With a battle entered this leaves the battle, otherwise only the queue.
                Request(Entered != null ? "leave" : "leave_queue");
                args.Context.AddString("Leaving...");
            });
            new Terminal.ConsoleCommand("bgaccept", "- enter the battle that was found", args => Accept());
            new Terminal.ConsoleCommand("bgdecline", "- turn down the battle that was found (leaves the queue)", args => Request("decline"));
            new Terminal.ConsoleCommand("bgreport", "<name> - report a teammate as AFK", args =>
            {
                if (args.Length < 2) { args.Context.AddString("Usage: bgreport <name>"); return; }
                // The reported name goes in the request's name field, replacing the sender's own.
                Request("report", r => r.name = args[1]);
            });
            new Terminal.ConsoleCommand("bginfo", "- battlegrounds, your bracket and the queue", args =>
            {
                Request("info");
                args.Context.AddString("Asking the server...");
            });
            new Terminal.ConsoleCommand("bgscore", "- the scoreboard of your battle", args => BattlegroundPanel.Open(true));
        }
    }
}
