using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using ValheimMMO.Server;

namespace ValheimMMO.World
{
    /// <summary>
    /// Threat/aggro system for server-owned creatures.
    /// 
    /// Each creature keeps a server-only table of players to threat, with a current target,
    /// a tank level, and sticky switching. Only switches if it is clearly more threatening
    /// than the incumbent. Taunt swaps targets without erasing threat.
    /// Targets that are dead or far away are dropped; threat from targets that have gone
    /// quiet decays over time.
    /// A creature's table is removed when it is forgotten.
    /// </summary>
    public static class Threat
    {
        public const string ModKey = "ValheimMMO.ThreatMod";
        public const string ListKey = "ValheimMMO.Threat";
        public const float Range = 60f;
        public const float TauntTankFactor = 2f;
        /// <summary>The incumbent-target evaluation runs once per period at most.</summary>
        private const float EvalEvery = 0.25f;

        /// <summary>Server-only threat table per creature. Created only for creatures that actually have threat.</summary>
        private static readonly Dictionary<Character, Table> Tables = new Dictionary<Character, Table>();

        public static int Count => Tables.Count;

        /// <summary>
        /// Returns null for a null creature or one that has no table yet.
        /// </summary>
        public static Table Of(Character c) => c != null && Tables.TryGetValue(c, out var t) ? t : null;

        public static List<KeyValuePair<Character, Table>> All() => Tables.ToList();

        private static Table Get(Character c, out bool created)
        {
            created = false;
            if (Tables.TryGetValue(c, out var t)) return t;
            created = true;
            float now = Time.time;
            // Home is fixed at the moment of creation and never updated by this class. It is where
            // the leash pulls back to.
            return Tables[c] = new Table { Created = now, LastActivity = now, LastLanded = now, Home = c.transform.position };
        }

        /// <summary>Adds raw threat, without modifiers, for a creature against someone.</summary>
        public static void Add(Character creature, Character who, float amount)
        {
            if (creature == null || who == null || creature is Player)
                return;

            var t = Get(creature, out _);
            Touch(t, who);
            t.Values.TryGetValue(who, out float before);
            // Negative amounts are floored at zero, so Add never lowers threat.
            t.Values[who] = before + Mathf.Max(0f, amount);
        }

        public static bool OnDamage(Character creature, Character attacker, float amount)
        {
            if (creature == null || attacker == null || creature is Player || creature.IsDead())
                return false;

            var t = Get(creature, out bool created);
            Touch(t, attacker);
            t.LastHurt = Time.time;
            
            t.Values.TryGetValue(attacker, out float before);
            // Even a zero-damage hit is worth at least one point, scaled by the attacker's
            // modifier.
            t.Values[attacker] = before + Mathf.Max(1f, amount) * Modifier(attacker, t);
            
            // True only on the hit that created the table, letting the caller react to a fresh
            // pull once.
            return created;
        }

        /// <summary>
        /// Heals credit threat to the healer, split across whichever engaged creatures know the healed target —
        /// so a support cast during a fight with a boss actually builds that boss's read of the group, not an empty
        /// table (which is the whole point of the role). Returns how many creatures registered the interest.
        /// </summary>
        public static int OnHeal(Character healer, Character healed, float amount)
        {
            ValheimMMO.Server.Balance.OnHeal(healer, healed, amount);

            if (healer == null || healed == null || amount <= 0f || Tables.Count == 0) return 0;

            var engaged = new List<Table>();
            foreach (var kv in Tables)
            {
                var c = kv.Key;
                // Only creatures this peer owns take heal threat, so the share is not added twice
                // across peers.
                if (c == null || c.IsDead() || !c.IsOwner()) continue; // this peer administers; the rest mirror it
                var t = kv.Value;
                if (!t.Values.ContainsKey(healed) && t.Current != healed) continue; // threat-list membership only
                if (!Valid(c, healer)) continue;
                engaged.Add(t);
            }
            if (engaged.Count == 0) return 0;

            // The heal is split evenly. For example, 100 healed at factor 0.5 across two creatures
            // gives 25 each.
            float share = amount * Mathf.Max(0f, CreatureAI.HealThreat?.Value ?? 0.5f) / engaged.Count;
            foreach (var t in engaged)
            {
                Touch(t, healer);
                t.Values.TryGetValue(healer, out float before);
                t.Values[healer] = before + share;
                t.HealThreat.TryGetValue(healer, out float heal);
                t.HealThreat[healer] = heal + share;
            }
            return engaged.Count;
        }

        public static void Taunt(Character creature, Character player)
        {
            if (creature == null || player == null || creature is Player)
                return;

            var t = Get(creature, out _);
            Touch(t, player);

            float topValue = t.Values.Count > 0 ? t.Values.Values.Max() : 0f;
            t.Values.TryGetValue(player, out float current);
            // The taunter jumps to at least the current top value plus the extra. For example, top
            // 120, own 40 and extra 10 give 130.
            t.Values[player] = Mathf.Max(current, topValue) + Mathf.Max(0f, CreatureAI.TauntExtra?.Value ?? 0f);
            // Tank status is permanent until the player is pruned from the table, and it raises
            // their modifier to at least 2.
            t.Tanks.Add(player);
            if (t.Current != player) t.LastSwitch = "taunt";
            t.Current = t.Forced = player;
            t.ForcedUntil = Time.time + Mathf.Max(0f, CreatureAI.TauntSeconds?.Value ?? 3f);
            // Zeroing NextEval makes the next Top call re-evaluate immediately instead of keeping
            // the throttled incumbent.
            t.NextEval = 0f;
        }

        /// <summary>Scales the named player's threat by `keep`, only on creatures that already know about them.</summary>
        public static int Drop(Character player, float keep)
        {
            if (player == null) return 0;
            keep = Mathf.Clamp01(keep);
            int n = 0;
            
            foreach (KeyValuePair<Character, Table> kv in Tables)
            {
                Table t = kv.Value;
                if (!t.Values.TryGetValue(player, out float v))
                    continue;
                    
                t.Values[player] = v * keep;
                // The current target is only cleared when threat is wiped entirely. A partial drop
                // leaves it to the switch rules in Top.
                if (keep <= 0f && t.Current == player) t.Current = null;
                if (t.Forced == player) t.Forced = null;
                t.NextEval = 0f;
                n++;
            }
            
            return n;
        }

        public static void NoteLanded(Character creature)
        {
            if (creature != null && Tables.TryGetValue(creature, out var t))
            {
                t.LastLanded = Time.time;
                t.UnreachableSince = -1f;
            }
        }

        private static void Touch(Table t, Character who)
        {
            float now = Time.time;
            t.LastActivity = now;
            t.LastActive[who] = now;
        }

        public static float Modifier(Character who, Table t = null)
        {
            float m = 1;
            
            if (who is Player)
            {
                ZNetView net = who.GetComponent<ZNetView>();
                if (net != null && net.IsValid())
                    m = Mathf.Clamp(net.GetZDO().GetFloat(ModKey, 1f), 0.5f, 4f);
            }
            
            if (t != null && t.Tanks.Contains(who)) m = Mathf.Max(m, TauntTankFactor);
            return m;
        }

        public static void Forget(Character creature)
        {
            // A true null returns here. A destroyed Unity object compares equal to null, yet its
            // entry must still be removed from the table.
            if (ReferenceEquals(creature, null)) return;
            // A destroyed creature is dropped without Restore or Unpublish, which would touch its
            // components.
            if (creature == null) { Tables.Remove(creature); return; }
            if (!Tables.TryGetValue(creature, out var t)) return;
            Tables.Remove(creature);
            CreatureAI.Restore(creature, t);
            Unpublish(creature);
        }

        public static void Clear() => Tables.Clear();

        public static int Prune(Character creature, Table t, float dt)
        {
            float now = Time.time;
            float after = CreatureAI.ThreatDecayAfter?.Value ?? 10f, perSecond = Mathf.Clamp01(CreatureAI.ThreatDecayPerSecond?.Value ?? 0.05f);
            List<Character> drop = null, wane = null;
            
            foreach (var kv in t.Values)
            {
                Character c = kv.Key;
                // Entries are removed at 90 m, beyond the 60 m Range. A target that falls out of
                // range briefly keeps its threat while Top ignores it.
                if (c == null || c.IsDead() || Vector3.Distance(creature.transform.position, c.transform.position) > 90f) { (drop ?? (drop = new List<Character>())).Add(c); continue; }
                if (after > 0f && perSecond > 0f && t.LastActive.TryGetValue(c, out float ts) && now - ts > after) (wane ?? (wane = new List<Character>())).Add(c);
            }
            
            // Removals are collected first because a dictionary cannot be modified while it is
            // being enumerated.
            if (drop != null) foreach (var c in drop) { t.Values.Remove(c); t.LastActive.Remove(c); t.HealThreat.Remove(c); t.Tanks.Remove(c); if (t.Current == c) { t.Current = null; t.NextEval = 0f; } if (t.Forced == c) t.Forced = null; }
            
            if (wane != null)
                foreach (var c in wane)
                {
                    // Threat that has waned below one point is forgotten, except for the current target.
                    float left = t.Values[c] * (1f - perSecond * dt);
                    if (left < 1f && c != t.Current) { t.Values.Remove(c); t.LastActive.Remove(c); t.HealThreat.Remove(c); }
                    else t.Values[c] = left;
                }
                
            return t.Values.Count;
        }

        public static bool Valid(Character self, Character p)
            => p != null && !p.IsDead() && Vector3.Distance(self.transform.position, p.transform.position) < Range
                && (self.transform.position.y < 1000f) == (p.transform.position.y < 1000f) // never chase through a floor
                && (!(p is Player pl) || (!pl.InGhostMode() && !pl.InDebugFlyMode() && !ValheimMMO.Pvp.DuelClient.CreatureImmune(self, pl)));

        public static bool InMelee(Character self, Character p)
        {
            Vector3 d = p.transform.position - self.transform.position;
            float height = Mathf.Abs(d.y);
            d.y = 0f;
            // Distance is measured edge to edge, with both radii subtracted, and only within 4 m
            // of height difference.
            return d.magnitude - self.GetRadius() - p.GetRadius() <= (CreatureAI.MeleeRange?.Value ?? 4f) && height < 4f;
        }

        /// <summary>Highest valid threat, with incumbent bias only against another in the same range band.</summary>
        public static Character Top(Character self)
        {
            if (self == null || !Tables.TryGetValue(self, out var t))
                return null;
                
            float now = Time.time;
            // Between evaluations the incumbent is kept unless it is dead. Range and validity are
            // only rechecked at the next evaluation.
            if (now < t.NextEval && t.Current != null && !t.Current.IsDead())
                return t.Current;
                
            t.NextEval = now + EvalEvery;

            // An active taunt overrides all threat values while its target stays valid.
            if (t.Forced != null && now < t.ForcedUntil && Valid(self, t.Forced))
                return t.Current = t.Forced;

            Character best = null;
            float bestValue = -1f;
            foreach (KeyValuePair<Character, float> kv in t.Values)
            {
                if (kv.Value > bestValue && Valid(self, kv.Key))
                {
                    best = kv.Key;
                    bestValue = kv.Value;
                }
            }
            
            if (best == null)
            {
                t.Current = null;
                return null;
            }
            // No comparison is needed when there is no incumbent, it has become invalid, or it has
            // no threat entry. The best target simply takes over.
            if (t.Current == null || t.Current == best || !Valid(self, t.Current) || !t.Values.TryGetValue(t.Current, out float currentValue))
            {
                if (t.Current != best) t.LastSwitch = t.Current == null ? "first" : "lost";
                return t.Current = best;
            }
            // A challenger must beat the incumbent by the factor. With 1.1 in melee, an incumbent
            // at 100 is only displaced by more than 110.
            float needed = InMelee(self, best) ? (CreatureAI.MeleeSwitch?.Value ?? 1.1f) : (CreatureAI.RangedSwitch?.Value ?? 1.3f);
            // The label is picked from the factor that applied: 1.15 or less reads as melee.
            if (bestValue > currentValue * needed) { t.LastSwitch = needed <= 1.15f ? "pulled in melee" : "pulled at range"; t.Current = best; }
            return t.Current;
        }

        /// <summary>Published at most twice a second in 5-point steps, so small hits do not make the bar nervous, and an
        /// unchanged list is not published twice.</summary>
        public static void Publish(Character creature, Table t)
        {
            float now = Time.time;
            if (now < t.NextPublish) return;
            // The throttle advances even when this peer does not own the creature and publishes
            // nothing.
            t.NextPublish = now + 0.5f;
            var net = creature.GetComponent<ZNetView>();
            if (net == null || !net.IsValid() || !net.IsOwner()) return;

            Character top = t.Current;
            // Percentages are relative to the current target, floored at 1 to avoid dividing by
            // zero. Other rows can exceed 100.
            float top1 = top != null && t.Values.TryGetValue(top, out float tv) ? Mathf.Max(1f, tv) : 1f;
            var rows = t.Values.Where(kv => kv.Key != null && (kv.Key is Player || kv.Key == top))
                .OrderByDescending(kv => kv.Key == top ? float.MaxValue : kv.Value).Take(8).ToList();

            var sb = new StringBuilder();
            foreach (var kv in rows)
                sb.Append(kv.Key.GetZDOID()).Append(':').Append(Mathf.Min(250, Mathf.RoundToInt(kv.Value / top1 * 100f) / 5)).Append(';');
            string key = sb.ToString();
            if (key == t.Published) return;
            t.Published = key;

            var z = new ZPackage();
            z.Write(rows.Count);
            // Each row is one byte, clamped to 0–250.
            foreach (var kv in rows) { z.Write(kv.Key.GetZDOID()); z.Write((byte)Mathf.Clamp(Mathf.RoundToInt(kv.Value / top1 * 100f), 0, 250)); }
            net.GetZDO().Set(ListKey, z.GetArray());
        }

        private static void Unpublish(Character creature)
        {
            var net = creature != null ? creature.GetComponent<ZNetView>() : null;
            if (net == null || !net.IsValid() || !net.IsOwner()) return;
            byte[] b = net.GetZDO().GetByteArray(ListKey, null);
            // The empty list is only written when something was published, which avoids a needless
            // ZDO write.
            if (b != null && b.Length > 0) net.GetZDO().Set(ListKey, Array.Empty<byte>());
        }

        /// <remarks>
        /// Read from the creature's ZDO rather than from its Character instance: under server-ownership the server
        /// holds the real AI state, and the client's instance is only where the network object lives locally.
        /// </remarks>
        public static void Standing(Character creature, ZDOID player, out bool aggro, out int pct)
        {
            aggro = false;
            pct = -1;
            var net = creature != null ? creature.GetComponent<ZNetView>() : null;
            byte[] b = net != null && net.IsValid() ? net.GetZDO().GetByteArray(ListKey, null) : null;
            // At least four bytes are needed for the row count.
            if (b == null || b.Length < 4) return;
            try
            {
                var z = new ZPackage(b);
                // The count is capped at 16, so a corrupt header cannot drive a long read.
                int n = Mathf.Min(z.ReadInt(), 16);
                for (int i = 0; i < n; i++)
                {
                    ZDOID id = z.ReadZDOID();
                    int p = z.ReadByte();
                    if (id != player) continue;
                    // Row 0 is the current target, as Publish sorts it first.
                    aggro = i == 0;
                    pct = p;
                    return;
                }
            }
            catch (Exception) { /* stale or rewritten layout: say nothing */ }
        }

        /// <summary>The nameplate's second line. Empty when there is nothing honest to say, because an empty line costs
        /// nothing on screen and a wrong one costs trust on every health bar in the game.</summary>
        public static string FrameLine(Character creature, Player me)
        {
            if (creature == null || me == null || creature is Player) return "";
            if (CreatureAI.IsEvading(creature)) return "<color=#9fb4c8>Evading</color>";
            Standing(creature, me.GetZDOID(), out bool aggro, out int pct);
            if (aggro) return "<color=#ff5040>Aggro: you</color>";
            if (pct < 0) return "";
            // 100 % or more is orange, 80 % or more yellow, anything lower grey.
            string c = pct >= 100 ? "#ff8040" : pct >= 80 ? "#ffd040" : "#c8c8c8";
            return $"<color={c}>Threat {pct}%</color>";
        }

        /// <summary>Diagnostic snapshot for /aidebug, evaluated on the server where the values live.</summary>
        public static object Describe(Character creature)
        {
            var t = Of(creature);
            if (t == null) return Array.Empty<object>();
            // As in Publish, percentages are measured against the current target's threat.
            float topValue = t.Current != null && t.Values.TryGetValue(t.Current, out float c) ? Mathf.Max(1f, c) : 1f;
            return t.Values.Where(kv => kv.Key != null).OrderByDescending(kv => kv.Value)
                .Select(kv => new
                {
                    name = kv.Key is Player pl ? pl.GetPlayerName() : kv.Key.name,
                    id = kv.Key.GetZDOID().ToString(),
                    threat = Mathf.Round(kv.Value),
                    heal = t.HealThreat.TryGetValue(kv.Key, out float h) ? Mathf.Round(h) : 0f,
                    tank = t.Tanks.Contains(kv.Key),
                    current = kv.Key == t.Current,
                    topPct = Mathf.RoundToInt(kv.Value / topValue * 100f),
                    melee = InMelee(creature, kv.Key),
                    modifier = Math.Round(Modifier(kv.Key, t), 2)
                })
                .ToArray();
        }

        /// <summary>
        /// Per-creature memory. Created lazily for anything that takes threat and removed when the creature goes.
        /// Left out of ZDOs and saves: the game already keeps aggro diegetic (creatures calm down and go home), so
        /// there is nothing to gain from persisting it and something to get wrong from doing so.
        /// </summary>
        public class Table
        {
            public Character Current;
            /// <summary>Taunt target with a deadline. Cleared if it becomes invalid; switching back is normal threat play afterwards.</summary>
            public Character Forced;
            public float ForcedUntil;
            /// <summary>Next incumbent evaluation (throttled).</summary>
            public float NextEval;
            /// <summary>Creation time.</summary>
            public float Created;
            /// <summary>The leash's anchor: where the creature was when its table was created.</summary>
            public Vector3 Home;
            /// <summary>Player-caused pulses are shared with nearby packmates once. They decide for themselves.</summary>
            public bool Social;
            /// <summary>Next gap-closer, leap count, and the spot the last leap was planned for (so a dodging target re-aims rather than stacking).</summary>
            public float NextLeap, NextReachCheck, NextReachWarn;
            public int Leaps;
            public Vector3 ReachPos;
            /// <summary>Last action through the model: a hit, a heal onto a threat-table member, or a taunt.</summary>
            public float LastActivity;
            /// <summary>Last instant the creature was walking or running on real ground. Senses and leashes count airborne time out;
            /// <see cref="Grounding.Stuck"/> stands a creature up once it has been up too long, so an asset that somersaults through
            /// the world with Flying off is righted without waiting for it to go home on its own.</summary>
            public float LastLanded;
            /// <summary>Last time a player actually hurt it, as opposed to a pass of the home leash.</summary>
            public float LastHurt;
            /// <summary>True once this creature's reaction speed and highlighted-aim bonuses have been applied.</summary>
            public bool Tuned;
            /// <summary>Vanilla's own fleeIfUnreachable, remembered the first time this creature fled — the same
            /// read-once rule as Domain.OrigMoveMult — and what the Adaptive strategy wakes up with when it is tuned off.</summary>
            public bool OrigFleeUnreachable;
            public float OrigFleeLow = -1f, UnreachableSince = -1f, FleeStart = -1f; // the Adaptive strategy's state for this creature
            public float NextPublish;
            public string Published = "";
            public string LastSwitch = "";
            /// <summary>When the current target last failed to validate.</summary>
            public float InvalidSince = -1f;
            // Entries get wrecked on death or scene change. Nothing subscribes to those, so validity is checked on
            // use rather than with a callback that cannot exist.
            public readonly Dictionary<Character, float> Values = new Dictionary<Character, float>();
            public readonly Dictionary<Character, float> LastActive = new Dictionary<Character, float>();
            /// <summary>Threat that was healing, counted apart — shown in /aidebug.</summary>
            public readonly Dictionary<Character, float> HealThreat = new Dictionary<Character, float>();
            public readonly HashSet<Character> Tanks = new HashSet<Character>();
        }
    }
}
