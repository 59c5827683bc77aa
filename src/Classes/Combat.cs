using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using ValheimMMO.Battlegrounds;
using ValheimMMO.Loot;
using ValheimMMO.Npcs;
using ValheimMMO.Pvp;
using ValheimMMO.Server;
using ValheimMMO.Quests;
using ValheimMMO.Stats;
using ValheimMMO.Guilds;
using ValheimMMO.Party;
using ValheimMMO.Territory;
using ValheimMMO.World;
using ValheimMMO.WowHud;
using ValheimMMO.Npcs.Traders;
using UnityEngine;

namespace ValheimMMO.Classes
{
    /// <summary>Delayed damage and self effects: bleed, delayed strike, ground slam.
    ///          Timers live on the client.</summary>
    [HarmonyPatch]
    public static class Combat
    {
        public const float FacingHalfAngle = 90f;

        public const float CastMinStaminaPct = 0.05f;
        private static float _nextRefusal;

        // Refusal messages
        public const string MustFace = "You must face your target.";
        public const string TooTired = "Too tired to cast.";
        public const string NoTarget = "You have no target.";

        /// <summary>Melee skills reach about 6 units past your center</summary>
        public const float MeleeReachMax = 6f;

        public static bool RawDamage;
        public static bool AbilityHit;

        public const Skills.SkillType Spell = Skills.SkillType.ElementalMagic;
        public const float SpellFrostSlow = 3f;
        public const float HexMark = 0.0237f;
        public const float HexSlowPct = 0.25f;
        public const float HexSlowSeconds = 2f;
        public const float HexSlowLockout = 4f;
        internal const string HexFreeKey = "ValheimMMO_hexfree";

        private static float _absorb;
        private static float _absorbUntil;
        private static float _steadyUntil;

        /// <summary>Gathers one delayed or bonus hit. Each entry has its own Kind, so a
        ///          melee empower never fires on a spell and the other way around.</summary>
        public static void AddEmpower(Empower e, float duration)
        {
            Empowers.RemoveAll(x => x.Id == e.Id);   // refresh, never stack
            e.Expires = Time.time + duration;
            // An empower armed without its own ability takes the one in the current spell context.
            e.Ability ??= SpellFx.Context;
            Empowers.Add(e);
        }

        public static bool HasEmpower(string id)
        {
            return Empowers.Exists(e => e.Id == id && Time.time < e.Expires);
        }

        public static float ConsumeEmpowers(Character target, HitData hit, bool melee, bool ranged)
        {
            float bonus = 0f;
            // Walks backwards because entries are removed inside the loop. Expired entries are
            // pruned only here.
            for (int i = Empowers.Count - 1; i >= 0; i--)
            {
                Empower e = Empowers[i];
                if (Time.time >= e.Expires) { Empowers.RemoveAt(i); continue; }

                // Any matches melee or ranged alike. A hit that is neither matches nothing and
                // spends no charge.
                bool fits = (e.Kind == Combat.NextHit.Melee && melee)
                         || (e.Kind == Combat.NextHit.Ranged && ranged)
                         || (e.Kind == Combat.NextHit.Any && (melee || ranged));
                if (!fits) continue;

                bonus += e.DamageBonus;
                // ExecuteBelow is a health fraction. Example: bonus 10, execute 20, below 0.35
                // against a target at 0.30 returns 30.
                if (e.ExecuteBonus > 0f && target.GetHealthPercentage() < e.ExecuteBelow)
                    bonus += e.ExecuteBonus;
                if (e.Poison > 0f) hit.m_damage.m_poison += e.Poison;
                if (e.Stagger) { hit.m_staggerMultiplier *= 8f; hit.m_pushForce += 40f; }
                // The bleed total is split over six ticks one second apart, so a Bleed of 30
                // starts at 5 per tick before Dot scales it.
                if (e.Bleed > 0f) Dot(target, e.Bleed / 6f, 6, 1f);

                string ability = e.Ability;
                if (ability != null && Player.m_localPlayer != null)
                    SpellFx.As(ability, () => { SpellFx.HitOn(Player.m_localPlayer, target, null); return true; });
                if (e.Splash > 0f && Player.m_localPlayer != null)
                {
                    // Caster, position, splash and ability are copied out, because the entry may
                    // be removed before the delayed splash runs.
                    Player me = Player.m_localPlayer;
                    Vector3 at = target.transform.position;
                    float splash = e.Splash;
                    // The splash lands 0.05 seconds later on foes within 5 units of where the
                    // target stood, never on the struck target.
                    After(CastMinStaminaPct, delegate
                    {
                        foreach (Character c in AbilityKit.EnemiesNear(me, at, 5f))
                            if (c != target)
                            {
                                Direct(me, c, splash, 5f, false, true);
                                // The cleave effect plays only when the SpellFx call returns
                                // false.
                                if (!SpellFx.As(ability, () => SpellFx.Element(me, c, Dmg.Pierce)))
                                    AbilityFx.CleaveHit(c.GetCenterPoint());
                            }
                    });
                }

                // Charges counts the fitting hits still to come. An entry armed with 3 fires on
                // three hits, then drops.
                if (--e.Charges <= 0) Empowers.RemoveAt(i);
            }
            return bonus;
        }

        /// <summary>Runs something a moment from now. The single path that settles pending
        ///          damage on removal hangs on this, so anything that echoes later is logged
        ///          here rather than at each of a dozen call sites.</summary>
        public static void After(float seconds, Action run)
        {
            // Tagging happens first and the SpellFx wrapper goes around it, so the damage source
            // is set while the wrapped effect runs.
            if (DamageCapture.Active) run = Tagged(DamageCapture.Source, run);
            run = SpellFx.Wrap(run);
            Scheduled.Add(new Pending { At = Time.time + seconds, Run = run });
        }

        /// <summary>Carries where this effect was queued from, so damage dealt later still
        ///          lists as the ability and not as Unspecified.</summary>
        static Action Tagged(string source, Action run) => () =>
        {
            string before = DamageCapture.Source;
            DamageCapture.Source = source;
            DamageCapture.Deferred++;
            // Restored in finally so a throwing effect does not leave later damage attributed to
            // this ability.
            try { run(); }
            finally { DamageCapture.Source = before; DamageCapture.Deferred--; }
        };

        public static void Dot(Character target, float perTick, int ticks, float interval)
        {
            Player caster = Player.m_localPlayer;
            // An ongoing effect that ticks on its own, scaled by the caster's mastery and spell power
            if (caster != null)
                perTick *= SpecMastery.DotMultiplier(caster, AbilityRunner.Executing?.Name);
            // Spell power is added after the mastery multiplier, so the flat part is not
            // multiplied. Both are fixed once, at application, for every tick.
            if (caster != null)
                perTick += ValheimMMO.Stats.CombatTable.DotSpellPowerPerTick(caster, ticks, ticks * interval);
            AbilityKit.MarkDot(target, ticks * interval);
            // Without an executing ability the id is null.
            string auraId = AbilityRunner.Executing != null ? "dot:" + AbilityRunner.Executing.Name : null;
            float since = Time.time;
            SpellFx.Persist(caster, target, ticks * interval);
            // The first tick comes one interval after application. Six ticks at 1 second land at 1
            // through 6 seconds.
            for (int i = 1; i <= ticks; i++)
                Combat.After(i * interval, () =>
                {
                    // The application went out of range and was dropped; this echo is stale
                    if (AbilityKit.DroppedSince(target, auraId, since)) return;
                    if (target == null || target.IsDead() || Player.m_localPlayer == null) return;
                    Combat.Direct(Player.m_localPlayer, target, perTick, 0f, true);
                    SpellFx.TickAt(Player.m_localPlayer, target.GetCenterPoint(), target);
                });
        }

        /// <summary>Heals a fraction of the player's maximum health on each tick.</summary>
        public static void Hot(Player p, float fractionPerTick, int ticks, float interval)
        {
            for (int i = 1; i <= ticks; i++)
                After(i * interval, () =>
                {
                    // Reads maximum health when each tick lands, not at cast time. Example: 0.05
                    // per tick on 200 maximum heals 10.
                    if (p != null && !p.IsDead()) p.Heal(p.GetMaxHealth() * fractionPerTick, true);
                });
        }

        public static void Tick()
        {
            // With no local player, pending effects and armed empowers are dropped rather than
            // kept for a later session.
            if (Player.m_localPlayer == null) { Scheduled.Clear(); Empowers.Clear(); return; }
            // Backwards: a scheduled effect is allowed to queue more of them.
            for (int i = Scheduled.Count - 1; i >= 0; i--)
                if (Time.time >= Scheduled[i].At)
                {
                    Action run = Scheduled[i].Run;
                    // Removed before running, so an effect that throws is logged once rather than
                    // retried every frame. Entries queued by run land past index i and wait for
                    // the next Tick.
                    Scheduled.RemoveAt(i);
                    try { run(); } catch (Exception ex) { Plugin.Log.LogWarning("Scheduled ability effect failed: " + ex.Message); }
                }
        }

        /// <summary>Valid offensive target for this player, right now</summary>
        public static bool Hostile(Player p, Character c)
        {
            // Players are settled by CanPvP before any creature test, so duel immunity and tamed
            // status never apply to them.
            if (c == null || c == p || c.IsDead()) return false;
            if (c is Player other) return CanPvP(p, other);
            if (DuelClient.CreatureImmune(c, p)) return false;   // a guardian of the duel field
            if (c.IsTamed()) return false;                       // pets, wolves, deers: never hostile
            return !FriendlyNpc(c);
        }

        /// <summary>Quest NPCs, camp wardens: cast as peaceful, never charge</summary>
        public static bool FriendlyNpc(Character c)
        {
            if (c == null || c is Player) return false;
            if (c.GetFaction() == Character.Faction.Players) return true;              // Haldor kind
            if (QuestCompanion.Of(c) != null) return true;
            if (ValheimMMO.World.CampGuard.IsGuard(c)) return true;
            if (TraderUnit.IsUnit(c)) return true;
            return c.GetComponentInParent<QuestNpc>() != null;
        }

        /// <summary>PvP is allowed when both players have it switched on and neither stands
        ///          in a city. Guild mates never, same as entering a dungeon or capital.</summary>
        public static bool CanPvP(Player a, Player b)
        {
            if (a == null || b == null || a == b) return false;
            // A battleground decides first, before duels, flags, cities and guilds.
            if (BgClient.Decide(a, b, out bool bgRules)) return bgRules;
            // A duel owns the whole decision: no city, zone or flag test stands
            // between two opponents.
            if (DuelClient.Decide(a, b, out bool fought)) return fought;
            if (!a.IsPVPEnabled() || !b.IsPVPEnabled()) return false;
            if (NoPvp(a.transform.position) || NoPvp(b.transform.position)) return false;
            if (GuildClient.IsGuildmate(a.GetPlayerName()) && GuildClient.IsGuildmate(b.GetPlayerName()))
                return false;
            // Members of your party are never PvP targets
            var vOwner = b.GetComponent<ZNetView>();
            // A player without a valid view resolves to peer 0. Simulated party members never
            // count.
            long vPeer = vOwner != null && vOwner.IsValid() ? vOwner.GetZDO().GetOwner() : 0;
            return !PartyManager.Members.Any(m => !m.Simulated && m.PeerId == vPeer);
        }

        /// <summary>
        /// A forced PvP zone overrides a no-PvP area at the same spot.
        /// </summary>
        static bool NoPvp(Vector3 p) => Access.NoPvpAt(p) && !PvpZones.ForcedAt(p);

        /// <summary>Non attackable player: alive, and no PvP between them</summary>
        public static bool Friendly(Player p, Player other)
        {
            return other != null && !other.IsDead() && !CanPvP(p, other) && !DuelClient.SupportBlocked(p, other);
        }

        /// <summary>Nearest hostile within reach, facing auto-switch included</summary>
        public static Character FrontTarget(Player p, float range, float halfAngle = 60f)
        {
            // Tab's focus first: still alive, reachable and faced means tapping
            // attacks what you chose.
            Character targeted = TargetTracker.Enemy(p);
            if (Hostile(p, targeted) && InReach(p, targeted, range))
            {
                if (Facing(p, targeted)) return targeted;
                // Marks only this frame, so NotFacingNow reports the facing refusal to callers in
                // the same frame and to nothing after it.
                _notFacingFrame = Time.frameCount;
                return null;   // tab target exists, but behind you: no cast, and SAY so
            }

            Buffer.Clear();
            // Melee ranges search 3 units further, because InReach subtracts the target's radius.
            // A range of 4 searches 7.
            Character.GetCharactersInRange(p.transform.position, range <= 6f ? range + 3f : range, Buffer);
            Character best = null;
            float bestDist = float.MaxValue;
            Vector3 look = p.transform.forward;
            // Flattened so camera pitch never changes which targets count as in front.
            look.y = 0;

            foreach (Character c in Buffer)
            {
                if (!Hostile(p, c) || !InReach(p, c, range)) continue;
                Vector3 to = c.transform.position - p.transform.position;
                to.y = 0;
                // The default half angle of 60 gives a 120 degree cone. Distance is measured
                // centre to centre along the ground.
                if (Vector3.Angle(look, to) > halfAngle) continue;
                if (to.magnitude < bestDist) { best = c; bestDist = to.magnitude; }
            }
            return best;
        }

        /// <summary>Faces the target. A cast needs this, not mere nearness: otherwise
        ///          facing away still fires, and a heal reaches the mob beside the tank.</summary>
        public static bool Facing(Player p, Character c)
        {
            Vector3 to = c.transform.position - p.transform.position;
            to.y = 0;
            // On top of it or behind it: nothing to face, nothing to refuse
            if (to.magnitude <= c.GetRadius() + 0.5f) return true;
            Vector3 look = p.transform.forward;
            look.y = 0;
            // A half angle of 90 accepts anything in the front half plane.
            return Vector3.Angle(look, to) <= Combat.FacingHalfAngle;
        }

        public static bool TooTiredToCast(Player p)
        {
            // A maximum stamina of 0 never counts as tired. With 100 maximum, 4.9 stamina is too
            // tired.
            return p != null && p.GetMaxStamina() > 0 && p.GetStamina() < p.GetMaxStamina() * Combat.CastMinStaminaPct;
        }

        /// <summary>Refusal, rate limited</summary>
        public static void RefuseCast(Player p, string text)
        {
            if (p == null || Time.time < _nextRefusal) return;
            // One message per 1.5 seconds across all texts. Refusals inside that window are
            // dropped, not queued.
            _nextRefusal = Time.time + 1.5f;
            p.Message(MessageHud.MessageType.TopLeft, text);
        }

        /// <summary>True when your tab target exists but faces away from you.</summary>
        public static bool TargetBehind(Player p, bool onAllies)
        {
            Character t = onAllies ? TargetTracker.Friend(p) : TargetTracker.Selected;
            if (t == null || t == p || t.IsDead()) return false;
            if (!onAllies && !Hostile(p, t)) return false;
            return !Facing(p, t);
        }

        /// <summary>Set while a front target check fails on facing rather than distance or
        ///          absence, so the caller can say why instead of searching for a substitute.</summary>
        public static bool NotFacingNow => _notFacingFrame == Time.frameCount;
        /// <summary>
        /// Starts at -1 so no frame matches before the first refusal.
        /// </summary>
        static int _notFacingFrame = -1;

        public static bool InReach(Player p, Character c, float range)
        {
            Vector3 to = c.transform.position - p.transform.position;   // signed height first
            // Beyond melee reach the plain straight distance decides
            if (range > Combat.MeleeReachMax) return to.magnitude <= range;
            float height = to.y;
            to.y = 0;
            // A melee only connects with what is actually in reach along the ground,
            // not with what overhangs you: one floor up is further than it looks.
            float reachHeight = SlopeCombat.MeleeReachHeight?.Value ?? 2.5f;
            // Ground distance counts to the target's edge. Height is allowed from -reachHeight up
            // to reachHeight plus a quarter of the target's height: with 2.5 and a 2 unit tall
            // target, from -2.5 to 3.0, both ends excluded.
            return to.magnitude - c.GetRadius() <= range && height > -reachHeight && height < reachHeight + c.GetHeight() * 0.25f;
        }

        /// <summary>
        /// Adds to whatever is already there rather than replacing it. Any kind not listed goes to
        /// slash.
        /// </summary>
        internal static void SetDamage(ref HitData.DamageTypes d, Dmg kind, float amount)
        {
            switch (kind)
            {
                case Dmg.Pierce: d.m_pierce += amount; break;
                case Dmg.Blunt: d.m_blunt += amount; break;
                case Dmg.Fire: d.m_fire += amount; break;
                case Dmg.Frost: d.m_frost += amount; break;
                case Dmg.Lightning: d.m_lightning += amount; break;
                case Dmg.Spirit: d.m_spirit += amount; break;
                case Dmg.Poison: d.m_poison += amount; break;
                default: d.m_slash += amount; break;
            }
        }

        public static void Direct(Player p, Character target, float damage, float push,
                                  bool raw = false, bool pierce = false, Dmg kind = Dmg.Slash,
                                  Skills.SkillType skill = Skills.SkillType.None)
        {
            Vector3 dir = target.transform.position - p.transform.position;
            dir.y = 0;
            var hit = new HitData
            {
                m_point = target.GetCenterPoint(),
                m_dir = dir.normalized,
                m_pushForce = push,
                m_skill = skill
            };
            // pierce overrides kind whatever kind was passed.
            SetDamage(ref hit.m_damage, pierce ? Dmg.Pierce : kind, damage);
            hit.SetAttacker(p);

            // These statics are read by the damage hooks while target.Damage runs. The finally
            // clears them even when Damage throws, so later hits are not misread as ability hits.
            RawDamage = raw;
            AbilityHit = true;   // so our own recompute does not run a second time
            try { target.Damage(hit); }
            finally { RawDamage = false; AbilityHit = false; }
        }

        public static int Area(Player p, Vector3 center, float radius, float damage, float push,
                               bool pierce = false, Dmg kind = Dmg.Slash, Skills.SkillType skill = Skills.SkillType.None)
        {
            Buffer.Clear();
            Character.GetCharactersInRange(center, radius, Buffer);
            int hits = 0;
            // Cleave, Sweeping Strike, Thunderclap and the rest fan out from ONE swing,
            // so this is where multi-target is decided.
            bool area = ValheimMMO.Stats.CombatTable.InArea;
            ValheimMMO.Stats.CombatTable.InArea = true;
            try
            {
                // Walks a copy, because Buffer is one shared static list and any use of it during
                // the damage below cannot then change the list being iterated.
                foreach (Character c in Buffer.ToList())
                    if (Hostile(p, c))
                    {
                        Direct(p, c, damage, push, false, pierce, kind, skill);
                        if (!SpellFx.Element(p, c, pierce ? Dmg.Pierce : kind)) AbilityFx.CleaveHit(c.GetCenterPoint());
                        hits++;
                    }
            }
            finally { ValheimMMO.Stats.CombatTable.InArea = area; }
            return hits;
        }

        /// <summary>Fires one homing projectile, on hit does the damage. The bolt looks and
        ///          flies exactly like a vanilla charged spell, so the whole effect comes from
        ///          the weapon (fireball, ice shard, lightning, bone shard, black shard).</summary>
        public static bool Bolt(Player p, string sourceItem, float damage, Dmg kind,
                                float speed = 40f, float range = 40f,
                                Action<Character> onHit = null, float blast = -1f, float mark = 0f)
        {
            GameObject staff = ObjectDB.instance?.GetItemPrefab(sourceItem);
            var atk = (staff == null) ? null : staff.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack;
            var prefab = atk?.m_attackProjectile;

            // A narrower 25 degree half angle than the default target cone.
            Character target = FrontTarget(p, range, 25f);
            if (target == null) { NeedTarget(p); return false; }

            // Spawned shots carry a snapshot, returned here, of this caster's remote
            // buffs, so they travel as that character.
            onHit = SpellFx.Wrap(onHit);

            // No projectile on this item: fall back to an instant hit so old abilities
            // keep working until their weapon gets a shot model.
            if (prefab == null || DamageCapture.Active)
            {
                if (target == null) { NeedTarget(p); return false; }
                Direct(p, target, damage, 10f, false, false, kind, Skills.SkillType.ElementalMagic);   // false: spell mastery applies
                SpellFx.HitOn(p, target);
                onHit?.Invoke(target);
                return true;
            }

            Vector3 aim = target != null ? target.GetCenterPoint() : AimPoint(p, range);
            Vector3 dir = aim - p.GetCenterPoint();
            dir.y = 0;
            // Falls back to the caster's facing when the target is within about 0.1 units
            // horizontally.
            dir = dir.sqrMagnitude > 0.01f ? dir.normalized : p.transform.forward;

            // Spawns just outside the caster's radius and slightly raised, so the shot does not
            // start inside the caster.
            Vector3 pos = p.GetCenterPoint() + dir * (p.GetRadius() + 0.5f) + Vector3.up * 0.3f;
            // Unlike dir, this keeps height, so the shot can climb or dip toward the aim point.
            Vector3 shotDir = (aim - pos).normalized;
            GameObject go = GameObject.Instantiate(prefab, pos, Quaternion.LookRotation(shotDir));

            var proj = go.GetComponent<Projectile>();
            if (proj == null) { GameObject.Destroy(go); return false; }

            proj.m_spawnOnHit = null;
            // blast can only shrink the prefab's area, never grow it. A negative value leaves it,
            // and 0 removes it.
            if (blast >= 0f) proj.m_aoe = Mathf.Min(proj.m_aoe, blast);
            proj.m_onlySpawnedProjectilesDealDamage = false;

            // The projectile carries this hit, so the damage kind is ours to choose.
            // m_skillRaiseAmount carries the caller's mark, by which a hex's bolt is told apart.
            var hit = new HitData { m_skill = Skills.SkillType.ElementalMagic, m_pushForce = 10f, m_skillRaiseAmount = mark };
            SetDamage(ref hit.m_damage, kind, damage);

            SpellFx.Travel(p, go);   // before Setup: the projectile copies it when it launches
            proj.Setup(p, shotDir * speed, -1f, hit, null, null);
            if (ValheimMMO.Stats.CombatTable.SpellPowerOn)
                ValheimMMO.Stats.CombatTable.QueueBolt(ValheimMMO.Stats.CombatTable.Coefficient(
                    AbilityRunner.Executing, blast > 0f, AbilityRunner.ChannelTicking),
                    Time.time + range / speed + 1f);
            // Expires half a second after the expected flight time. Range 40 at speed 40 is 1
            // second of flight, so the entry lasts 1.5.
            if (onHit != null) PendingBolts.Add(new PendingBolt { OnHit = onHit, Expires = Time.time + range / speed + 0.5f });
            return true;
        }

        /// <summary>Fires when any projectile lands; converts a pending shot to our elemental hit</summary>
        public static void OnSpellHit(Character target, HitData hit)
        {
            // Expired entries are pruned first, so a bolt that missed never claims a later hit.
            PendingBolts.RemoveAll(b => Time.time > b.Expires);
            if (PendingBolts.Count == 0) return;
            if (hit.m_skill != Skills.SkillType.ElementalMagic || RawDamage || Wands.IsShot(hit)) return;
            // Callbacks are handed out in firing order, not matched to the projectile that landed:
            // the oldest live one goes to whichever qualifying hit arrives first.
            var b = PendingBolts[0];
            PendingBolts.RemoveAt(0);
            b.OnHit(target);
        }

        public static void NeedTarget(Player p)
        {
            p.Message(MessageHud.MessageType.TopLeft, NotFacingNow ? "You must face your target" : "No enemy in range");
        }

        static bool IsHex(HitData hit)
            => hit != null && Mathf.Approximately(hit.m_skillRaiseAmount, HexMark);

        /// <summary>Identify a hex's bolt before RPC_Damage consumes it: already-frosted
        ///          targets keep their existing frost (no slow on top, no in-place refresh)</summary>
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        [HarmonyPrefix]
        static void Character_RPC_Damage_Pre(Character __instance, HitData hit, ref bool __state)
        {
            // RPC_Damage applies frost itself, so whether the target was frosted before this hit
            // can only be read here. The postfix receives the answer through __state.
            __state = IsHex(hit) && __instance.GetSEMan()?.GetStatusEffect(SEMan.s_statusEffectFrost) != null;
        }

        /// <summary>Frost damage from a spell (Ice Lance) keeps its frost slow on the target
        ///          for at least the slow duration</summary>
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        [HarmonyPostfix]
        static void Character_RPC_Damage_FrostSlow(Character __instance, HitData hit, bool __state)
        {
            // Only player-cast elemental frost on creatures is handled here.
            if (hit == null || __instance is Player || hit.m_skill != Skills.SkillType.ElementalMagic
                || hit.m_damage.m_frost <= 0 || hit.GetAttacker() is not Player) return;

            if (IsHex(hit)) { HexSlow(__instance, hit, __state); return; }

            var frost = __instance.GetSEMan()?.GetStatusEffect(SEMan.s_statusEffectFrost) as SE_Frost;
            if (frost == null) return;

            const float baseSeconds = 3f;
            float seconds = baseSeconds * (hit.GetAttacker() == Player.m_localPlayer ? SpecMastery.SlowDuration(Player.m_localPlayer) : 1f);
            // GetDuration is the time already elapsed, so setting the ttl to elapsed plus seconds
            // leaves exactly that many seconds. Example: elapsed 4, remaining 1, seconds 3 gives a
            // ttl of 7 and 3 seconds left. A longer remaining frost is left alone.
            if (frost.GetRemaningTime() < seconds)
                frost.m_ttl = frost.GetDuration() + seconds;
        }

        /// <summary>Applies Hex's 25 percent movement slow, at most once per lockout</summary>
        public static void HexSlow(Character target, HitData hit, bool hadFrost)
        {
            var sem = target.GetSEMan();
            var view = target.GetComponent<ZNetView>();
            if (sem == null || view == null || !view.IsValid() || ZNet.instance == null) return;

            // Frost that this hex bolt just applied is taken off, and frost the target already had
            // stays. This runs even while the lockout below is still active.
            if (!hadFrost)
                sem.RemoveStatusEffect(SEMan.s_statusEffectFrost, true);

            long tick = ZNet.instance.GetTime().Ticks;
            if (tick < view.GetZDO().GetLong(HexFreeKey, 0)) return;
            const float baseSeconds = HexSlowSeconds;
            float seconds = baseSeconds * (hit.GetAttacker() == Player.m_localPlayer ? SpecMastery.SlowDuration(Player.m_localPlayer) : 1f);
            var effect = ScriptableObject.CreateInstance<SE_HexSlow>();
            effect.name = SE_HexSlow.Name;
            effect.m_ttl = seconds;
            sem.AddStatusEffect(effect, false, 0, 0f, -1);
            // The lockout is stored on the ZDO so every peer sees it. There are 10,000,000 ticks
            // per second, so a 2 second slow locks further slows out for 6 seconds from now.
            view.GetZDO().Set(HexFreeKey, tick + (long)((seconds + HexSlowLockout) * 10000000));
        }

        /// <summary>A heal reads the same stat sheet as damage, so it is recomputed by the
        ///          same formula: Mastery stat toward Mastery damage, mastery trees regardless,
        ///          the class's own healing.</summary>
        public static float HealAmount(Player p, float baseAmount)
        {
            StatSheet sheet = StatCalculator.Get(p);
            ClassDef cls = ClassRegistry.Of(p);
            // Example: Intellect 40 and Mastery 10 give (20 + 10) / 100, a scale of 1.3 before
            // trees and spec. The tree sum is in percent, while the two spec terms are added as
            // fractions.
            float scale = 1f + (sheet[StatType.Intellect] * 0.5f + StatCalculator.Mastery(sheet)) / 100f
                        + MasteryTrees.Sum(p, Fx.HealingDone) / 100f + MasteryTrees.SpecHealing(p)
                        + SpecMastery.HealBonus(p);
            // Ascendance adds a flat 20 percent
            if (Buffs.IsActive("ascendance"))
                scale += 0.20f;
            return baseAmount * scale * (cls != null ? cls.HealScale : 1f);
        }

        /// <summary>Friendly target for a single-target heal: your focused ally, otherwise
        ///          the most hurt friendly player in front of you, or yourself</summary>
        public static Player HealTarget(Player p, float range)
        {
            Player focus = FriendlyTarget(p, range);
            if (focus != null) return focus;
            // A focus that failed on facing this frame stops the search, rather than falling back
            // to another player.
            if (NotFacingNow) return null;   // focus, mouseover and fallback all bow out
            PlayerBuffer.Clear();
            Player.GetPlayersInRange(p.transform.position, range, PlayerBuffer);
            // Starts from the caster and replaces only on strictly lower health, so ties keep the
            // caster.
            Player best = p;
            // Lowest health among friendly players ahead of you, yourself included.
            foreach (Player m in PlayerBuffer)
                if (Friendly(p, m) && (m == p || Facing(p, m)) && m.GetHealthPercentage() < best.GetHealthPercentage())
                    best = m;
            return best;
        }

        public static Player HealTargetOrSay(Player p, float range)
        {
            Player t = HealTarget(p, range);
            if (t == null) NeedTarget(p);
            return t;
        }

        /// <summary>The player you tab-targeted, intact as your ally</summary>
        public static Player FriendlyTarget(Player p, float range)
        {
            Player focus = TargetTracker.Friend(p);
            if (focus == null || focus.IsDead()) return null;
            if (Vector3.Distance(focus.transform.position, p.transform.position) > range) return null;
            // Your own focus needs no facing
            if (focus != p && !Facing(p, focus)) { _notFacingFrame = Time.frameCount; return null; }
            return focus;
        }

        public static void Heal(Player p, Player target, float baseAmount)
        {
            // Returns silently: no heal, threat or effect.
            if (DuelClient.SupportBlocked(p, target)) { return; }   // no healing into a duel

            float amount = HealAmount(p, baseAmount);
            float before = target.GetHealthPercentage();
            if (target.GetHealth() < target.GetMaxHealth())
                StaveLine.OnHealLanded(target, before);
            // Held threat: clamped to what actually fits, so a heal into a full bar
            // holds nothing (TableAll.FormulaHealing)
            CreatureAI.ReportHeal(p, target, Mathf.Min(amount, Mathf.Max(0f, target.GetMaxHealth() - target.GetHealth())));
            target.Heal(amount, true);   // true: show a popup
            // Records the full scaled amount, not the part that fitted.
            NoteHeal(target, amount);
            SpecMastery.OnHeal(p, amount);
            // Item effects that trigger on a heal
            ItemEffects.OnHeal(p, target, amount);
            // The plain heal effect only when the ability brings none of its own
            if (!SpellFx.Healed(p, target))
                AbilityFx.SecondWind(target);
        }

        /// <summary>Who was healed last, by how much and when.</summary>
        public static void NoteHeal(Player target, float amount)
        {
            LastHealTarget = target != null ? target.GetPlayerName() : null;
            LastHealAmount = amount;
            LastHealAt = Time.time;
            if (DamageCapture.Active) DamageCapture.NoteHeal(amount);
        }

        public static float LastHealAt = -1f;
        public static string LastHealTarget;
        public static float LastHealAmount;

        public static List<Player> PlayersNear(Player p, float range)
        {
            var hits = new List<Player>();
            Player.GetPlayersInRange(p.transform.position, range, hits);
            // The caster is always considered. Friendly still drops them when dead or
            // support-blocked.
            if (!hits.Contains(p)) hits.Add(p);
            return hits.Where(x => Friendly(p, x)).ToList();
        }

        /// <summary>Group heal to every friendly player in range, including self.</summary>
        public static int GroupHeal(Player p, float range, float baseAmount)
        {
            PlayerBuffer.Clear();
            Player.GetPlayersInRange(p.transform.position, range, PlayerBuffer);
            if (!PlayerBuffer.Contains(p)) PlayerBuffer.Add(p);
            int healed = 0;
            foreach (Player m in PlayerBuffer)
                if (Friendly(p, m))
                {
                    // Each player receives the full base amount, not a share. Friendly already
                    // excludes support-blocked players, so the count matches the heals made.
                    Heal(p, m, baseAmount);
                    healed++;
                }
            return healed;
        }

        /// <summary>Heal over time, ticked on the target by delayed calls</summary>
        public static void HotOn(Player caster, Player target, float total, int ticks, float interval)
        {
            // Scaled once at cast time. Later stat changes do not alter the remaining ticks.
            float perTick = HealAmount(caster, total) / ticks;
            // The whole course is recorded at cast, before any tick lands.
            NoteHeal(target, perTick * ticks);
            SpellFx.Persist(caster, target, ticks * interval);
            for (int i = 1; i <= ticks; i++)
                After(i * interval, () =>
                {
                    if (target == null || target.IsDead()) return;
                    // Held like every strike, at its own size (TableAll.FormulaHealing):
                    // a hot into a full bar holds nothing
                    CreatureAI.ReportHeal(caster, target, Mathf.Min(perTick, Mathf.Max(0f, target.GetMaxHealth() - target.GetHealth())));
                    target.Heal(perTick, true);   // true: show a popup
                });
        }

        /// <summary>Absorb: soaks incoming hits before your health pool.
        ///          Expires by time, one active at a time</summary>
        public static float AbsorbLeft => Time.time < _absorbUntil ? _absorb : 0f;

        public static void AddAbsorb(float amount, float duration)
        {
            // The larger of the remaining and new absorb wins, and its timer restarts from now.
            // Example: 50 left plus a new 30 keeps 50 for the new duration.
            _absorb = Mathf.Max(AbsorbLeft, amount);
            _absorbUntil = Time.time + duration;
            SpellFx.Persist(Player.m_localPlayer, Player.m_localPlayer, duration);
        }

        /// <summary>Blocks voluntary movement while your cast is in flight. Damage,
        ///          slows and knocks from other sources still move you.</summary> 
        public static void Steady(float duration) => _steadyUntil = Mathf.Max(_steadyUntil, Time.time + duration);
        /// <summary>
        /// Holds only while a cast is actually in progress.
        /// </summary>
        public static bool SteadyCasting => Time.time < _steadyUntil && AbilityRunner.Casting != null;

        /// <summary>Soaks up to the remaining absorb, returns the damage fraction that got through (0 to 1)</summary>
        public static float Absorb(float incoming)
        {
            float left = AbsorbLeft;
            if (left <= 0f || incoming <= 0f) return 1f;
            float used = Mathf.Min(left, incoming);
            _absorb = left - used;
            // An emptied absorb also drops its timer.
            if (_absorb <= 0f) _absorbUntil = 0f;
            // Example: 30 absorb against 100 incoming uses all 30 and returns 0.7.
            return (incoming - used) / incoming;
        }

        /// <summary>
        /// Shared scratch lists. Every user clears them before filling.
        /// </summary>
        private static readonly List<Character> Buffer = new List<Character>();
        private static readonly List<Player> PlayerBuffer = new List<Player>();
        /// <summary>
        /// The target field is private, hence the field reference.
        /// </summary>
        private static readonly AccessTools.FieldRef<MonsterAI, Character> TargetCreature =
            AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
        private static readonly List<PendingBolt> PendingBolts = new List<PendingBolt>();
        private static readonly List<Empower> Empowers = new List<Empower>();
        private static readonly List<Pending> Scheduled = new List<Pending>();

        /// <summary>One armed next-hit effect. Ticks on the client that owns it,
        ///          like every other skill timing here.</summary>
        public class Empower
        {
            public string Id;
            public NextHit Kind;
            public float DamageBonus;          // flat, added to the resolved hit
            public float Poison;               // extra poison damage
            public float Bleed;                // bleed: DoT spread over six ticks
            public bool Stagger;
            public float Splash;               // damage to foes around the struck one
            public float ExecuteBonus;
            /// <summary>
            /// Fraction of maximum health, compared with GetHealthPercentage.
            /// </summary>
            public float ExecuteBelow = 0.35f;
            public int Charges = 1;
            public float Expires;
            public string Ability;             // styles the sparks, the heal pulse, the hit
        }

        public enum NextHit { None, Melee, Ranged, Any }

        /// <summary>Damage types a skill packet can carry.</summary>
        public enum Dmg { Slash, Pierce, Blunt, Fire, Frost, Lightning, Spirit, Poison }

        private struct Pending { public float At; public Action Run; }

        /// <summary>Server side command for one TAUNT: the creature's zdo id and the
        ///          caster's. Aim it at whoever owns the creature: only the owner's
        ///          write of its target sticks.</summary>
        const string TauntRpc = "ValheimMMO_Taunt";

        /// <summary>Reach the routed taunt is checked against.</summary>
        const float TauntReach = 80f;

        public static void RegisterRpcs(ZRoutedRpc rpc)
        {
            rpc.Register<ZDOID, ZDOID>(TauntRpc, (sender, creatureId, playerId) =>
            {
                // The guard runs before anything is applied or forwarded.
                if (!RpcGuard.OwnerRouted(TauntRpc, sender, playerId, creatureId, TauntReach, false, true)) return;
                ZDO zdo = ZDOMan.instance?.GetZDO(creatureId);
                if (zdo == null) return;
                long me = ZDOMan.GetSessionID();
                long owner = zdo.GetOwner();
                // Not ours: a client passes it on to the server, the server to the
                // owning peer. Ours or unowned: apply it here.
                if (owner != me && owner != 0)
                {
                    long target = ZNet.instance != null && ZNet.instance.IsServer()
                        ? owner : ZNet.instance?.GetServerPeer()?.m_uid ?? 0;
                    // Never sent back to the sender or to itself, so a request cannot loop.
                    if (target != 0 && target != sender && target != me)
                        ZRoutedRpc.instance.InvokeRoutedRPC(target, TauntRpc, creatureId, playerId);
                    return;
                }
                GameObject cObj = ZNetScene.instance?.FindInstance(creatureId), pObj = ZNetScene.instance?.FindInstance(playerId);
                var ai = cObj != null ? cObj.GetComponent<MonsterAI>() : null;
                var caster = pObj != null ? pObj.GetComponent<Character>() : null;
                if (ai != null && caster != null) ApplyTaunt(ai, caster);
            });
        }

        private static void ApplyTaunt(MonsterAI ai, Character target)
        {
            // Threat before target: SelectBestAttacker would put a great threat on someone else.
            var creature = ai.GetComponent<Character>();
            // Threat is set before the target, so SelectBestAttacker does not move attention
            // straight back to someone with more threat.
            if (creature != null && target is Player) Threat.Taunt(creature, target);
            TargetCreature(ai) = target;  // the game does not public this either
            ai.Alert();
        }

        /// <summary>Taunts every hostile creature within the radius; returns how many.</summary>
        public static int Taunt(Player p, float radius)
        {
            Buffer.Clear();
            Character.GetCharactersInRange(p.transform.position, radius, Buffer);
            int n = 0;
            foreach (Character c in Buffer)
                if (Hostile(p, c) && TauntTarget(p, c)) n++;
            return n;
        }

        /// <summary>Takes one mob's attention by the zdo owner's hand, which is the
        ///          only hand that can: applied here when we own it, otherwise sent
        ///          to its owner.</summary>
        public static bool TauntTarget(Player p, Character c)
        {
            if (p == null || c == null || c is Player) return false;

            var ai = c.GetComponent<MonsterAI>();
            var zdo = c.GetComponent<ZNetView>();
            if (ai == null || zdo == null || !zdo.IsValid()) return false;

            // Returns true once sent, whether or not the owner later applies it, so Taunt counts
            // requests.
            if (zdo.IsOwner()) ApplyTaunt(ai, p);
            else ZRoutedRpc.instance?.InvokeRoutedRPC(zdo.GetZDO().GetOwner(), TauntRpc, zdo.GetZDO().m_uid, p.GetZDOID());
            return true;
        }

        /// <summary>A target spell lands on the enemy nearest well to your front.
        ///          Ground spell point that follows terrain, no clipping under floors</summary>
        public static Vector3 GroundTarget(Player p, float range)
        {
            Character front = FrontTarget(p, range, 30f);
            // Lands at the enemy's feet, not its centre.
            return front != null ? front.transform.position : AimPoint(p, range);
        }

        /// <summary>Where the camera is actually looking, out to maxRange, stopping at any obstacle</summary>
        public static Vector3 AimPoint(Player p, float maxRange)
        {
            Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : p.transform;
            int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            // The ray reaches 10 further because it starts at the camera behind the player. The
            // hit is accepted only within maxRange of the player.
            if (Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, maxRange + 10f, mask) &&
                Vector3.Distance(hit.point, p.transform.position) <= maxRange)
                return hit.point;
            Vector3 point = p.transform.position + cam.forward * maxRange;
            // The fallback point is dropped onto the ground height below it.
            if (ZoneSystem.instance != null) point.y = ZoneSystem.instance.GetGroundHeight(point);
            return point;
        }

        private class PendingBolt { public Action<Character> OnHit; public float Expires; }

        /// <summary>Hex's 25% movement reduction</summary>
        public class SE_HexSlow : StatusEffect
        {
            public const string Name = "ValheimMMO_hexslow";
            public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
                => speed *= 0.75f;
        }
    }
}
