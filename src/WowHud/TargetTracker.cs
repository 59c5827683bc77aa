using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Party;

// Valheim has no unit frame and no target selection. This keeps the target for the target frame:
// one chosen with a key (yourself, a party member, a friendly player, the next enemy in front, or
// whatever is under the crosshair), else the nearest alerted hostile close by. The last creature
// we hurt is shown for a while when nothing else is; Esc clears a choice.
namespace ValheimMMO.WowHud
{
    public static class TargetTracker
    {
        public const float KeepRange = 100f;
        // Hostiles are dropped from the selection beyond this distance; players and tamed
        // creatures only beyond KeepRange.
        public const float EnemyKeepRange = 50f;
        public const float AcquireRange = 30f;
        public const float ClearedMemory = 10f;
        public const float AfterYouRange = 8f;
        public const float FriendRange = 40f;
        /// <summary>
        /// Raw selection. Read it through Selected so that a dead or distant pick is dropped first.
        /// </summary>
        private static Character _selected;
        /// <summary>
        /// Last creature we hit, and the time of the hit. Auto shows it for 12 s.
        /// </summary>
        private static Character _last;
        private static float _lastTime;
        /// <summary>
        /// Last target cleared by Clear or Escape. Acquire skips it until ClearedMemory seconds
        /// have passed since _clearedAt.
        /// </summary>
        private static Character _cleared;
        private static float _nextAcquire;
        public const float EnemyRange = 40f;
        public static ConfigEntry<string> SelfKey;   // target yourself: F1
        public static ConfigEntry<string> FriendKey;   // the nearest friendly player
        public static ConfigEntry<string> EnemyKey;    // the nearest hostile in front of you
        public static ConfigEntry<string> AimedKey;    // whatever is under your crosshair
        /// <summary>
        /// Reads Player's private hovered-creature field directly.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, Character> Hovering =
            AccessTools.FieldRefAccess<Player, Character>("m_hoveringCreature");
        // Party members 1-4; in a raid, your group.
        public static readonly ConfigEntry<string>[] PartyKeys = new ConfigEntry<string>[4];
        // Reach of the crosshair pick.
        public const float AimRange = 60f;
        // Look tolerance (degrees) for the crosshair pick.
        public const float AimAngle = 5f;
        private static int _aimMask;   // world geometry that blocks the line of sight
        /// <summary>
        /// Reused for every crosshair pick to avoid allocating a list each call.
        /// </summary>
        private static readonly List<Character> AimNear = new List<Character>();
        /// <summary>
        /// Reused by Acquire, which Tick calls up to four times a second.
        /// </summary>
        private static readonly List<Character> Near = new List<Character>();
        public static void Bind(ConfigFile config)
        {
            SelfKey = config.Bind("Keys", "TargetSelf", "F1",
                "Target yourself (for heals and buffs), e.g. F1 or Alt+1; empty = none");
            FriendKey = config.Bind("Keys", "TargetFriendly", "F7",
                "Target the nearest friendly player; press again for the next one");
            EnemyKey = config.Bind("Keys", "TargetNextEnemy", "R",
                "Target the nearest hostile creature in front of you (within 40 m); press again for " +
                "the next one further out. R is free: Valheim's Hide has no key in the mod (hold the " +
                "weapon swap key)");
            AimedKey = config.Bind("Keys", "TargetAimed", "Alt+R",
                "Target the creature or player under your crosshair (within 60 m)");
            string[] defaults = { "F2", "F3", "F4", "F6" };
            // defaults must have as many entries as PartyKeys, or indexing throws.
            for (int i = 0; i < PartyKeys.Length; i++)
                PartyKeys[i] = config.Bind("Keys", "TargetParty" + (i + 1), defaults[i],
                    $"Target party member {i + 1} (the party frames from the top; your group in a raid)");
        }
        /// <summary>The chosen target while it lasts: a dead creature is forgotten, and so is a
        /// target that went out of range (or when there is no local player).</summary>
        public static Character Selected
        {
            get
            {
                // Unity's null test counts a destroyed character as null too.
                if (_selected == null) return null;
                Player me = Player.m_localPlayer;
                float keep = _selected is Player || _selected.IsTamed() ? KeepRange : EnemyKeepRange;
                // A dead player stays selected. Only creatures are dropped on death, while players
                // are dropped only by distance.
                if (me == null ||
                    (!_selected.IsPlayer() && _selected.IsDead()) ||
                    UnityEngine.Vector3.Distance(_selected.transform.position, me.transform.position) > keep)
                    _selected = null;
                return _selected;
            }
        }
        public static void Select(Character c) { _selected = c; }
        public static void Clear()
        {
            if (_selected != null)
            {
                // Remembered so Tick's auto-acquire does not pick the same creature straight back
                // up.
                _cleared = _selected;
                _clearedAt = UnityEngine.Time.time;
            }
            _selected = null;
        }
        // A creature we hit is remembered, and becomes the target when nothing is chosen.
        public static void OnLocalHit(Character victim)
        {
            // Players are never remembered as the last hit, so Auto never shows one this way.
            if (victim == null || victim.IsPlayer()) return;
            _last = victim;
            _lastTime = UnityEngine.Time.time;
            // Only fills an empty slot. A chosen target is never replaced by a hit.
            if (Selected == null && !victim.IsDead())
                _selected = victim;
        }
        public static Character Hovered(Player p)
            => p != null ? Hovering(p) : null;
        /// <summary>Your choice if you made one, otherwise the hovered creature or the one you
        /// recently hit.</summary>
        public static Character Current(Player p) => Selected ?? Auto(p);
        /// <summary>The hostile a target spell fires at: the selected one if it is hostile, else
        /// the one being shown, else the nearest hostile in front within 30 m.</summary>
        public static Character Enemy(Player p)
        {
            // Read once, because the getter can clear the selection as a side effect.
            Character selected = Selected;
            if (selected != null &&
                ValheimMMO.Classes.Combat.Hostile(p, selected))
                return selected;   // the selected enemy wins
            Character shown = Auto(p);
            if (shown != null && ValheimMMO.Classes.Combat.Hostile(p, shown))
                return shown;
            // Nothing shown is hostile, so take the nearest hostile roughly in front. Roaming ones
            // count too, not only alerted ones.
            return Acquire(p, false, forSpell: true);
        }
        /// <summary>Hostile creatures in front of you, nearest first; within 2 m whatever the
        /// direction.</summary>
        public static List<Character> EnemiesInFront(Player p, float range)
        {
            var near = new List<Character>();
            Character.GetCharactersInRange(p.transform.position, range, near);
            var forward = ((Character)p).GetLookDir();
            // Flattened so looking up or down does not change which side counts as in front.
            forward.y = 0;
            return near.Where(c =>
                {
                    if (!ValheimMMO.Classes.Combat.Hostile(p, c) || c is Player) return false;
                    Vector3 to = c.transform.position - p.transform.position;
                    to.y = 0;
                    // sqrMagnitude < 4 means within 2 m, since 2 squared is 4.
                    return to.sqrMagnitude < 4f || Vector3.Angle(forward, to) <= 90f;
                })
                .OrderBy(c => Vector3.Distance(c.transform.position, p.transform.position)).ToList();
        }
        /// <summary>Targets the next hostile in front of you, nearest first.</summary>
        public static string CycleEnemy()
        {
            Player me = Player.m_localPlayer;
            if (me == null) return "Not in game";
            var list = EnemiesInFront(me, EnemyRange);   // in front, and within 2 m whatever the direction
            if (list.Count == 0) return "No enemy in front of you";
            // Selection not in the list gives -1, so the next pick is index 0, the nearest. The
            // last entry wraps to 0 as well.
            int i = list.IndexOf(Selected);
            Select(list[(i + 1) % list.Count]);
            return null;
        }
        /// <summary>Selects whatever is under the crosshair: the hovered character, else the
        /// one picked along the camera ray.</summary>
        public static string TargetAimed()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return "Not in game";
            // A dead or missing hovered character falls back to the crosshair pick.
            Character c = Hovering(p);
            // Hovering yourself also falls back to the ray pick.
            if (c == null || c == p ||
                c.IsDead()) c = AimedAt(p);
            if (c == null) return "Nothing under your crosshair";
            Select(c);
            return null;
        }
        /// <summary>The living character nearest along the camera ray within AimRange, inside
        /// the look cone (AimAngle, or close to the line by its radius), with nothing but a
        /// character blocking the line of sight.</summary>
        private static Character AimedAt(Player p)
        {
            Camera cam = GameCamera.instance != null
                ? GameCamera.instance.GetComponent<Camera>() : null;
            if (cam == null) return null;
            // Mask is computed on first use and cached.
            if (_aimMask == 0)
                _aimMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
            Vector3 o = cam.transform.position, d = cam.transform.forward;
            AimNear.Clear();
            Character.GetCharactersInRange(p.transform.position, AimRange, AimNear);
            Character best = null;
            float bestProgress = float.MaxValue;
            foreach (var t in AimNear)
            {
                if (t == null || t == p ||
                    t.IsDead())
                    continue;
                Vector3 to = t.GetCenterPoint() - o;
                // Distance along the view ray. Targets behind the camera are skipped.
                float progress = Vector3.Dot(to, d);
                if (progress <= 0f) continue;
                float angle = Vector3.Angle(d, to);
                // d is a unit vector, so this is the perpendicular distance from the ray. At 20 m
                // ahead and 1.5 m off, the angle is about 4.3°, inside the cone. At 5 m it is
                // about 16.7°, kept only if 1.5 ≤ 1 + radius.
                float off = Vector3.Cross(d, to).magnitude;   // centreline offset
                if (angle > AimAngle && off > 1f + t.GetRadius())
                    continue;   // outside the cone
                // Only a nearer candidate can win, so farther ones skip the linecast.
                if (progress >= bestProgress) continue;   // can only improve the pick
                // Line of sight is tested from the camera, not the player.
                Vector3 from = o;
                if (Physics.Linecast(from, t.GetCenterPoint(), out var hit, _aimMask,
                        QueryTriggerInteraction.Ignore))
                {
                    // A hit on any character's collider counts as visible. Only world geometry
                    // blocks the pick.
                    if (hit.collider.GetComponentInParent<Character>() != null) { best = t; bestProgress = progress; }
                }
                else { best = t; bestProgress = progress; }   // unobstructed
            }
            return best;
        }
        /// <summary>The selected player, if it is you or a friendly player.</summary>
        public static Player Friend(Player p)
        {
            var f = Selected as Player;
            // Null only for another player who is not friendly. Yourself is always returned.
            return f != null && f != p &&
                !ValheimMMO.Classes.Combat.Friendly(p, f) ? null : f;
        }
        /// <summary>Friendly frame semantics: yourself, a friendly player, or a tamed
        /// creature.</summary>
        public static bool IsFriendly(Player p, Character c)
        {
            if (c == p) return true;
            Player pl = c as Player;
            // Non-players count as friendly only when tamed.
            return pl == null ? c != null && c.IsTamed()
                              : ValheimMMO.Classes.Combat.Friendly(p, pl);
        }
        private static Character Auto(Player p)
        {
            Character h = Hovering(p);   // only show it while it is alive
            // Hovered players are never shown automatically.
            if (h != null && !h.IsPlayer() && !h.IsDead()) return h;
            // The creature we hurt, for a while after the hit and only while it is near.
            return _last != null && !_last.IsDead() && UnityEngine.Time.time - _lastTime < 12f &&
                Vector3.Distance(_last.transform.position, p.transform.position) < EnemyKeepRange ? _last : null;
        }
        /// <summary>Fills an empty (or self) target with a nearby hostile, and handles the
        /// target keys.</summary>
        public static void Tick()
        {
            Player me = Player.m_localPlayer;
            // Without a local player the selection is cleared outright.
            if (me == null) { _selected = null; return; }
            // At most one acquire every 0.25 s.
            if (UnityEngine.Time.time >= _nextAcquire)       // Physics query, cheap to throttle
            {
                _nextAcquire = UnityEngine.Time.time + 0.25f;
                // Reading the getter drops a dead or distant pick before the empty check below.
                Character s = Selected;   // drops a dead pick
                if (!me.IsDead())
              {
                    // An empty slot takes any suitable hostile. A self target is replaced only by
                    // an alerted one.
                    if (_selected == null || _selected == me)
                    {
                        Character c = Acquire(me, _selected == me);
                        if (c != null) _selected = c;
                    }
                }
            }
            // Auto-acquire above runs even while input is blocked. Only the keys wait.
            if (!Classes.AbilityRunner.CanTakeInput()) return;
            // Each key is tested on its own. Several pressed in one frame all run, and the last
            // one wins.
            if (Pressed(SelfKey)) Say(me, TargetSelf());
            if (Pressed(FriendKey)) Say(me, CycleFriendly());
            if (Pressed(EnemyKey)) Say(me, CycleEnemy());
            if (Pressed(AimedKey)) Say(me, TargetAimed());
            for (int i = 0; i < PartyKeys.Length; i++)
                if (Pressed(PartyKeys[i])) Say(me, TargetParty(i + 1));
        }
        public static Character Acquire(Player p) => Acquire(p, false, false);
        /// <param name="forSpell">Spell pick: only candidates roughly ahead count.</param>
        public static Character Acquire(Player p, bool alertedOnly, bool forSpell = false)
        {
            Near.Clear();
            Character.GetCharactersInRange(p.transform.position, AcquireRange, Near);
            // Spells use body facing. The selection keys use the look direction.
            Vector3 look = forSpell ? p.transform.forward : p.GetLookDir();
            look.y = 0;
            Character best = null;
            float bestDist = float.MaxValue;
            foreach (var c in Near)
            {
                if (c == null || c == p ||
                    c is Player || c.IsDead())
                    continue;
                var ai = c.GetBaseAI() as MonsterAI;
                if (ai == null) continue;   // only creatures with a MonsterAI
                // Only things that can actually hurt you; alerted ones first, nearest wins
                // either way.
                if (!ValheimMMO.Classes.Combat.Hostile(p, c)) continue;
                if (c == _cleared && UnityEngine.Time.time - _clearedAt < ClearedMemory) continue;
                var to = c.transform.position - p.transform.position;
                to.y = 0;
                // Alerted, chasing you, or within 8 m.
                bool alerted = ai.IsAlerted() || ai.GetTargetCreature() == p || to.magnitude <= 8f;
                bool ahead = to.sqrMagnitude < 4f || Vector3.Angle(look, to) <= 90f;
                if (forSpell && !ahead) continue;   // a spell: in front, or very close
                // A non-alerted creature passes only if it is ahead and alertedOnly is false.
                if (!alerted && !(ahead && !alertedOnly)) continue;   // a roaming one only when ahead and not alert-only
                // The -1000 makes any alerted creature beat any roaming one within AcquireRange.
                // An alerted one at 25 m scores -975, a roaming one at 3 m scores 3.
                float score = to.magnitude - (alerted ? 1000f : 0f);
                if (score < bestDist) { best = c; bestDist = score; }
            }
            return best;
        }
        private static bool Pressed(ConfigEntry<string> key)
            => key != null && ActionBar.KeyBind.Parse(key.Value).Down();
        private static void Say(Player p, string error)
        {
            if (error != null)
                p.Message(MessageHud.MessageType.TopLeft, error);
        }
        public static string TargetSelf()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return "Not in game";
            Select(p);
            return null;
        }
        public static string TargetParty(int n)
        {
            // Numbering skips yourself and members outside your group, in PartyManager.Members
            // order.
            var members = PartyManager.Members.Where(m => !PartyManager.Self(m) && PartyManager.InMyGroup(m)).ToList();
            if (n < 1 || n > members.Count)
                return PartyManager.InParty ? $"No party member {n}" : "You are not in a party";
            return TargetMember(members[n - 1]);
        }
        public static string TargetMember(PartyMember m)
        {
            if (m == null) return "No such member";
            if (PartyManager.Self(m)) return TargetSelf();
            if (m.Simulated) return PartyManager.DisplayName(m) + " is simulated (no character to target)";
            // Only loaded players are found, so one beyond load distance reads as too far.
            var pl = PlayerOf(m.PeerId);
            if (pl == null) return m.Name + " is too far away";
            Select(pl);
            return null;
        }
        /// <summary>Another friendly player, the nearest one first: a re-press moves on to
        /// whoever is next.</summary>
        public static string CycleFriendly()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return "Not in game";
            var near = new List<Player>();
            // Searches within EnemyRange (40 m).
            Player.GetPlayersInRange(p.transform.position, EnemyRange, near);
            var list = near.Where(x => x != p &&
                    ValheimMMO.Classes.Combat.Friendly(p, x))
                .OrderBy(x => Vector3.Distance(x.transform.position, p.transform.position)).ToList();
            if (list.Count == 0) return "No friendly player nearby";
            int i = list.IndexOf(Selected as Player);
            Select(list[(i + 1) % list.Count]);
            return null;
        }
        /// <summary>A loaded player by name.</summary>
        public static string TargetName(string name)
        {
            if (Player.m_localPlayer == null) return "Not in game";
            // Case-insensitive. With duplicate names the first loaded match wins.
            var pl = Player.GetAllPlayers().FirstOrDefault(x =>
                string.Equals(x.GetPlayerName(), name, StringComparison.OrdinalIgnoreCase));
            if (pl == null) return "No player '" + name + "' nearby";
            Select(pl);
            return null;
        }
        public static Player PlayerOf(long peer)
        {
            foreach (var pl in Player.GetAllPlayers())
                if (PeerOf(pl) == peer) return pl;
            return null;
        }
        /// <summary>A player's peer id: ours from the party manager, everyone else's from the
        /// owner of their ZDO.</summary>
        public static long PeerOf(Player pl)
        {
            // The local player's peer comes from the party manager, not from its ZDO.
            if (pl == Player.m_localPlayer) return PartyManager.MyPeer;
            var nv = pl != null ? pl.GetComponent<ZNetView>() : null;
            // Without a valid ZNetView the peer is 0.
            return nv != null && nv.IsValid()
                ? nv.GetZDO().GetOwner() : 0L;
        }
#region Escape
        // Escape releases the chosen target; one frame's press is acted on once.
        private static int _escFrame = -1;
        // What was cleared is not picked up again automatically for ClearedMemory seconds.
        private static float _clearedAt = -100f;
        /// <summary>True if Escape was used this frame to clear the chosen target.</summary>
        internal static bool EscUsedThisFrame()
        {
            // Later callers in the same frame also see true, so one press is handled once but
            // reported to all.
            if (_escFrame == UnityEngine.Time.frameCount) return true;
            // Returns false when nothing is selected, so Escape keeps its normal use.
            if (_selected == null ||
                !ZInput.GetKeyDown(KeyCode.Escape, false) ||
                !ValheimMMO.Classes.AbilityRunner.CanTakeInput())
                return false;
            _cleared = _selected;
            _clearedAt = UnityEngine.Time.time;
            _selected = null;
            _escFrame = UnityEngine.Time.frameCount;
            return true;
        }
#endregion
    }
}
