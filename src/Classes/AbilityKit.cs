using System.Collections.Generic;
using System.Linq;
using ValheimMMO.Progression;
using UnityEngine;

namespace ValheimMMO.Classes
{
    /// <summary>
    /// Shared mechanics for the class kits: rank scaling, weapon-scaled damage, debuff marks,
    /// area damage, target searches, traps, summons, purging and resurrection.
    /// </summary>
    public static class AbilityKit
    {
        // --- Ranks ---
        // Every number below is a pure shape of the ability's level (compute-at-use, no state).

        public const float DamageGrowth = .12f;    // +12% power per level, uniformly
        /// <summary>
        /// Example: DmgAt(9) = 1 + .12 * 8 = 1.96, while HealAt(9) = 1 + .10 * 8 = 1.8.
        /// </summary>
        public const float HealGrowth = .10f;

        /// <summary>Bumps on every change, so the debuff row repaints only when it must.</summary>
        public static int DebuffsVersion;

        /// <summary>Damage multiplier for an ability of the given level, clamped to 1..the level cap.</summary>
        public static float DmgAt(int level) =>
            1f + DamageGrowth * (Mathf.Max(1, Mathf.Min(level, LevelSync.LocalLevelCap)) - 1);

        /// <summary>Heal multiplier – gentler than damage.</summary>
        public static float HealAt(int level) =>
            1f + HealGrowth * (Mathf.Max(1, Mathf.Min(level, LevelSync.LocalLevelCap)) - 1);

        /// <summary>The levels at which an ability gains a rank, from <paramref name="start"/>
        /// up to level 60.</summary>
        public static int[] Ranks(int start, int step = 8)
        {
            var levels = new List<int>();
            // Ranks(1) gives 1, 9, 17, 25, 33, 41, 49, 57. So Dmg(20, Ranks(1), 2) = 20 * DmgAt(9)
            // = 39.2.
            for (int l = start; l <= 60; l += step) levels.Add(l);
            return levels.ToArray();
        }

        /// <summary>The level behind a rank badge; <paramref name="ranks"/> never reads past
        /// its own end.</summary>
        public static int LevelOf(int[] ranks, int rank) =>
            ranks[Mathf.Clamp(rank, 1, ranks.Length) - 1];

        /// <summary>
        /// A level-1 damage base scaled to the level of the given rank.
        /// </summary>
        public static float Dmg(float baseAtL1, int[] ranks, int rank) =>
            baseAtL1 * DmgAt(LevelOf(ranks, rank));

        /// <summary>Heal bases resolved the same way.</summary>
        public static float Heal(float baseAtL1, int[] ranks, int rank) =>
            baseAtL1 * HealAt(LevelOf(ranks, rank));

        /// <summary>An unmodified swing with the wielded weapon - the damage vanilla attacks do.</summary>
        public static float WeaponDamage(Player p) => ItemDamage(p.GetCurrentWeapon());

        /// <summary>An unmodified swing's damage for any weapon.</summary>
        public static float ItemDamage(ItemDrop.ItemData weapon)
        {
            // Without a weapon, and for weak weapons, damage is floored at 10.
            if (weapon == null) return 10f;
            HitData.DamageTypes d = weapon.GetDamage();
            // Only combat damage types are summed; chop and pickaxe damage are left out.
            float total = d.m_blunt + d.m_slash + d.m_pierce + d.m_fire + d.m_frost + d.m_lightning + d.m_poison + d.m_spirit;
            return Mathf.Max(10f, total);
        }

        // --- Marks that vanilla never shipped ---

        class Debuff
        {
            /// <summary>
            /// On the local Time.time clock, not server time.
            /// </summary>
            public float Until;
            /// <summary>
            /// 1 is neutral, and Product multiplies marks together.
            /// </summary>
            public float Taken = 1f;    // vulnerability: what the victim takes from this player's hits
            public float Dealt = 1f;    // hex: what the victim deals
            public string Name;
            public string Ability;      // the untranslated ability name
            public string Icon;         // the ability's icon item, if it has one
            public bool OverTime;
            public int Rank = 1;
        }

        /// <summary>
        /// Keyed by Unity instance ID, then by mark id. Expired marks are pruned only while
        /// OwnDebuffsOn builds the display.
        /// </summary>
        static readonly Dictionary<int, Dictionary<string, Debuff>> Debuffs = new Dictionary<int, Dictionary<string, Debuff>>();

        static readonly Dictionary<string, string> DebuffNames = new Dictionary<string, string>
        {
            { "sunder", "Sunder" }, { "huntersmark", "Hunter's Mark" }, { "weakness", "Hex of Weakness" },
            { "shout", "Intimidating Shout" }, { "dauntingcry", "Daunting Cry" }, { "shieldslam", "Shield Slam" },
            { "spiritdread", "Spirit Dread" }, { "numbingcold", "Numbing Cold" }, { "hallowedground", "Hallowed Ground" },
            { "runecharge", "Rune-Charged" },
            { "thul_pole", "Nithing-Pole" }, { "thul_night", "Night Verse" }, { "thul_outlawry", "Outlawry" }, { "thul_shame", "Shame" }
        };

        // What Purge strips, by status effect name.
        static readonly string[] Harmful =
        {
            "Poison", "Burning", "Frost", "Lightning", "Smoked", "Wet", "Tared", "Spirit"
        };

        public static void ApplyDebuff(Character target, string id, float taken, float dealt, float duration)
        {
            if (target == null) return;
            int key = target.GetInstanceID();
            if (!Debuffs.TryGetValue(key, out var list)) Debuffs[key] = list = new Dictionary<string, Debuff>();

            // A weaker mark does not replace a stronger one that is still running.
            AbilityDef ability = AbilityRunner.Executing;
            // Rank is at least 1, even outside a running ability.
            int rank = Mathf.Max(1, AbilityRunner.ExecutingRank);
            // The rank and remaining time of the live mark are weighed against the new one. Only
            // ApplyDebuff makes this check, while ApplyNamedDebuff always overwrites.
            if (list.TryGetValue(id, out var existing)
                && Auras.Resolve(existing.Rank, existing.Until - Time.time, rank, duration) == Auras.Result.AlreadyStronger)
                return;

            // A debuff's text is its ability's text unless it has a name of its own.
            string shown = DebuffNames.TryGetValue(id, out string named) ? named : ability?.Name ?? id;
            // The shown name comes from DebuffNames first, then the ability's name, then the raw
            // id.
            list[id] = new Debuff
            {
                Taken = taken,
                Dealt = dealt,
                Until = Time.time + duration,
                Name = shown,
                Ability = ability?.Name,
                Icon = ability?.IconItem,
                OverTime = id.StartsWith("dot:"),
                Rank = rank
            };
            // A fresh mark clears any earlier drop record for it.
            Dropped.Remove(DropKey(target, id));
            // Any new or replaced mark makes the debuff row repaint.
            DebuffsVersion++;
            // Publish the mark so other clients see it too.
            Auras.Offer(Player.m_localPlayer, target, id, rank, duration);
            // Damage-over-time marks get no lingering visual.
            if (!id.StartsWith("dot:")) SpellFx.Persist(Player.m_localPlayer, target, duration);
        }

        /// <summary>
        /// Applies a mark under an explicit name and icon rather than the executing ability's.
        /// </summary>
        public static void ApplyNamedDebuff(Character target, string id, string name, string icon,
            float taken, float dealt, float duration)
        {
            if (target == null) return;
            int key = target.GetInstanceID();
            if (!Debuffs.TryGetValue(key, out var list)) Debuffs[key] = list = new Dictionary<string, Debuff>();
            // Rank is left at its default of 1, matching the rank published below.
            list[id] = new Debuff
            {
                Taken = taken,
                Dealt = dealt,
                Until = Time.time + duration,
                Name = name ?? id,
                Ability = name,
                Icon = icon,
                OverTime = id.StartsWith("dot:")
            };
            // A fresh mark clears any earlier drop record for it.
            Dropped.Remove(DropKey(target, id));
            DebuffsVersion++;
            // See ApplyDebuff.
            Auras.Offer(Player.m_localPlayer, target, id, 1, duration);
        }

        public static bool HasDotOn(Character c)
        {
            if (c == null || !Debuffs.TryGetValue(c.GetInstanceID(), out var list)) return false;
            // Expired marks are skipped here but not removed.
            foreach (Debuff d in list.Values) if (d.OverTime && Time.time < d.Until) return true;
            return false;
        }

        /// <summary>
        /// Maps "instanceId|markId" to the Time.time of the drop.
        /// </summary>
        static readonly Dictionary<string, float> Dropped = new Dictionary<string, float>();

        public static string LastDropped = "";

        static string DropKey(Character c, string id) => c.GetInstanceID() + "|" + id;

        /// <summary>Removes one mark from a target and remembers when and why it was dropped.</summary>
        public static void DropDebuff(Character target, string id, string why)
        {
            if (target == null || id == null) return;
            Dropped[DropKey(target, id)] = Time.time;
            LastDropped = id + ":" + why;
            // Past 256 entries the whole map is emptied, including the entry just written.
            // DroppedSince then returns false for every earlier drop.
            if (Dropped.Count > 256) Dropped.Clear();
            // The version bumps only if the mark was actually there.
            if (Debuffs.TryGetValue(target.GetInstanceID(), out var list) && list.Remove(id)) DebuffsVersion++;
        }

        /// <summary>
        /// Inclusive: a drop at exactly `since` counts.
        /// </summary>
        public static bool DroppedSince(Character target, string id, float since) =>
            target != null && id != null && Dropped.TryGetValue(DropKey(target, id), out float t) && t >= since;

        public static void MarkDot(Character target, float duration)
        {
            AbilityDef ability = AbilityRunner.Executing;
            // Outside a running ability nothing is marked. Each ability keeps one over-time mark
            // per target, "dot:" plus its name.
            if (ability != null) ApplyDebuff(target, "dot:" + ability.Name, 1f, 1f, duration);
        }

        /// <summary>
        /// The marks shown on a character: this player's own debuffs, plus, on non-players when
        /// enabled, the marks other players published. Capped at the display maximum.
        /// </summary>
        public static List<BuffDisplay.Shown> DebuffsOn(Character c)
        {
            var shown = OwnDebuffsOn(c);
            // Own marks come first, so they survive the cap before any published ones.
            if (c != null && !(c is Player) && Auras.CapOn) AddPublished(c, shown);
            if (shown.Count > Auras.MaxDebuffs) shown.RemoveRange(Auras.MaxDebuffs, shown.Count - Auras.MaxDebuffs);
            return shown;
        }

        static void AddPublished(Character c, List<BuffDisplay.Shown> shown)
        {
            // With no local player this is None. Entries with a None caster are then kept, because
            // the skip below requires a real caster.
            var me = Player.m_localPlayer != null ? Player.m_localPlayer.GetZDOID() : ZDOID.None;
            // a.Ends is in server seconds. Time.time stands in only when there is no network
            // instance.
            double server = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
            foreach (Auras.Entry a in Auras.Decode(c))
            {
                if (a.Caster == me && !a.Caster.IsNone()) continue;   // our own came through OwnDebuffsOn
                var def = Auras.Def(a.Id, true);
                // Drops the 4-character "dot:" prefix to show the ability name.
                string name = a.Id.StartsWith("dot:") ? a.Id.Substring(4) : def.Name;
                shown.Add(new BuffDisplay.Shown
                {
                    Id = name, Left = (float)(a.Ends - server), Rank = a.Rank,
                    Info = new BuffDisplay.Info
                    {
                        Name = name, Text = (a.Caster.IsNone() ? "" : "From another player") + (def.Type != 0 ? "\n" + def.Type : ""),
                        Icon = null
                    }
                });
            }
        }

        static List<BuffDisplay.Shown> OwnDebuffsOn(Character c)
        {
            var shown = new List<BuffDisplay.Shown>();
            if (c == null || !Debuffs.TryGetValue(c.GetInstanceID(), out var list)) return shown;
            // Iterates a copy of the keys, because expired entries are removed during the loop.
            foreach (string id in list.Keys.ToList())
            {
                Debuff d = list[id];
                if (Time.time >= d.Until) { list.Remove(id); continue; }

                var lines = new List<string>();
                // The 1.001 / .999 margins hide float noise. Taken 1.25 shows "25% more"; Dealt .7
                // shows "30% less".
                if (d.Taken > 1.001f) lines.Add(string.Format("Takes {0}% more damage from you", Mathf.RoundToInt((d.Taken - 1f) * 100f)));
                if (d.Dealt < .999f) lines.Add(string.Format("Deals {0}% less damage", Mathf.RoundToInt((1f - d.Dealt) * 100f)));
                if (d.OverTime) lines.Add("Takes damage over time from you");
                // Id is the ability name when there is one.
                shown.Add(new BuffDisplay.Shown { Id = d.Ability ?? d.Name, Left = d.Until - Time.time, Rank = d.Rank,
                    Info = new BuffDisplay.Info { Name = d.Name, Text = string.Join("\n", lines.ToArray()), Icon = d.Icon } });
            }
            // Frees the character's entry once it holds no marks.
            if (list.Count == 0) Debuffs.Remove(c.GetInstanceID());
            // Longest time left comes first.
            shown.Sort((a, b) => b.Left.CompareTo(a.Left));
            return shown;
        }

        /// <summary>Product of every live debuff that makes a victim take more / deal less.</summary>
        public static float TakenMultiplier(Character target) => Product(target, d => d.Taken);
        public static float DealtMultiplier(Character attacker) => Product(attacker, d => d.Dealt);

        /// <summary>Per-debuff enumeration so an EXPIRED mark stops counting the moment it
        /// expires, whether or not its bar has been repainted since.</summary>
        static float Product(Character c, System.Func<Debuff, float> f)
        {
            if (c == null || !Debuffs.TryGetValue(c.GetInstanceID(), out var list)) return 1f;
            float m = 1f;
            // Expired marks count as 1 the instant they lapse, even before the display prunes
            // them. Two live marks of 1.2 and 1.1 give 1.32.
            foreach (Debuff d in list.Values.ToList()) if (Time.time < d.Until) m *= f(d);
            return m;
        }

        // --- Friend or foe ---

        public static bool Hostile(Player p, Character c) => Combat.Hostile(p, c);

        /// <summary>
        /// Reused by every search. Callers get their own list from ToList, so keeping a result is
        /// fine.
        /// </summary>
        static readonly List<Character> Buffer = new List<Character>();

        // --- Area ---

        public static List<Character> EnemiesNear(Player p, Vector3 center, float radius)
        {
            Buffer.Clear();
            Character.GetCharactersInRange(center, radius, Buffer);
            return Buffer.Where(c => Hostile(p, c)).ToList();
        }

        /// <summary>A chain starting at <paramref name="first"/>: each link is the enemy nearest
        /// the previous one, within <paramref name="jump"/>, not already in the chain.</summary>
        public static List<Character> Chain(Player p, Character first, int count, float jump)
        {
            var chain = new List<Character>();
            // The search is centred on the latest link, within `jump`, nearest it, and skips
            // members already in the chain. It stops at `count` or when no candidate is left.
            // `first` is not checked for hostility. A null first or a count of 0 gives an empty
            // chain.
            for (Character c = first; c != null && chain.Count < count;
                 c = EnemiesNear(p, c.transform.position, jump).Where(x => !chain.Contains(x))
                     .OrderBy(x => Vector3.Distance(x.transform.position, chain.Last().transform.position)).FirstOrDefault())
                chain.Add(c);
            return chain;
        }

        /// <summary>Closest other enemy within a radius of a point.</summary>
        public static Character NearestOther(Player p, Vector3 center, float radius, Character except) =>
            EnemiesNear(p, center, radius).Where(c => c != except)
                .OrderBy(c => Vector3.Distance(c.transform.position, center)).FirstOrDefault();

        /// <summary>Injured players near the caster other than <paramref name="except"/>, lowest
        /// health share first.</summary>
        public static List<Player> MostInjured(Player p, float range, Player except, int count) =>
            Combat.PlayersNear(p, range)
                .Where(x => x != except && x.GetHealth() < x.GetMaxHealth())
                .OrderBy(x => x.GetHealthPercentage()).Take(count).ToList();

        /// <summary>Spawns a tamed, temporary companion beside the caster that follows them and
        /// is removed after <paramref name="duration"/> seconds. Only the instance's owner may
        /// delete it, so the teardown claims ownership first.</summary>
        public static bool Summon(Player p, string prefabName, float duration, int level = 1)
        {
            GameObject prefab = ZNetScene.instance?.GetPrefab(prefabName);
            if (prefab == null) return false;
            // Two metres to the caster's right.
            Vector3 at = p.transform.position + p.transform.right * 2f;
            GameObject go = Object.Instantiate(prefab, at, p.transform.rotation);
            var c = go.GetComponent<Character>();
            // A prefab without a Character is destroyed and reported as failed.
            if (c == null) { Object.Destroy(go); return false; }

            c.SetTamed(true);
            if (level > 1) c.SetLevel(level);
            go.GetComponent<MonsterAI>()?.SetFollowTarget(p.gameObject);
            ValheimMMO.World.MobLevels.MarkSummoned(c);
            SpellFx.BurstAt(p, at, 0f);

            // If the companion is already gone (Unity null), nothing happens. The claim must come
            // before Destroy, because only the owner may delete it.
            Combat.After(duration, () =>
            {
                if (go == null) return;
                ZNetView view = go.GetComponent<ZNetView>();
                if (view != null && view.IsValid())
                { view.ClaimOwnership(); ZNetScene.instance.Destroy(go); }
            });
            return true;
        }

        /// <summary>Removes harmful status effects; returns how many were removed.</summary>
        public static int Purge(Player p)
        {
            int removed = 0;
            // Each listed effect counts at most once.
            foreach (string name in Harmful)
                if (p.GetSEMan().RemoveStatusEffect(name.GetStableHashCode(), true)) removed++;
            return removed;
        }

        // --- Resurrection ---

        /// <summary>Registers the resurrection RPC: a spirit accepts it from a party member or
        /// from the server.</summary>
        public static void RegisterRpcs(ZRoutedRpc rpc)
        {
            rpc.Register<string>("ValheimMMO_Resurrect", (sender, casterName) =>
            {
                Player p = Player.m_localPlayer;
                // Ignored unless the local player is currently a spirit.
                if (p == null || !World.DeathSystem.IsSpirit(p)) return;

                // Only real, non-simulated members count. The shown name then comes from the party
                // list; otherwise the sent name is passed through CleanName.
                Party.PartyMember member = Party.PartyManager.Members
                    .FirstOrDefault(m => !m.Simulated && m.PeerId == sender);
                if (member == null && !Server.RpcGuard.FromServer(sender)
                    && Server.RpcGuard.Refuse("ValheimMMO_Resurrect", sender, "not a party member")) return;

                World.DeathSystem.ResurrectedBy(p, member?.Name ?? Party.PartyManager.CleanName(casterName));
            });
        }

        /// <summary>Sends a resurrection to the fallen party member nearby; returns their name,
        /// or null when nobody fallen is near.</summary>
        public static string ResurrectNearby(Player p, float range)
        {
            Party.PartyMember fallen = FallenNearby(p, range);
            if (fallen == null) return null;

            // Routed straight to the fallen player's peer, carrying the caster's name.
            ZRoutedRpc.instance?.InvokeRoutedRPC(fallen.PeerId, "ValheimMMO_Resurrect", p.GetPlayerName());
            return fallen.Name;
        }

        /// <summary>The fallen party member a resurrection would take: the selected fallen
        /// member when in range, otherwise the first fallen member in range.</summary>
        public static Party.PartyMember FallenNearby(Player p, float range)
        {
            // 0 when the selected target is not a player.
            long selected = ValheimMMO.WowHud.TargetTracker.Selected is Player sel
                ? ValheimMMO.WowHud.TargetTracker.PeerOf(sel) : 0L;

            Party.PartyMember nearest = null;
            foreach (Party.PartyMember m in Party.PartyManager.Members)
            {
                if (m.Simulated || Party.PartyManager.Self(m)) continue;
                if (!Party.PartyManager.Status.TryGetValue(m.PeerId, out var st)) continue;
                // Needs a fresh status that reports the member as a spirit.
                if (!st.Fresh || !st.Spirit) continue;
                // Range is measured to the corpse, not to where the spirit stands.
                if (Vector3.Distance(st.Corpse, p.transform.position) > range) continue;
                // The selected member wins at once. Otherwise the first match in party order is
                // used.
                if (m.PeerId == selected) return m;
                if (nearest == null) nearest = m;
            }
            return nearest;
        }

        public static bool AnyFallenNearby(Player p, float range)
        {
            if (FallenNearby(p, range) != null) return true;
            p.Message(MessageHud.MessageType.TopLeft, "No fallen party member nearby");
            return false;
        }

        // --- Traps ---

        /// <summary>
        /// A mine: ground effects at the spot, armed after <paramref name="armTime"/>, then a
        /// burst of damage on every enemy in range once one steps in, within its lifetime.
        /// </summary>
        public static void Trap(Player p, Vector3 pos, float radius, float damage, Combat.Dmg kind,
            float armTime, float lifetime, System.Action<Vector3> onFire = null)
        {
            // Read once at placement, so the placing, firing and stopping visuals all use the same
            // path.
            bool covered = SpellFx.Covered;
            if (covered)
                SpellFx.Ground(p, pos, radius, lifetime, null);         // puffs the whole life
            else
                AbilityFx.CleaveHit(pos + Vector3.up * .2f);
            // The mastery bonus is fixed when the trap is placed.
            damage *= SpecMastery.TrapDamage(p);

            float until = Time.time + lifetime;
            // Once armed, the trap checks every .25 s until it fires once, the lifetime ends, or
            // the caster is gone.
            Combat.After(armTime, () => Arm());

            void Arm()
            {
                if (p == null || Time.time > until) return;
                if (EnemiesNear(p, pos, radius).Count > 0)
                {
                    if (covered)
                    {
                        SpellFx.StopGround(p, pos);
                        SpellFx.BurstAt(p, pos, radius + 1.5f);
                    }
                    else
                        AbilityFx.CleaveHit(pos + Vector3.up * .5f);

                    // Damage reaches 1.5 m past the trigger radius. A radius of 3 triggers within
                    // 3 m but hits within 4.5 m.
                    Combat.Area(p, pos, radius + 1.5f, damage, 30f, false, kind, Skills.SkillType.ElementalMagic);
                    onFire?.Invoke(pos);
                    return;
                }
                Combat.After(.25f, Arm);
            }
        }

        /// <summary>
        /// Pulses area damage <paramref name="ticks"/> times, <paramref name="interval"/> seconds
        /// apart, at a fixed point or around the caster.
        /// </summary>
        public static void RepeatArea(Player p, Vector3? center, float radius, float damage,
            int ticks, float interval, Combat.Dmg kind, Skills.SkillType skill, bool fx = true)
        {
            // All ticks are scheduled up front, the first at once. Four ticks one second apart
            // land at 0, 1, 2 and 3 s.
            for (int k = 0; k < ticks; k++)
            {
                Combat.After(k * interval, () =>
                {
                    if (p == null || p.IsDead()) return;
                    // A null center follows the caster, read again on every tick.
                    AreaPulse(p, center ?? p.transform.position, radius, damage, kind, skill, fx);
                });
            }
        }

        /// <returns>How many were hit, for the cast's summary line.</returns>
        public static int AreaPulse(Player p, Vector3 center, float radius, float damage,
            Combat.Dmg kind, Skills.SkillType skill, bool fx = true)
        {
            // With fx false, only the damage is dealt.
            if (fx && SpellFx.Covered)
                SpellFx.TickAt(p, center, null);
            else if (fx)
                AbilityFx.CleaveHit(center + Vector3.up * .3f);
            return Combat.Area(p, center, radius, damage, 10f, false, kind, skill);
        }
    }
}
