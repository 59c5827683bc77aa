using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Progression;
using ValheimMMO.Server;

namespace ValheimMMO.World
{
    // A player's level changes how creatures treat them. A creature below the player
    // notices them from less far away, down to AggroRangeFloor of its usual range. Once
    // the player is GreyLevelGap levels above it, it starts no fight with them at all.
    // A player who is already on its threat table always counts. A creature above the
    // player senses them from further away, by the Leveling aggro factor.
    //
    // Arriving somewhere gives a few seconds of grace. That covers login, a new body, a
    // long jump, or a landing the client reports. Attacking, casting or looting ends it.
    //
    // A postfix on BaseAI.CanSenseTarget applies both. The other patches end the grace
    // period when the local player acts.
    [HarmonyPatch]
    public static class AggroRules
    {
        internal static ConfigEntry<int> GreyLevelGap;
        internal static ConfigEntry<float> AggroRangePerLevel;
        internal static ConfigEntry<float> AggroRangeFloor;
        internal static ConfigEntry<float> ArrivalSeconds;
        internal static ConfigEntry<float> ArrivalJump;

        /// <summary>
        /// Reads BaseAI's private m_character field, the creature this AI drives.
        /// </summary>
        static readonly AccessTools.FieldRef<BaseAI, Character> AiCharacter = AccessTools.FieldRefAccess<BaseAI, Character>("m_character");

        // Re-entrancy guard for the CanSenseTarget postfix: inside it we call
        // CanSenseTarget again with a widened range, which would make the postfix
        // fire again.
        static bool _growing;

        /// <summary>Bypasses the arrival, calm and level rules. The threat table and boss
        /// fights are still checked first.</summary>
        public static bool TestOpen;

        /// <summary>Client to server: the sender has arrived somewhere and asks for the grace
        /// period. It is granted for the sender's own body only, and at most once a minute.</summary>
        public const string ArriveRpc = "ValheimMMO_Arrived";
        /// <summary>Client to server: "I acted" - the grace period ends.</summary>
        public const string EndRpc = "ValheimMMO_ArrivalEnd";
        /// <summary>Server to one peer: the grace period they asked for was granted - and for
        /// how long, because the server is who says it is over, and the client shows it too.</summary>
        public const string NoticeRpc = "ValheimMMO_ArrivalNotice";

        public static void Bind(ConfigFile config)
        {
            GreyLevelGap = ServerConfig.Bind<int>(config, "CreatureAI", "GreyLevelGap", 8,
                "Creatures this many levels or more below a player don't start fights with them (they still fight back; 0 = off)");
            AggroRangePerLevel = ServerConfig.Bind<float>(config, "CreatureAI", "AggroRangePerLevel", 0.05f,
                "Below an even level, a creature notices a player from this much less of its range per level the player is above it");
            AggroRangeFloor = ServerConfig.Bind<float>(config, "CreatureAI", "AggroRangeFloor", 0.5f,
                "... but never from less than this share of its range");
            ArrivalSeconds = ServerConfig.Bind<float>(config, "CreatureAI", "ArrivalSeconds", 5f,
                "After a teleport, portal, hearthstone, flight or login, creatures ignore the player this long, until they attack, cast or loot (0 = off)");
            ArrivalJump = ServerConfig.Bind<float>(config, "CreatureAI", "ArrivalJump", 40f,
                "A player moving this far (m) between two looks (half a second) has arrived somewhere");
        }

        // Only monsters looking at players are judged. A creature that cannot sense the
        // player may still do so when it is above them in level (SensesFurther). A creature
        // that can sense them is held to Allows.
        [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.CanSenseTarget), new Type[] { typeof(Character) })]
        [HarmonyPostfix]
        static void BaseAI_CanSenseTarget(BaseAI __instance, Character target, ref bool __result)
        {
            // Only monster AI judging a player is touched; animals, tamed creatures and non-player
            // targets keep the game's own answer.
            if (!(target is Player p) || !(__instance is MonsterAI)) return;
            Character self = AiCharacter(__instance);
            if (self == null || self.IsTamed()) return;

            // A creature that could not sense the player by its own ranges gets a second look at
            // widened ranges, and that answer is returned without going through Allows.
            if (!__result)
            {
                __result = SensesFurther(__instance, self, p);
                return;
            }

            string _;
            __result = Allows(self, __instance, p, out _);
        }

        static bool SensesFurther(BaseAI ai, Character self, Player p)
        {
            // _growing stops the inner CanSenseTarget call below from widening again. Bosses and
            // test mode never reach further.
            if (_growing || self.IsBoss() || TestOpen) return false;
            // LevelGap is player minus creature, so its negation is how many levels the creature
            // is above the player.
            float factor = Leveling.AggroFactor(-LevelGap(self, p));
            // A factor of 1 or less means no wider reach, so the first answer stands.
            if (factor <= 1f) return false;

            // The widened ranges are written into the AI itself; the finally block restores the
            // saved values even if the call throws, so the widening lasts for this one check only.
            float view = ai.m_viewRange, hear = ai.m_hearRange;
            _growing = true;
            try
            {
                ai.m_viewRange = view * factor;
                ai.m_hearRange = hear * factor;
                return ai.CanSenseTarget(p);
            }
            finally
            {
                ai.m_viewRange = view;
                ai.m_hearRange = hear;
                _growing = false;
            }
        }

        // The share of its usual range from which a creature this many levels above the
        // player senses them: more than 1 above, RangeFactor below.
        public static float SenseFactor(int creatureAbove)
        {
            // Above us, not below: a level 40 around a level 20 reaches further.
            return creatureAbove > 0 ? Leveling.AggroFactor(creatureAbove) : RangeFactor(-creatureAbove);
        }

        /// <summary>Returns whether this creature may engage this player. If not, gives the
        /// reason: boss fight, arrival, calm, grey or range.
        ///
        /// The threat table comes first: a player this creature is already fighting always
        /// counts.</summary>
        public static bool Allows(Character self, BaseAI ai, Player p, out string why)
        {
            why = null;
            Threat.Table table = Threat.Of(self);
            // Checked before everything else, so neither arrival grace nor level can make a
            // creature drop a player it is already fighting.
            if (table != null && table.Values.ContainsKey(p)) return true;
            // A boss fight is between the boss and the players in it.
            if (BossArena.Bystander(self)) { why = "boss fight"; return false; }
            // TestOpen comes after the boss fight check, so bystanders still stay out of it in
            // test mode.
            if (TestOpen) return true;
            if (Protected(p) > 0f) { why = "arrival"; return false; }
            if (CreatureAI.Calm(self)) { why = "calm"; return false; }
            // Bosses skip the grey and range rules but still honour arrival and calm.
            if (self.IsBoss()) return true;

            int gap = LevelGap(self, p);
            int grey = GreyLevelGap?.Value ?? 8;
            // With the default 8, a player 8 or more levels above the creature is never engaged
            // first; 0 or less turns this off.
            if (grey > 0 && gap >= grey) { why = "grey"; return false; }

            float factor = RangeFactor(gap);
            if (factor >= 1f) return true;

            // Only the view range is scaled, with 8 m as its least base. Example with the
            // defaults: 7 levels above gives 0.65, so a 30 m view range becomes 19.5 m and a 5 m
            // one 5.2 m.
            float view = Mathf.Max(ai.m_viewRange, 8f) * factor;
            if (Vector3.Distance(self.transform.position, p.transform.position) <= view) return true;
            why = "range";
            return false;
        }

        public static int LevelGap(Character self, Player p)
        {
            int pl = PlayerLevel(p);
            // A level of 0 or less is read as unknown and treated as an even match.
            return pl <= 0 ? 0 : pl - MobLevels.EffectiveLevel(self);
        }

        public static float RangeFactor(int gap)
        {
            if (gap <= 0) return 1f;
            // The floor is clamped to 0..1 and a negative per-level value counts as 0, so the
            // result stays between the floor and 1. Example: 4 levels above at 0.05 gives 0.8; 12
            // levels above gives 0.4, raised to the 0.5 floor.
            return Mathf.Max(Mathf.Clamp01(AggroRangeFloor?.Value ?? 0.5f),
                             1f - gap * Mathf.Max(0f, AggroRangePerLevel?.Value ?? 0.05f));
        }

        /// <summary>The player's level. For the local player it comes from their own record.
        /// For anyone else it comes from the server's record for the body's owner, or by
        /// name when the owner is unknown. The result is cached for five seconds.</summary>
        public static int PlayerLevel(Player p)
        {
            // Read fresh every time; the cache below holds other players only.
            if (p == Player.m_localPlayer) return ProgressionData.Get(p).Level;

            ZDOID id = p.GetZDOID();
            float now = Time.time;
            Known known;
            if (Levels.TryGetValue(id, out known) && now - known.At < 5f) return known.Level;
            ZNetView view = p.GetComponent<ZNetView>();
            // An owner of 0 is used when the body has no valid view; when no character is found
            // for the owner, the player's name is looked up instead.
            int level = ReputationServer.LevelOf(CharacterServer.CharacterOf(
                view != null && view.IsValid() ? view.GetZDO().GetOwner() : 0L)
                ?? p.GetPlayerName());
            // Departed players are never removed one by one, so past 500 entries the whole cache
            // is dropped and refilled.
            if (Levels.Count > 500) Levels.Clear(); // players leaving are not tracked here
            Levels[id] = new Known { Level = level, At = now };
            return level;
        }

        sealed class Known
        {
            public int Level;
            public float At;
        }
        static readonly Dictionary<ZDOID, Known> Levels = new Dictionary<ZDOID, Known>();

        // Server's view of arrival protection, keyed by the player's character ZDO. Set by
        // the grants below and by RPC when peers ask.
        internal static readonly Dictionary<ZDOID, float> Until = new Dictionary<ZDOID, float>();
        /// <summary>
        /// When each body was last granted a requested grace period. It is written only on a grant,
        /// so a refused request does not start the minute.
        /// </summary>
        static readonly Dictionary<ZDOID, float> LastAsked = new Dictionary<ZDOID, float>();
        /// <summary>
        /// Keyed by peer UID: each peer's body and position at the previous look, used to spot new
        /// bodies and jumps.
        /// </summary>
        static readonly Dictionary<long, Seen> Peers = new Dictionary<long, Seen>();
        sealed class Seen
        {
            public ZDOID Character;
            public Vector3 Pos;
        }

        public static bool AnyProtected => Until.Count > 0;

        public static float Protected(Player p)
        {
            if (Until.Count == 0 || p == null) return 0f;
            float t;
            if (!Until.TryGetValue(p.GetZDOID(), out t)) return 0f;
            // An expired entry reads as 0 here even before Tick removes it.
            return Mathf.Max(0f, t - Time.time);
        }

        public static void Grant(ZDOID player, long peer, string why)
        {
            float secs = ArrivalSeconds?.Value ?? 5f;
            // ArrivalSeconds of 0 or less turns the grace period off; a body with no id gets
            // nothing.
            if (secs <= 0f || player.IsNone()) return;
            Until[player] = Time.time + secs;
            Note($"protect {player} {why}");
            // A peer of 0 or this machine's own UID means the host's player, whose countdown is
            // set directly instead of by RPC.
            if (ZRoutedRpc.instance != null && peer != 0L && peer != ZNet.GetUID())
                // The server ends the grace period, but the client's own clock draws the
                // countdown - so it is told how long.
                ZRoutedRpc.instance.InvokeRoutedRPC(peer, NoticeRpc, new object[] { secs });
            else if (Player.m_localPlayer != null && Player.m_localPlayer.GetZDOID() == player)
                // The host's own player.
                _localUntil = Time.time + secs;
        }

        public static void End(ZDOID player, string why)
        {
            if (Until.Remove(player)) Note($"end {player} {why}");
        }

        static void Note(string s)
        {
            Log.Add($"{Time.time:0.0} {s}");
            // Only the latest 60 notes are kept.
            if (Log.Count > 60) Log.RemoveAt(0);
        }
        public static readonly List<string> Log = new List<string>();

        static float _nextLook;
        static ZRoutedRpc _registeredOn;

        /// <summary>Called every frame. It registers the RPCs with each new session. On the
        /// server, it checks every half second for players who have arrived somewhere: a login,
        /// a new body, or a jump further than ArrivalJump. It also drops expired grace
        /// periods.</summary>
        public static void Tick()
        {
            // With no session, all server state is dropped so the next session starts fresh and
            // registers the RPCs again.
            if (ZNet.instance == null)
            {
                Until.Clear();
                Peers.Clear();
                Levels.Clear();
                _registeredOn = null;
                return;
            }

            // A new session brings a new ZRoutedRpc: register with it again.
            if (ZRoutedRpc.instance != null && _registeredOn != ZRoutedRpc.instance)
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register(ArriveRpc, new System.Action<long>(RPC_Arrived));
                _registeredOn.Register(EndRpc, new System.Action<long>(RPC_End));
                _registeredOn.Register<float>(NoticeRpc, (long sender, float secs) => { _localUntil = Time.time + secs; });
            }

            // Only the server looks for arrivals; clients just keep their RPCs registered.
            if (!ZNet.instance.IsServer()) return;
            float now = Time.time;
            if (now < _nextLook) return;
            // Looks happen every half second, so the default ArrivalJump of 40 m means moving
            // faster than 80 m/s.
            _nextLook = now + 0.5f;

            if (Until.Count > 0)
                foreach (ZDOID id in new List<ZDOID>(Until.Keys))
                    if (Until[id] < now) Until.Remove(id);

            float jump = ArrivalJump?.Value ?? 40f;
            HashSet<long> alive = new HashSet<long>();

            foreach (ZNetPeer id in ZNet.instance.GetPeers())
            {
                // A peer skipped here is not counted alive, so its entry is dropped below and its
                // next ready look counts as a new login.
                if (!id.IsReady() || id.m_characterID.IsNone()) continue;
                alive.Add(id.m_uid);

                // Where the body is when this machine has it; otherwise the position the
                // peer last reported.
                GameObject go = ZNetScene.instance?.FindInstance(id.m_characterID);
                Vector3 pos = go != null ? go.transform.position : id.GetRefPos();

                Seen prev;
                if (!Peers.TryGetValue(id.m_uid, out prev))
                {
                    // The first look at a peer counts as a login.
                    Peers[id.m_uid] = new Seen { Character = id.m_characterID, Pos = pos };
                    Grant(id.m_characterID, id.m_uid, "login");
                    continue;
                }
                if (prev.Character != id.m_characterID) Grant(id.m_characterID, id.m_uid, "new body"); // respawn under the same name
                else if (Vector3.Distance(prev.Pos, pos) > jump) Grant(id.m_characterID, id.m_uid, "jump"); // did not pass through where we looked
                // Stored even after a grant, so the next jump is measured from here.
                prev.Character = id.m_characterID;
                prev.Pos = pos;
            }

            // Entries for peers not seen in this look are dropped.
            if (Peers.Count > alive.Count)
                foreach (long id in new List<long>(Peers.Keys))
                    if (!alive.Contains(id)) Peers.Remove(id);
        }

        static void RPC_Arrived(long sender)
        {
            if (!ZNet.instance.IsServer()) return;
            ZDOID body = BodyOf(sender);
            if (body.IsNone()) return;

            float now = Time.time;
            float asked;
            // At most one granted request per body each 60 seconds.
            if (LastAsked.TryGetValue(body, out asked) && now - asked < 60f) return;

            // A player some creature is already fighting gets no grace period.
            GameObject obj = ZNetScene.instance?.FindInstance(body);
            Character ch = obj != null ? obj.GetComponent<Character>() : null;
            // Searches every threat table; a player on any of them is refused without using up the
            // minute.
            if (ch != null)
                foreach (KeyValuePair<Character, Threat.Table> t in Threat.All())
                    if (t.Value.Values.ContainsKey(ch)) return;

            LastAsked[body] = now;
            Grant(body, sender, "landed");
        }
        // client to server

        static void RPC_End(long sender)
        {
            ZDOID body = BodyOf(sender);
            if (!body.IsNone()) End(body, "acted");
        }

        static ZDOID BodyOf(long sender)
        {
            // The host's own requests carry its own UID, which has no peer entry.
            if (sender == ZNet.GetUID())
                return Player.m_localPlayer != null ? Player.m_localPlayer.GetZDOID() : ZDOID.None;
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            return peer != null ? peer.m_characterID : ZDOID.None;
        }

        // ── the client's half ───────────────────────────────────────────────────

        /// <summary>The grace period this client is under.</summary>
        public static float LocalLeft => Mathf.Max(0f, _localUntil - Time.time);

        // Kept on this client's own clock: the server sends a duration, not a time, because
        // Time.time differs from one machine to the next.
        static float _localUntil;

        public static void RequestArrival()
        {
            if (ZRoutedRpc.instance == null || ZNet.instance == null) return;
            // The host is the server, so it handles its own request directly.
            if (ZNet.instance.IsServer()) { RPC_Arrived(ZNet.GetUID()); return; }
            ZNetPeer s = ZNet.instance.GetServerPeer();
            if (s != null) ZRoutedRpc.instance.InvokeRoutedRPC(s.m_uid, ArriveRpc);
        }

        public static void Acted()
        {
            // Only sent while this client shows a grace period; clearing it first means later
            // actions send nothing more.
            if (_localUntil <= Time.time || ZRoutedRpc.instance == null || ZNet.instance == null) return;
            _localUntil = 0f;
            if (ZNet.instance.IsServer()) { RPC_End(ZNet.GetUID()); return; }
            ZNetPeer s = ZNet.instance.GetServerPeer();
            if (s != null) ZRoutedRpc.instance.InvokeRoutedRPC(s.m_uid, EndRpc);
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        [HarmonyPostfix]
        static void Humanoid_StartAttack(Humanoid __instance, bool __result)
        {
            // Only an attack that actually started ends the grace period.
            if (__result && __instance == Player.m_localPlayer) Acted();
        }

        [HarmonyPatch(typeof(global::ValheimMMO.Classes.AbilityRunner), nameof(global::ValheimMMO.Classes.AbilityRunner.TryUse))]
        [HarmonyPrefix]
        static void AbilityRunner_TryUse(Player player)
        {
            // A prefix, so trying an ability ends the grace period whether or not it goes off.
            if (player == Player.m_localPlayer) Acted();
        }

        /// <summary>Opening a container or picking something up counts as acting.</summary>
        [HarmonyPatch(typeof(Player), "Interact")]
        [HarmonyPrefix]
        static void Player_Interact(Player __instance, GameObject go)
        {
            if (__instance != Player.m_localPlayer || go == null) return;
            // Other interactions leave the grace period running.
            if (go.GetComponentInParent<Container>() != null
                || go.GetComponentInParent<ItemDrop>() != null
                || go.GetComponentInParent<Pickable>() != null) Acted();
        }
    }
}
