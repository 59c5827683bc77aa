/*
 * Tracks non-player creatures that carry affixes or a rank, and applies those affixes on the
 * client that owns each creature. Character_Awake adds creatures to Tracked. Tick must be called
 * repeatedly: each call runs any delayed actions that are due, and every 0.25 s it runs Run for
 * each owned creature, which rereads the affix string and drives shields, frenzy and summons.
 * Harmony patches on damage, death, movement and animation apply the rest. Clients see state
 * through ZDO keys (AffixShield, and AffixState bit 1 for frenzy and bit 2 for summon used) and
 * through FxRpc packages. Delayed summons and explosions sit in Scheduled, which is emptied when
 * affixes switch off or there is no network, so those effects are then lost.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Dungeons;
using ValheimMMO.Humans;

namespace ValheimMMO.World
{
    /// <summary>
    /// The server's half of rare monster affixes + boss mechanics. Everything the client
    /// SHOWS comes from ZDO fields; this is where the things that set a boss apart from a
    /// champion actually happen: shields that raise and break in real damage, frenzies, a
    /// summon howl with a visible wind-up, and a volatile death with a long breath (routed
    /// all-player AoE). Owner-gated: the owner's client simulates the creature.
    /// </summary>
    [HarmonyPatch]
    public static class AffixServer
    {
        /// <summary>
        /// Every Fx package goes out under this routed RPC name. A receiver must read kind,
        /// position, radius and seconds in that order.
        /// </summary>
        public const string FxRpc = "ValheimMMO_AffixFx";
        /// <summary>
        /// Seconds between the throttled passes over tracked creatures. Scheduled actions are
        /// checked on every call instead.
        /// </summary>
        public const float TickEvery = 0.25f;
        /// <summary>
        /// Radius in metres for the text announcements. This is separate from the fixed 80 m reach
        /// of Fx.
        /// </summary>
        public const float AnnounceRange = 40f;

        /// <summary>
        /// Per-creature simulation state that exists only in this process. Anything other clients
        /// need is written to the creature's ZDO.
        /// </summary>
        private class Live
        {
            public Character C;
            /// <summary>
            /// The last affix string read from the ZDO. It starts as null, so the first Refresh
            /// always parses, even an empty string.
            /// </summary>
            public string Raw;
            /// <summary>
            /// Whether the frenzy multipliers are applied right now. Run compares it with the
            /// health check so SetFrenzy only fires on a change.
            /// </summary>
            public bool Frenzy;
            public AffixDef[] Affixes = new AffixDef[0];
            /// <summary>
            /// A value of -1 means the shield clock has not started yet. Engagement in Run or the
            /// first hit in Character_RPC_Damage sets it.
            /// </summary>
            public float NextShield = -1f;   // wait until this time; float.MaxValue = raised, waiting for the ward to empty
            public float MoveSpeed = 1f;     // frenzy multipliers; 1 while calm
            public float AnimSpeed = 1f;
        }

        /// <summary>
        /// Keyed by the creature. The prune loops test for null because a destroyed Unity object
        /// compares equal to null.
        /// </summary>
        private static readonly Dictionary<Character, Live> Tracked = new Dictionary<Character, Live>();
        /// <summary>
        /// Pairs of due time and action, kept in no order. Tick scans the whole list on every call.
        /// </summary>
        private static readonly List<KeyValuePair<float, System.Action>> Scheduled = new List<KeyValuePair<float, System.Action>>();
        private static float _nextTick;
        public static int TrackedCount { get { return Tracked.Count; } }

        /// <summary>Nothing is tracked or affixes are switched off; cheap enough to early-out
        /// of every per-frame and per-hit hook.</summary>
        private static bool Idle { get { return Tracked.Count == 0 || !WorldSwitches.AffixesOn; } }

        /// <summary>
        /// The 40 newest notes, each stamped with game time, kept for diagnostics.
        /// </summary>
        public static readonly List<string> Log = new List<string>();
        private static void Note(string line)
        {
            Log.Add(UnityEngine.Time.time.ToString("0.0") + " " + line);
            // When the log goes over 40 entries, the oldest is dropped.
            if (Log.Count > 40) Log.RemoveAt(0);
        }

        /// <summary>Flag a non-player creature for affix simulation.</summary>
        public static void Track(Character c)
        {
            // Players, nulls and creatures already tracked are ignored, so an existing Live entry
            // is never reset.
            if (c != null && !c.IsPlayer() && !Tracked.ContainsKey(c)) Tracked[c] = new Live { C = c };
        }

        /// <summary>Run something on the server's next ticks without parking a per-frame
        /// component on a scene object.</summary>
        public static void After(float seconds, System.Action run)
        {
            // The due time uses Time.time. The action only runs through Tick while affixes are on,
            // and it is thrown away if they switch off first.
            Scheduled.Add(new KeyValuePair<float, System.Action>(UnityEngine.Time.time + seconds, run));
        }

        public static void Tick()
        {
            if (ZNet.instance == null)
            {
                // With no network session there is nothing to simulate, so all tracked and pending
                // state is discarded.
                Tracked.Clear();
                Scheduled.Clear();
                return;
            }
            // Switched off: drop pending events and only prune dead creatures.
            if (!WorldSwitches.AffixesOn)
            {
                Scheduled.Clear();
                if (UnityEngine.Time.time >= _nextTick)
                {
                    _nextTick = UnityEngine.Time.time + TickEvery;
                    // The keys are copied to a list because removing from a Dictionary while
                    // enumerating it throws.
                    foreach (var live in Tracked.Keys.ToList())
                        if (live == null || live.IsDead()) Tracked.Remove(live);
                }
                return;
            }
            // Delayed events run every frame, before the throttled tick.
            for (int i = Scheduled.Count - 1; i >= 0; i--)
            {
                // The loop runs backwards so RemoveAt does not skip entries. Actions added while
                // running land past i and wait for the next call.
                if (UnityEngine.Time.time < Scheduled[i].Key) continue;
                var run = Scheduled[i].Value;
                // The entry is removed before it runs, so an action that throws is not retried.
                Scheduled.RemoveAt(i);
                try { run(); }
                catch (Exception e) { Plugin.Log.LogWarning("Affixes: a delayed effect failed: " + e.Message); }
            }
            // Scheduled actions above still run when nothing is tracked. Only the per-creature
            // pass is throttled and skipped when idle.
            if (UnityEngine.Time.time < _nextTick || Idle) return;
            _nextTick = UnityEngine.Time.time + TickEvery;
            foreach (var live in Tracked.Values.ToList())
            {
                var c = live.C;
                // Dead or destroyed creatures are dropped here, whoever owns them.
                if (c == null || c.IsDead()) { Tracked.Remove(c); continue; }
                // Creatures we do not own stay tracked, so simulation can pick up if ownership
                // moves to this client.
                if (!c.IsOwner()) continue;                // the owner's client simulates the boss
                try { Run(live); }
                catch (Exception e) { Plugin.Log.LogError("Affixes: " + c.name + ": " + e); Tracked.Remove(c); }
            }
        }

        private static void Refresh(Live l)
        {
            var nv = l.C.GetComponent<ZNetView>();
            // An invalid or missing net view reads as an empty string, which parses to whatever
            // Affixes.Parse returns for no data.
            var raw = nv != null && nv.IsValid() ? nv.GetZDO().GetString("ValheimMMO.Affixes", "") : "";
            // The string is only reparsed when it changes.
            if (raw == l.Raw) return;
            l.Raw = raw;
            l.Affixes = Affixes.Parse(raw);
        }

        private static AffixDef Find(Live l, string id)
        {
            // Returns the first affix with a matching id, or null if there is none.
            foreach (var a in l.Affixes) if (a.id == id) return a;
            return null;
        }

        /// <summary>
        /// Runs the per-tick logic for one owned creature: roll missing affixes, then shield
        /// timing, frenzy, and a one-time summon. Each part only runs if its affix is present.
        /// </summary>
        private static void Run(Live l)
        {
            var c = l.C;
            // Ranked mobs that arrive here without rolled affixes get them rolled once.
            if (!Affixes.Rolled(c) && MobLevels.GetRank(c) != MobRank.Normal) Affixes.OnRanked(c, MobLevels.GetRank(c), false);
            Refresh(l);
            if (l.Affixes.Length == 0) return;
            float now = UnityEngine.Time.time;
            float hp = c.GetHealthPercentage();
            var ai = c.GetBaseAI();
            // A creature counts as engaged below 99.9 % health or while its AI is alerted or has a
            // target. An idle mob at full health is not engaged, so the shield clock stays off.
            bool engaged = hp < 0.999f || (ai != null && (ai.IsAlerted() || ai.HaveTarget()));

            var shield = Find(l, "shielded");
            if (shield != null)
            {
                // Not engaged with no ward left resets the clock. The first engaged tick arms it
                // at now + first, for example 5 s later. A ward is raised once engaged, empty and
                // due. While raised, NextShield is MaxValue, so no new ward comes until a break
                // re-arms it.
                if (!engaged && Affixes.Shield(c) <= 0f)
                {
                    l.NextShield = -1f;                    // left the fight before starting it
                }
                else if (engaged && l.NextShield < 0f)
                {
                    l.NextShield = now + Mathf.Max(0f, shield.first);
                }
                if (engaged && Affixes.Shield(c) <= 0f && now >= l.NextShield)
                    RaiseShield(l, shield);
            }

            var frenzied = Find(l, "frenzied");
            if (frenzied != null)
            {
                // Low means health is above zero and at or below the threshold. With threshold
                // 0.3, health 0.25 starts the frenzy, and healing above 0.3 ends it.
                bool low = hp > 0f && hp <= frenzied.threshold;
                if (low != l.Frenzy) SetFrenzy(l, frenzied, low);
                else if (low) SetAnimSpeed(c, frenzied.attackSpeed);   // re-pin if the prefab reset it
            }

            var summoner = Find(l, "summoner");
            // Bit 2 of AffixState marks the howl as used. CallKin sets it at once, so a creature
            // summons only once while its ZDO keeps that bit.
            if (summoner != null && hp > 0f && hp <= summoner.threshold && (Affixes.State(c) & 2) == 0)
                CallKin(l, summoner);
        }

        private static string NameOf(Character c)
        {
            // The dungeon name stored on the ZDO wins when it is not empty. Otherwise the
            // creature's localized name is used.
            string baseName = (Localization.instance != null) ? Localization.instance.Localize(c.m_name) : c.m_name;
            var dd = DungeonMobs.Zdo(c);
            string note = dd?.GetString("ValheimMMO.D5.Name", "") ?? "";
            if (note.Length <= 0) return baseName;
            return note;
        }

        // ---- shields

        public static void RaiseShield(Character c)
        {
            // Tracks the creature if needed, then raises a ward only if it has the shielded affix.
            Track(c);
            var l = Tracked[c];
            Refresh(l);
            var shield = Find(l, "shielded");
            if (shield != null) RaiseShield(l, shield);
        }

        private static void RaiseShield(Live l, AffixDef a)
        {
            var c = l.C;
            // The ward equals max health times amount, with amount floored at 1 %. A 1000 HP
            // creature with amount 0.25 gets a 250 ward.
            float max = c.GetMaxHealth() * Mathf.Max(0.01f, a.amount);
            DungeonMobs.Zdo(c).Set("ValheimMMO.AffixShield", max);
            l.NextShield = float.MaxValue;                 // re-arms when the ward empties
            Player.MessageAllInRange(c.transform.position, AnnounceRange, MessageHud.MessageType.TopLeft,
                "<color=" + a.color + ">" + NameOf(c) + " raises a ward (" + Mathf.CeilToInt(max) + ")!</color>");
            Fx("shield", c.GetCenterPoint(), 2f, 0f);
        }

        /// <summary>Send a visual effect to every online player within 80 m.</summary>
        public static void Fx(string kind, Vector3 at, float radius, float seconds)
        {
            // Each player within 80 m gets a separate routed call with a freshly written package.
            // Nothing is sent without a routed RPC instance or a network.
            if (ZRoutedRpc.instance == null || ZNet.instance == null) return;
            foreach (var p in DungeonServer.OnlinePlayers())
            {
                if (Vector3.Distance(p.Pos, at) > 80f) continue;
                var pkg = new ZPackage();
                pkg.Write(kind); pkg.Write(at); pkg.Write(radius); pkg.Write(seconds);
                ZRoutedRpc.instance.InvokeRoutedRPC(p.Peer, FxRpc, pkg);
            }
        }

        // ---- frenzy (attack speed via the animator, movement via the run/jog speed factors)
        private static readonly AccessTools.FieldRef<Character, ZSyncAnimation> Zanim =
            AccessTools.FieldRefAccess<Character, ZSyncAnimation>("m_zanim");

        /// <summary>
        /// Both multipliers are floored at 1, so a frenzy never slows the creature. Ending the
        /// frenzy puts both back to 1. Bit 1 of AffixState mirrors the state for clients, and only
        /// entering a frenzy is announced.
        /// </summary>
        private static void SetFrenzy(Live l, AffixDef a, bool on)
        {
            var c = l.C;
            l.Frenzy = on;
            l.MoveSpeed = on ? Mathf.Max(1f, a.moveSpeed) : 1f;
            l.AnimSpeed = on ? Mathf.Max(1f, a.attackSpeed) : 1f;
            var zdo = DungeonMobs.Zdo(c);
            int state = zdo.GetInt("ValheimMMO.AffixState", 0);
            zdo.Set("ValheimMMO.AffixState", on ? state | 1 : state & ~1);
            SetAnimSpeed(c, on ? Mathf.Max(1f, a.attackSpeed) : 1f);
            if (on)
                Player.MessageAllInRange(c.transform.position, AnnounceRange, MessageHud.MessageType.TopLeft,
                    "<color=" + a.color + ">" + NameOf(c) + " goes into a frenzy!</color>");
        }

        private static void SetAnimSpeed(Character c, float speed)
        {
            var zanim = Zanim(c);
            var animator = c.GetComponentInChildren<Animator>();
            // The speed is only pushed when it differs by more than 0.01, and never while the
            // animator runs at 0.05 or slower.
            if (zanim != null && animator != null && Mathf.Abs(animator.speed - speed) > 0.01f && animator.speed > 0.05f)
                zanim.SetSpeed(speed);
        }

        // The animation tick can reset the animator to normal speed: re-pin a frenzied
        // creature's attack speed here.
        [HarmonyPatch(typeof(CharacterAnimEvent), "CustomFixedUpdate")]
        [HarmonyPostfix]
        private static void CharacterAnimEvent_CustomFixedUpdate(Character ___m_character, Animator ___m_animator)
        {
            if (Idle || ___m_character == null || ___m_animator == null) return;
            if (!Tracked.TryGetValue(___m_character, out var l) || !l.Frenzy || l.AnimSpeed <= 1f) return;
            // The speed is pinned again only when the animator is back at 1 and this client owns
            // the creature. Other speeds are left alone.
            if (Mathf.Abs(___m_animator.speed - 1f) < 0.01f && ___m_character.IsOwner())
                ___m_animator.speed = l.AnimSpeed;
        }

        [HarmonyPatch(typeof(Character), "GetRunSpeedFactor")]
        [HarmonyPostfix]
        private static void Character_GetRunSpeedFactor(Character __instance, ref float __result)
        {
            // Scales the game's run factor while frenzied. A MoveSpeed of 1.5 on a factor of 1
            // gives 1.5.
            if (!Idle && Tracked.TryGetValue(__instance, out var l) && l.Frenzy) __result *= l.MoveSpeed;
        }

        /// <summary>
        /// The jog factor gets the same frenzy multiplier as running.
        /// </summary>
        [HarmonyPatch(typeof(Character), "GetJogSpeedFactor")]
        [HarmonyPostfix]
        private static void Character_GetJogSpeedFactor(Character __instance, ref float __result)
        {
            if (!Idle && Tracked.TryGetValue(__instance, out var l) && l.Frenzy) __result *= l.MoveSpeed;
        }

        // ---- summon

        private static void CallKin(Live l, AffixDef a)
        {
            var boss = l.C;
            var zdo = DungeonMobs.Zdo(boss);
            // The used bit is set before the wind-up. A boss that dies during the wind-up has
            // already spent its howl, and the delayed spawn checks it is still alive.
            zdo.Set("ValheimMMO.AffixState", zdo.GetInt("ValheimMMO.AffixState", 0) | 2);
            Player.MessageAllInRange(boss.transform.position, AnnounceRange, MessageHud.MessageType.Center,
                "<color=" + a.color + ">" + NameOf(boss) + " howls for its kin!</color>");
            // The wind-up is a visible telegraph at the boss; the summon lands a beat later.
            Fx("summon", boss.transform.position, 4f, a.windup);
            // The wind-up is floored at zero. The spawn runs from Tick's scheduled list, so
            // turning affixes off during the wind-up cancels it.
            After(Mathf.Max(0f, a.windup), () => { if (boss != null && !boss.IsDead()) SpawnKin(boss, a); });
        }

        /// <summary>Spawn the boss' kin around it. Returns the summons.</summary>
        public static List<Character> SpawnKin(Character boss, AffixDef a)
        {
            // Returns an empty list when the prefab cannot be found. Kin that fail to get a
            // Character or ZDO are destroyed and left out.
            var summons = new List<Character>();
            // A summoning leader calls WARRIORS, not another leader.
            string prefabName = Utils.GetPrefabName(boss.gameObject);
            // A roster leader is swapped for the warrior of the same roster. All other prefabs
            // summon copies of themselves.
            if (HumanRoster.TryParse(prefabName, out var sLb, out var sLra) && sLra == Archetype.Leader)
                prefabName = HumanRoster.PrefabName(sLb, Archetype.Warrior);
            var prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab == null) return summons;
            var src = DungeonMobs.Zdo(boss);
            var target = DungeonMobs.TargetOf(boss);
            // Zone level 10 with levelDrop 3 gives kin level 7, never below 1. The count is
            // clamped to between 1 and 4.
            int level = Mathf.Max(1, MobLevels.ZoneLevel(boss) - Mathf.Max(0, a.levelDrop));
            int count = Mathf.Clamp(a.count, 1, 4);
            for (int i = 0; i < count; i++)
            {
                // Kin are spaced evenly on a 3 m ring turned by 45°. With count 2 they stand at
                // 45° and 225°.
                var at = boss.transform.position + Quaternion.Euler(0f, 360f * i / count + 45f, 0f) * Vector3.forward * 3f;
                var go = UnityEngine.Object.Instantiate(prefab, at, boss.transform.rotation);
                var m = go.GetComponent<Character>();
                var d = DungeonMobs.Zdo(m);
                if (m == null || d == null) { UnityEngine.Object.Destroy(go); continue; }
                // Kin belong to the encounter, not the wilderness.
                MobLevels.MarkSummoned(m);
                // Only non-zero run, pack, faction and mythic values are copied, so missing boss
                // data leaves the kin's defaults in place.
                foreach (string key in new[] { "ValheimMMO.D5.Run", "ValheimMMO.D5.Pack", "ValheimMMO.D5.Faction", "ValheimMMO.D5.Mythic" })
                {
                    int v = src.GetInt(key, 0);
                    if (v != 0) d.Set(key, v);
                }
                string run = src.GetString("ValheimMMO.D5.Dungeon", "");
                if (run.Length > 0) d.Set("ValheimMMO.D5.Dungeon", run);
                // Kin health and damage are written as fractions clamped to between 0.05 and 1.
                d.Set("ValheimMMO.D5.Health", Mathf.Clamp(a.addHealth, 0.05f, 1f));
                d.Set("ValheimMMO.D5.Damage", Mathf.Clamp(a.addDamage, 0.05f, 1f));
                DungeonMobs.ApplyFaction(m);
                // Kin are never bosses themselves (no chained calls, no volatile summons).
                MobLevels.SetRank(m, MobRank.Normal);
                MobLevels.SetZoneLevel(m, level);
                if (target != null)
                {
                    // The kin hate whoever the boss hated.
                    if (DungeonMobs.IsDungeonMob(m)) DungeonMobs.Threat.Add(m, target, 30f);
                    DungeonMobs.SetTarget(m, target);
                }
                summons.Add(m);
            }
            Note("summon " + Utils.GetPrefabName(boss.gameObject) + " x" + summons.Count + " at " + boss.transform.position);
            return summons;
        }

        // ---- volatile & debuffs

        [HarmonyPatch(typeof(Character), "OnDeath")]
        [HarmonyPrefix]
        private static void Character_OnDeath(Character __instance)
        {
            // Only tracked non-players while affixes are on. The affixes come from Affixes.Of, not
            // the cached Live copy.
            if (__instance == null || __instance.IsPlayer() || Idle || !Tracked.ContainsKey(__instance)) return;
            var v = Affixes.Of(__instance).FirstOrDefault(x => x.id == "volatile");
            // Only the owner detonates, so each death sets off at most one explosion.
            if (v == null || !__instance.IsOwner()) return;
            Detonate(__instance.transform.position, NameOf(__instance), v);
        }

        /// <summary>The long breath: warn everyone loudly, visibly count down, then hit
        /// every player in the field. Routed (FX goes to all nearby peers), with each player
        /// then damaging themselves. Public for tests.</summary>
        public static void Detonate(Vector3 at, string name, AffixDef a)
        {
            // The breath is at least 0.5 s and the radius at least 1 m. The warning Fx carries
            // both so clients can show the countdown area.
            float breath = Mathf.Max(0.5f, a.delay), radius = Mathf.Max(1f, a.radius);
            Player.MessageAllInRange(at, AnnounceRange, MessageHud.MessageType.Center,
                "<color=" + a.color + ">" + name + " is about to explode! Get clear (" + radius.ToString("0") + " m)!</color>");
            Fx("warn", at, radius, breath);
            Note("volatile armed at " + at + " r" + radius + " in " + breath + "s");
            // The explosion waits in Scheduled and is dropped if affixes switch off before it is
            // due.
            After(breath, () => Explode(at, a));
        }

        /// <summary>
        /// Each living online player within the radius takes blunt damage equal to amount of their
        /// own max health, before mitigation. With amount 0.4 and 200 max health, that is 80.
        /// </summary>
        private static void Explode(Vector3 at, AffixDef a)
        {
            float radius = Mathf.Max(1f, a.radius);
            Fx("boom", at, radius, 0f);
            var hit = new List<string>();
            foreach (var p in DungeonServer.OnlinePlayers())
            {
                var pl = p.Body;
                if (pl == null || pl.IsDead() || Vector3.Distance(pl.transform.position, at) > radius) continue;
                var dmg = new HitData();
                dmg.m_damage.m_blunt = pl.GetMaxHealth() * Mathf.Clamp01(a.amount);
                dmg.m_point = pl.GetCenterPoint();
                var away = pl.transform.position - at; away.y = 0f;
                // The push points away from the blast along the ground. A player standing on the
                // centre is pushed along world forward.
                dmg.m_dir = away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward;
                dmg.m_pushForce = 40f;
                dmg.m_hitType = HitData.HitType.EnemyHit;
                pl.Damage(dmg);                            // owner-side; mitigation applies
                hit.Add(p.Name);
            }
            Note("volatile exploded at " + at + ": hit " + string.Join(",", hit.ToArray()));
        }

        // Incoming damage on an affixed mob: arcane immunity, reinforced damage reduction
        // (no push or stagger), then the ward soaks what it can.
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        [HarmonyPrefix]
        private static void Character_RPC_Damage(Character __instance, HitData hit)
        {
            // Runs before the game applies a hit, only on the owner of a living tracked creature.
            // The order matters: arcane immunity, then reinforced reduction, then the ward soaks
            // what remains.
            if (hit == null || Idle || __instance.IsPlayer() || !Tracked.TryGetValue(__instance, out var l)) return;
            if (!__instance.IsOwner() || __instance.IsDead()) return;
            Refresh(l);
            if (l.Affixes.Length == 0) return;
            // Start the shield clock on the first hit if the tick hasn't yet.
            if (l.NextShield < 0f)
            {
                var sh = Find(l, "shielded");
                if (sh != null) l.NextShield = UnityEngine.Time.time + Mathf.Max(0f, sh.first);
            }
            if (Find(l, "arcane") != null) Immune(ref hit.m_damage, Affixes.Immune(__instance));
            var armored = Find(l, "reinforced");
            if (armored != null)
            {
                // keep is 1 − amount, clamped to 0..1. Amount 0.3 leaves physical, chop and
                // pickaxe damage at 70 %. Elemental damage is untouched, and push and stagger are
                // removed.
                float keep = Mathf.Clamp01(1f - armored.amount);
                hit.m_damage.m_blunt *= keep; hit.m_damage.m_slash *= keep; hit.m_damage.m_pierce *= keep;
                hit.m_damage.m_chop *= keep; hit.m_damage.m_pickaxe *= keep;
                hit.m_pushForce = 0f; hit.m_staggerMultiplier = 0f;
            }
            var shield = Find(l, "shielded");
            if (shield == null) return;
            var zdo = DungeonMobs.Zdo(__instance);
            float left = zdo.GetFloat("ValheimMMO.AffixShield", 0f);
            float incoming = hit.GetTotalDamage();
            if (left <= 0f || incoming <= 0f) return;
            // The shield takes the blow, scaled so at most `left` is soaked.
            float soak = Mathf.Min(left, incoming);
            hit.m_damage.Modify((incoming - soak) / incoming);
            left -= soak;
            zdo.Set("ValheimMMO.AffixShield", left);
            // A remainder of 0.5 or less counts as broken. It is zeroed, and the next ward is due
            // after every seconds, at least 1.
            if (left <= 0.5f)
            {
                zdo.Set("ValheimMMO.AffixShield", 0f);
                l.NextShield = UnityEngine.Time.time + Mathf.Max(1f, shield.every);
                Player.MessageAllInRange(__instance.transform.position, AnnounceRange, MessageHud.MessageType.TopLeft,
                    "<color=" + shield.color + ">" + NameOf(__instance) + "'s ward breaks!</color>");
                Fx("break", __instance.GetCenterPoint(), 2f, 0f);
            }
        }

        /// <summary>Zero the damage type the creature is immune to.</summary>
        private static void Immune(ref HitData.DamageTypes d, string type)
        {
            // Unknown or empty type strings leave the damage unchanged.
            switch (type)
            {
                case "fire": d.m_fire = 0f; break;
                case "frost": d.m_frost = 0f; break;
                case "lightning": d.m_lightning = 0f; break;
                case "poison": d.m_poison = 0f; break;
                case "spirit": d.m_spirit = 0f; break;
                case "slash": d.m_slash = 0f; break;
                case "pierce": d.m_pierce = 0f; break;
                case "blunt": d.m_blunt = 0f; break;
            }
        }

        /// <summary>A frostbound attacker converts part of its physical damage to frost right
        /// before it lands on a player; a vampiric one heals after the hit, capped by its
        /// max health.</summary>
        [HarmonyPatch(typeof(Character), "Damage")]
        [HarmonyPrefix]
        private static void Character_Damage_Frost(Character __instance, HitData hit)
        {
            // Only affects hits on players from tracked non-player attackers with frostbound.
            // Unlike the vampiric postfix, there is no owner check.
            if (Idle || !(__instance is Player) || hit == null) return;
            var atk = hit.GetAttacker(); Live l;
            if (atk == null || atk.IsPlayer() || !Tracked.TryGetValue(atk, out l)) return;
            Refresh(l);
            var frost = Find(l, "frostbound"); if (frost == null) return;
            // With conv 0.4 and 100 physical damage, blunt, slash and pierce each drop to 60 % and
            // 40 frost is added.
            float conv = Mathf.Clamp01(frost.amount);
            float phys = hit.m_damage.m_blunt + hit.m_damage.m_slash + hit.m_damage.m_pierce;
            if (phys <= 0f) return;
            hit.m_damage.m_blunt *= 1f - conv; hit.m_damage.m_slash *= 1f - conv; hit.m_damage.m_pierce *= 1f - conv;
            hit.m_damage.m_frost += phys * conv;
        }

        [HarmonyPatch(typeof(Character), "Damage")]
        [HarmonyPostfix]
        private static void Character_Damage_Vampiric(Character __instance, HitData hit, bool __runOriginal)
        {
            // Skipped when a prefix cancelled the original Damage call. Self-hits and attackers we
            // do not own are ignored.
            if (!__runOriginal || Idle || hit == null) return;
            var atk = hit.GetAttacker(); Live l;
            if (atk == null || atk == __instance || atk.IsPlayer() || !atk.IsOwner()) return;
            if (!Tracked.TryGetValue(atk, out l) || atk.IsDead()) return;
            Refresh(l);
            var vam = Find(l, "vampiric"); if (vam == null) return;
            // Heal is total damage times amount, capped at max health times cap. A 50 hit with
            // amount 0.2 heals 10, and a 0.05 cap on 1000 HP allows up to 50. Heals under 1 are
            // skipped.
            float heal = Mathf.Min(hit.GetTotalDamage() * Mathf.Max(0f, vam.amount), atk.GetMaxHealth() * Mathf.Max(0f, vam.cap));
            if (heal >= 1f) atk.Heal(heal, true);
        }

        // ---- pickup

        [HarmonyPatch(typeof(Character), "Awake")]
        [HarmonyPostfix]
        private static void Character_Awake(Character __instance)
        {
            if (__instance.IsPlayer()) return;
            var nv = __instance.GetComponent<ZNetView>();
            var zdo = nv != null ? nv.GetZDO() : null;
            if (zdo == null) return;
            // Either affix data OR a decided rank folds the mob in.
            string raw = zdo.GetString("ValheimMMO.Affixes", "");
            // A value of "-" means no affixes. An empty string still tracks a mob with a decided
            // rank, and Run then rolls its affixes.
            if ((raw.Length > 0 && raw != "-") || (raw.Length == 0 && zdo.GetInt("ValheimMMO.Rank", 0) > 0)) Track(__instance);
        }

        /// <summary>Tracked affix state of a creature, for diagnostics.</summary>
        public static object DescribeLive(Character c)
        {
            // shieldIn is -1 before the clock starts, 0 while a ward is raised, and otherwise the
            // seconds until the next ward.
            if (c == null || !Tracked.TryGetValue(c, out var l)) return new { tracked = false };
            return new { tracked = true, frenzy = l.Frenzy, moveSpeed = l.MoveSpeed,
                shieldIn = l.NextShield < 0f ? -1f : (l.NextShield == float.MaxValue ? 0f : Mathf.Max(0f, l.NextShield - UnityEngine.Time.time)) };
        }
    }
}
