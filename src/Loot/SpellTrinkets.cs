/*
 * Casts spell-like trinket effects for the local player: an absorb ward, temporary tamed summons,
 * a three-point damage area, and a vengeance buff that strikes back at attackers. Cast is the
 * single entry point, and Run dispatches by spell id to the matching effect. Ward and vengeance
 * also reach nearby real party members through routed RPCs, so RegisterRpcs must run on every
 * client for allies to receive them. The static Last* fields, Log and the summon list are shared
 * state across casts and are overwritten by each cast.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ValheimMMO.Classes;
using ValheimMMO.Party;

namespace ValheimMMO.Loot
{
    /// <summary>Trinkets that act like spells: ward, summons, roots and vengeance.
    /// Never usable in a duel or the arena.</summary>
    public static class SpellTrinkets
    {
        public const string Ward = "ward", Thralls = "thralls", Roots = "roots",
            Troll = "troll", Spirits = "spirits", Vengeance = "vengeance";
        // Ward absorbs 15% of the wearer's max HP, scaled by the heal curve
        // relative to level 47.
        public const float WardFraction = 0.15f, WardRange = 15f, WardTargets = 4;
        /// <summary>
        /// The absorb is scaled by LevelFactor, so a caster at this combat level gets exactly
        /// WardFraction of max HP, for example 30 on a 200 HP wearer.
        /// </summary>
        public const int WardRefLevel = 47;
        public const float VengeanceRange = 5f, VengeanceDamage = 25f, VengeancePerTarget = 1f, VengeanceDefaultDuration = 45f;
        public const string VengeanceRpc = "ValheimMMO_SpellVengeance";
        public const float RootDamage = 10f, RootRadius = 3f, RootSpread = 2.5f;
        public const float RootInterval = 2f;
        public const int RootCount = 3;

        /// <summary>
        /// These fields record the outcome of the most recent cast or refusal. LastRefusal is
        /// cleared at the start of every Cast, so it only ever describes the latest attempt.
        /// </summary>
        public static string LastSpell, LastRefusal;
        public static float LastManaSpent, LastAbsorb, LastVengeance;
        public static int LastAllies, VengeanceBolts;

        public static bool Known(string id) => All.Contains(id);
        public static readonly string[] All = { Ward, Thralls, Roots, Troll, Spirits, Vengeance };
        public static readonly List<string> Log = new List<string>();

        public static int SummonCount
        {
            // Unity's overloaded equality treats destroyed objects as null, so summons that died
            // or were despawned elsewhere are pruned before counting.
            get { Summons.RemoveAll(g => g == null); return Summons.Count; }
        }
        private static readonly List<GameObject> Summons = new List<GameObject>();

        /// <summary>Non-empty reason if spell trinkets can't be used here.</summary>
        public static string RefusedHere(Player p)
        {
            if (Battlegrounds.BgClient.InArena) return "Spell trinkets can't be used in the arena";
            if (Pvp.DuelClient.InDuel(p)) return "Spell trinkets can't be used in a duel";
            return null;
        }

        /// <summary>Cast the equipped spell trinket as def. Honours GCD + mana.</summary>
        public static bool Cast(Player p, Specials.OnUse def)
        {
            LastRefusal = null;
            // Bad input, a dead caster or an unknown spell fails silently with no message and no
            // LastRefusal.
            if (p == null || p.IsDead() || def == null || !Known(def.Spell)) return false;
            string why = RefusedHere(p);
            if (why != null) return Refuse(p, why);
            if (def.Gcd && AbilityRunner.GlobalCooldownRemaining > 0f) { LastRefusal = "global cooldown"; return false; }
            // Mana is only checked and charged when the class actually uses Mana; other resource
            // types cast for free.
            bool spend = def.Mana > 0 && ClassResource.Type == ResourceType.Mana;
            if (spend && !ClassResource.Has(def.Mana)) return Refuse(p, "Not enough Mana");
            int level = Progression.LevelSync.CombatLevel(p);
            // The effect runs before mana is spent and the global cooldown starts. A cast that
            // fails inside Run, such as having no target or a missing prefab, therefore costs
            // nothing and starts no cooldown.
            if (!Run(p, def, level)) return false;
            LastManaSpent = 0f;
            if (spend) { ClassResource.Spend(def.Mana); LastManaSpent = def.Mana; }
            if (def.Gcd) AbilityRunner.StartGlobalCooldown();
            LastSpell = def.Spell;
            Log.Add(def.Id);
            // The log keeps at most the 100 newest ids, dropping the oldest first.
            if (Log.Count > 100) Log.RemoveAt(0);
            p.Message(MessageHud.MessageType.TopLeft, def.Name);
            return true;
        }

        private static bool Refuse(Player p, string why)
        {
            LastRefusal = why;
            p.Message(MessageHud.MessageType.TopLeft, why);
            return false;
        }

        private static bool Run(Player p, Specials.OnUse def, int level)
        {
            switch (def.Spell)
            {
                case Ward: return CastWard(p, def, level);
                case Thralls: return Summon(p, def, new[] { "Skeleton_Friendly", "Skeleton_Friendly" }, level);
                case Troll: return Summon(p, def, new[] { "Troll_Summoned" }, level);
                case Spirits: return Summon(p, def, new[] { "Wolf_spiritcaller", "Wolf_spiritcaller", "Boar_spiritcaller" }, level);
                case Roots: return CastRoots(p, def, level);
                case Vengeance: return CastVengeance(p, def);
            }
            // Unreachable for ids that pass Known, except the ids in All that have no case here.
            return false;
        }

        /// <summary>Heal-scaled magnitude vs the L47 reference.</summary>
        public static float LevelFactor(int level) =>
            Mathf.Clamp(AbilityKit.HealAt(level) / AbilityKit.HealAt(WardRefLevel), 0.1f, 2f);

        /// <summary>The caster first, then nearby real party members, nearest first,
        /// up to max of them.</summary>
        private static List<Player> Group(Player p, float range, int max)
        {
            List<PartyMember> party = PartyManager.Members;
            // The caster is always at index 0, and up to max others follow, so callers use Skip(1)
            // to reach the allies alone.
            var list = new List<Player> { p };
            list.AddRange(Combat.PlayersNear(p, range)
                .Where(x => x != p)
                .Where(x => party.Any(m => !m.Simulated
                    && m.PeerId == WowHud.TargetTracker.PeerOf(x)))
                .OrderBy(x => Vector3.Distance(x.transform.position, p.transform.position))
                .Take(max));
            return list;
        }

        private static bool CastWard(Player p, Specials.OnUse def, int level)
        {
            // A trinket with no positive duration defaults to a 10 second ward.
            float dur = def.Duration > 0 ? def.Duration : 10f;
            float factor = LevelFactor(level);
            Combat.AddAbsorb(p.GetMaxHealth() * WardFraction * factor, dur);
            LastAbsorb = Combat.AbsorbLeft;
            AbilityFx.ShowBuffPublic(p, def.Id, def.Name, def.Text, def.Icon, dur);
            AbilityFx.Shimmer(p);
            LastAllies = 0;
            // Each ally's absorb uses that ally's own max HP, scaled by the caster's factor, and
            // up to 4 allies are reached.
            foreach (Player ally in Group(p, WardRange, (int)WardTargets).Skip(1))
            {
                long peer = WowHud.TargetTracker.PeerOf(ally);
                // Players with no known peer id are skipped and do not count toward LastAllies.
                if (peer == 0) continue;
                ZRoutedRpc.instance?.InvokeRoutedRPC(peer, WardRpc,
                    ally.GetMaxHealth() * WardFraction * factor, dur);
                LastAllies++;
            }
            return true;
        }

        public const string WardRpc = "ValheimMMO_SpellWard";

        public static void RegisterRpcs(ZRoutedRpc rpc)
        {
            rpc.Register<float, float>(WardRpc, (sender, amount, duration) =>
            {
                Player me = Player.m_localPlayer;
                // On the receiving side the ward is ignored when the receiver is dead or cannot
                // use spell trinkets where they stand.
                if (me == null || me.IsDead() || RefusedHere(me) != null) return;
                // The receiver bounds whatever it is sent: the absorb is held between 0 and 60% of
                // its own max HP, and the duration between 1 and 20 seconds.
                Combat.AddAbsorb(Mathf.Clamp(amount, 0f, me.GetMaxHealth() * 0.6f),
                    Mathf.Clamp(duration, 1f, 20f));
            });
            rpc.Register<float, string>(VengeanceRpc, (sender, duration, onUse) =>
            {
                Player me = Player.m_localPlayer;
                if (me == null || me.IsDead() || RefusedHere(me) != null) return;
                // Only a trinket id is sent, and the receiver looks up its display data locally.
                // An id that does not resolve to a vengeance trinket is dropped.
                var use = ValheimMMO.Loot.Specials.FindOnUse(onUse);
                if (use == null || use.Spell != Vengeance) return;
                StartVengeance(me, Mathf.Clamp(duration, 1f, 90f), use.Name, use.Text, use.Icon);
            });
        }

        /// <summary>True while vengeance is running. Each attacker is struck back
        /// at most once per second.</summary>
        public static bool VengeanceActive => Time.time < _vengeanceUntil;
        private static float _vengeanceUntil;
        /// <summary>
        /// Maps each attacker to the time it can next be struck back. This enforces the
        /// one-strike-per-second limit.
        /// </summary>
        private static readonly Dictionary<Character, float> VengeanceReady =
            new Dictionary<Character, float>();

        private static bool CastVengeance(Player p, Specials.OnUse def)
        {
            float dur = def.Duration > 0 ? def.Duration : VengeanceDefaultDuration;
            LastAllies = 0;
            LastVengeance = dur;
            StartVengeance(p, dur, def.Name, def.Text, def.Icon);
            foreach (Player ally in Group(p, VengeanceRange, 4).Skip(1))
            {
                long peer = WowHud.TargetTracker.PeerOf(ally);
                // Allies who are dead, have no peer id, or whose support is blocked by duel rules
                // are skipped.
                if (peer == 0 || ally.IsDead() || Pvp.DuelClient.SupportBlocked(p, ally)) continue;
                ZRoutedRpc.instance?.InvokeRoutedRPC(peer, VengeanceRpc, dur, def.Id);
                LastAllies++;
            }
            AbilityFx.Shimmer(p);
            return true;
        }

        private static void StartVengeance(Player me, float duration, string name, string text, string icon)
        {
            _vengeanceUntil = Time.time + duration;
            // Clearing the per-attacker timers means a fresh vengeance can hit back at once, even
            // at an attacker struck less than a second ago.
            VengeanceReady.Clear();
            AbilityFx.ShowBuffPublic(me, Vengeance, name, text, icon, duration);
        }

        public static void OnDamageTaken(Player p, HitData hit)
        {
            if (p == null || hit == null || !VengeanceActive || hit.GetTotalDamage() <= 0f
                || RefusedHere(p) != null) return;
            Character attacker = hit.GetAttacker();
            // Only living non-player attackers trigger a strike. Self-damage and player hits never
            // do.
            if (attacker == null || attacker == p || attacker.IsPlayer() || attacker.IsDead()) return;
            if (VengeanceReady.TryGetValue(attacker, out float ready) && Time.time < ready) return;
            // Once more than 64 attackers are tracked, entries that are destroyed or past their
            // ready time are pruned. This keeps the map from growing over long fights.
            if (VengeanceReady.Count > 64)
                VengeanceReady.Keys.Where(k => k == null || Time.time > VengeanceReady[k])
                    .ToList().ForEach(k => VengeanceReady.Remove(k));
            VengeanceReady[attacker] = Time.time + 1f;
            // The base of 25 is scaled by the damage curve at the victim's own combat level.
            float damage = VengeanceDamage * AbilityKit.DmgAt(Progression.LevelSync.CombatLevel(p));
            VengeanceBolts++;
            Character who = attacker;
            // A short delay before the bolt lands.
            Combat.After(0.15f, () =>
            {
                // Both sides are checked again when the delayed bolt fires, since either may have
                // died or been destroyed during the delay.
                if (who != null && !who.IsDead() && p != null && !p.IsDead())
                    Combat.Direct(p, who, damage, 0f, true, false,
                        Combat.Dmg.Frost, Skills.SkillType.None);
            });
        }

        /// <summary>Three staggered damage areas (centre plus two around it) at the
        /// target in front of the caster.</summary>
        private static bool CastRoots(Player p, Specials.OnUse def, int level)
        {
            Character host = Combat.FrontTarget(p, VengeanceDamage, 30f);
            if (host == null)
            {
                Combat.NeedTarget(p);
                LastRefusal = "no target";
                return false;
            }
            float duration = def.Duration > 0f ? def.Duration : 12f;
            float damage = RootDamage * AbilityKit.DmgAt(level);
            // Ticks run every 2 seconds over the duration: the default 12 seconds gives 6 ticks,
            // and any very short duration still gets at least 1.
            int ticks = Mathf.Max(1, Mathf.RoundToInt(duration / 2f));
            Vector3 center = host.transform.position;
            for (int i = 0; i < 3; i++)
            {
                float a = i * 2f * Mathf.PI / 3f;
                // The angles are 0°, 120° and 240°, but the first area has no offset, so it sits
                // on the target. The other two sit 2.5 units from it at 120° and 240°.
                Vector3 at = center + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * (i == 0 ? 0f : RootSpread);
                AbilityKit.RepeatArea(p, at, 3f, damage, ticks, 2.0f, Combat.Dmg.Frost, Skills.SkillType.ElementalMagic, true);
            }
            return true;
        }

        /// <summary>Despawn every summon and invalidate pending dismiss timers.</summary>
        public static void DismissSummons()
        {
            // A copy of the list is iterated so Despawn can run over every entry before the list
            // is cleared.
            foreach (GameObject go in Summons.ToList()) Despawn(go);
            Summons.Clear();
            // Bumping the counter makes any pending timer from an earlier summon a no-op.
            _summonSet++;
        }

        private static void Despawn(GameObject go)
        {
            if (go == null) return;
            ZNetView nv = go.GetComponent<ZNetView>();
            // A networked summon is claimed first so this client may destroy it through the
            // network scene. Local-only objects are destroyed directly.
            if (nv != null && nv.IsValid()) { nv.ClaimOwnership(); ZNetScene.instance.Destroy(go); }
            else UnityEngine.Object.Destroy(go);
        }

        /// <summary>Bumped on each dismissal so a cast's timer only dismisses its
        /// own set of summons.</summary>
        private static int _summonSet;

        private static bool Summon(Player p, Specials.OnUse def, string[] prefabs, int level)
        {
            // Every prefab must exist before anything spawns, so a spell never summons only part
            // of its group.
            if (ZNetScene.instance == null || prefabs.Any(n => ZNetScene.instance.GetPrefab(n) == null))
            {
                p.Message(MessageHud.MessageType.TopLeft, "Nothing answers");
                LastRefusal = "prefab missing";
                return false;
            }
            // Summoning always replaces the previous set, and the set number is read only after
            // that dismissal bumps it.
            DismissSummons();
            int set = _summonSet;
            float duration = def.Duration > 0 ? def.Duration : 30f;
            for (int i = 0; i < prefabs.Length; i++)
            {
                // Summons are spread 1.8 units apart, centred on the caster's facing. Three
                // prefabs land at -1.8, 0 and 1.8 to the right; two land at -0.9 and 0.9; one
                // lands at 0.
                float side = (i - (prefabs.Length - 1) * 0.5f) * 1.8f;
                Vector3 at = p.transform.position + p.transform.forward * 2f + p.transform.right * side;
                GameObject go = UnityEngine.Object.Instantiate(
                    ZNetScene.instance.GetPrefab(prefabs[i]), at, p.transform.rotation);
                Character ch = go.GetComponent<Character>();
                // Instances with no Character component are destroyed and skipped, so fewer
                // summons than prefabs may remain.
                if (ch == null) { UnityEngine.Object.Destroy(go); continue; }
                ch.SetTamed(true);
                go.GetComponent<MonsterAI>()?.SetFollowTarget(p.gameObject);
                ValheimMMO.World.MobLevels.MarkSummoned(ch);
                ValheimMMO.World.MobLevels.SetZoneLevel(ch, level);
                Summons.Add(go);
            }
            // The timer dismisses summons only if no dismissal or newer summon has happened since,
            // so an old timer cannot remove a later cast's summons.
            Combat.After(duration, () => { if (set == _summonSet) DismissSummons(); });
            AbilityFx.Shimmer(p);
            // The cast succeeds only when at least one summon was actually kept.
            return Summons.Count > 0;
        }
    }
}
