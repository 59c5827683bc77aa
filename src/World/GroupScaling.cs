/*
 * Replaces Valheim's hidden group scaling with a per-creature one. Harmony transpilers swap the
 * game's difficulty-scale calls inside Character.ApplyDamage and RPC_Damage for TakenHook and
 * DealtHook. Those hooks classify the creature, count the players near it or who recently hit it,
 * and return a multiplier. Extra health is applied as reduced damage taken (1 divided by the
 * health factor), and extra creature damage as a factor on its hits. If Bind has not run, every
 * setting falls back to its built-in default, and Vanilla and Describe return snapshots of both
 * schemes for inspection.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Core;

namespace ValheimMMO.World
{
    /// <summary>
    /// Creature health and damage scale with the players fighting or standing near them. Open world: +0.7 health
    /// and +0.05 damage each; zone bosses: +0.3 health; world event creatures: +0.3 health (their waves grow with the
    /// players already). Dungeon, raid and tamed creatures are excluded. Players within 40 m (3D) count, and so does
    /// anyone who hit the creature in the last 20 s and is within 100 m.
    /// </summary>
    [HarmonyPatch]
    public static class GroupScaling
    {
        /// <summary>
        /// None is for null and players, which the hooks leave to Valheim; Excluded creatures get
        /// per-player values of 0, so both of their scales stay at 1.
        /// </summary>
        public enum Kind { None, Open, ZoneBoss, Event, Excluded }

        /// <summary>
        /// CountAt counts a hitter only if its last hit is at most this many seconds old.
        /// </summary>
        public const float RecentHitSeconds = 20f;
        public const float RecentHitRange = 100f;

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> HealthPerPlayer, BossHealthPerPlayer, EventHealthPerPlayer, DamagePerPlayer, Range;
        internal static ConfigEntry<int> MaxPlayers;
        /// <summary>
        /// When above 0, this count overrides both Valheim's forced count and the measured one.
        /// </summary>
        public static int ForcePlayers;
        public static bool TestVanilla;
        /// <summary>
        /// Redirect sets these when it finds its call; Describe reports hooked only when both are
        /// set.
        /// </summary>
        public static bool TakenHooked, DealtHooked;

        public static void Bind(ConfigFile config)
        {
            Enabled = ServerConfig.Bind(config, "Tuning", "GroupScaling", true, "The mod's own group scaling replaces Valheim's hidden one (+30% health per player within 100 m, any height, up to 5). Off: Valheim's");
            HealthPerPlayer = ServerConfig.Bind(config, "Tuning", "GroupHealthPerPlayer", 0.7f, "Open world: a creature's health counts this much more per extra player fighting or near it (taken as less damage; 0.7: a group's kill time per player stays close to solo)");
            BossHealthPerPlayer = ServerConfig.Bind(config, "Tuning", "GroupBossHealthPerPlayer", 0.3f, "Zone bosses (Eikthyr ... the Fader): extra health per extra player (0.3 = what Valheim did, which their tuning assumed)");
            EventHealthPerPlayer = ServerConfig.Bind(config, "Tuning", "GroupEventHealthPerPlayer", 0.3f, "World event creatures: extra health per extra player (their waves already grow with the players; 0.3 = what Valheim did)");
            DamagePerPlayer = ServerConfig.Bind(config, "Tuning", "GroupDamagePerPlayer", 0.05f, "Open world, zone bosses and event creatures: their hits do this much more per extra player (Valheim: 0.04)");
            MaxPlayers = ServerConfig.Bind(config, "Tuning", "GroupScaleMaxPlayers", 6, "Group scaling counts at most this many players");
            Range = ServerConfig.Bind(config, "Tuning", "GroupScaleRange", 40f, "Players within this distance of a creature (3D: a dungeon above doesn't count) count for its group scaling, and anyone who hit it in the last 20 s within 100 m");
        }

        /// <summary>
        /// A null Enabled, as before Bind, counts as on; TestVanilla hands everything back to
        /// Valheim.
        /// </summary>
        public static bool On => !TestVanilla && (Enabled == null || Enabled.Value);
        /// <summary>
        /// Kept at 1 or more so that Clamp(n, 1, Max) always has a valid range.
        /// </summary>
        public static int Max => Mathf.Max(1, MaxPlayers?.Value ?? 6);

        static readonly AccessTools.FieldRef<Game, int> VanillaForce = AccessTools.FieldRefAccess<Game, int>("m_forcePlayers");
        static readonly MethodInfo VanillaTaken = AccessTools.Method(typeof(Game), nameof(Game.GetDifficultyDamageScaleEnemy));
        static readonly MethodInfo VanillaDealt = AccessTools.Method(typeof(Game), nameof(Game.GetDifficultyDamageScalePlayer));

        /// <summary>
        /// Tamed creatures and tag checks come before the boss check, so a tagged boss is Excluded
        /// or Event, never ZoneBoss; any non-empty tag without the "event|" prefix excludes the
        /// creature.
        /// </summary>
        public static Kind KindOf(Character c)
        {
            if (c == null || c is Player) return Kind.None;
            if (c.IsTamed()) return Kind.Excluded;
            if (Dungeons.DungeonMobs.IsDungeonMob(c) || Raids.RaidMob.IsTagged(c)) return Kind.Excluded;
            var ev = WorldEvents.WorldEventPatches.TagOf(c);
            if (ev.Length > 0) return ev.StartsWith("event|", System.StringComparison.Ordinal) ? Kind.Event : Kind.Excluded;
            if (c.IsBoss()) return Kind.ZoneBoss;
            return Kind.Open;
        }

        /// <summary>
        /// Negative settings are clamped to 0, so a scale can never shrink below 1 per player.
        /// </summary>
        public static float HealthPer(Kind k) => k switch
        {
            Kind.Open => Mathf.Max(0f, HealthPerPlayer?.Value ?? 0.7f),
            Kind.ZoneBoss => Mathf.Max(0f, BossHealthPerPlayer?.Value ?? 0.3f),
            Kind.Event => Mathf.Max(0f, EventHealthPerPlayer?.Value ?? 0.3f),
            _ => 0f
        };
        public static float DamagePer(Kind k) => k is Kind.Open or Kind.ZoneBoss or Kind.Event ? Mathf.Max(0f, DamagePerPlayer?.Value ?? 0.05f) : 0f;

        /// <summary>
        /// Counts are clamped to 1..Max before use; Open with 0.7 and 3 players gives 1 + 0.7 × 2 =
        /// 2.4, and 10 players with Max 6 gives 1 + 0.7 × 5 = 4.5.
        /// </summary>
        public static float HealthFactor(Kind k, int n) => 1f + HealthPer(k) * (Mathf.Clamp(n, 1, Max) - 1);
        public static float DamageFactor(Kind k, int n) => 1f + DamagePer(k) * (Mathf.Clamp(n, 1, Max) - 1);

        /// <summary>Valheim's own forced player count for its hidden scaling.</summary>
        public static int VanillaForced => Game.instance ? VanillaForce(Game.instance) : 0;

        /// <summary>The players counted for a creature: nearby ones plus anyone who hit it in the last 20 s within 100 m; overrides winning.</summary>
        public static int PlayersFor(Character c) => c == null ? 1
            : PlayersAt(c.transform.position, Progression.KillCredit.RecentAttackers(c));

        public static int PlayersAt(Vector3 pos, Dictionary<long, float> recent)
        {
            // The mod's forced count wins, then Valheim's m_forcePlayers, and only then the
            // measured count.
            int forced = ForcePlayers > 0 ? ForcePlayers : VanillaForced;
            // The clamp keeps the result at least 1, even when nobody is near.
            return Mathf.Clamp(forced > 0 ? forced : CountAt(pos, recent), 1, Max);
        }

        /// <summary>Nearby players plus anyone whose last hit was within 20 s and within 100 m.</summary>
        public static int CountAt(Vector3 pos, Dictionary<long, float> recent)
        {
            // The range is at least 1 m, and distances are compared squared to avoid square roots.
            float range = Mathf.Max(1f, Range?.Value ?? 40f);
            float sqr = range * range;
            // The recent-hit radius is the larger of Range and 100 m, so a Range of 150 also lets
            // hitters count out to 150 m.
            float recentSqr = Mathf.Max(range, RecentHitRange) * Mathf.Max(range, RecentHitRange);
            float now = Time.time;
            int n = 0;
            foreach (var p in Player.GetAllPlayers())
            {
                // Dead players and spirits are never counted, whether near or recent.
                if (p == null || p.IsDead() || DeathSystem.IsSpirit(p)) continue;
                float d = (p.transform.position - pos).sqrMagnitude;
                // A player inside the range counts whether or not it hit the creature.
                if (d <= sqr) { n++; continue; }
                // The attacker map is looked up only for players who are outside the range but
                // within the recent-hit radius.
                if (recent == null || recent.Count == 0 || d > recentSqr) continue;
                var owner = p.GetComponent<ZNetView>();
                var zdo = owner != null && owner.IsValid() ? owner.GetZDO() : null;
                // The map is keyed by the player's ZDO owner id and holds Time.time of the last
                // hit; a hit at 100 s still counts at 118 s (18 ≤ 20).
                if (zdo != null && recent.TryGetValue(zdo.GetOwner(), out float t) && now - t <= RecentHitSeconds) n++;
            }
            return n;
        }

        /// <summary>Our per-target scale for damage going *to* this character (vanilla's enemy factor replaced); 1 where the mod has none for it.</summary>
        public static float DamageTakenScale(Character c)
        {
            // The health factor becomes a damage divisor; an Open creature with 3 players takes 1
            // / 2.4 ≈ 0.4167 of each hit.
            var kind = KindOf(c);
            float per = HealthPer(kind);
            return per <= 0f ? 1f : 1f / HealthFactor(kind, PlayersFor(c));
        }

        /// <summary>Our per-attacker scale for a creature's hits (vanilla's player factor replaced); 1 where the mod has none for it.</summary>
        public static float DamageDealtScale(Character attacker)
        {
            // An Open creature with 3 players gets 1 + 0.05 × 2 = 1.1 on its hits; a kind with a
            // per-player value of 0 returns 1 without counting players.
            var kind = KindOf(attacker);
            float per = DamagePer(kind);
            return per <= 0f ? 1f : DamageFactor(kind, PlayersFor(attacker));
        }

        /// <summary>Replaces Game.GetDifficultyDamageScaleEnemy where creatures are damaged: our scale apart from players.</summary>
        public static float TakenHook(Game g, Vector3 pos, Character self)
            => !On || self == null || self is Player ? g.GetDifficultyDamageScaleEnemy(pos) : DamageTakenScale(self);

        /// <summary>
        /// Scales by the creature that made the hit; hits from players, hits with no attacker, or
        /// scaling switched off fall back to Valheim's own player factor.
        /// </summary>
        public static float DealtHook(Game g, Vector3 pos, HitData hit)
        {
            var attacker = hit?.GetAttacker();
            return !On || attacker == null || attacker is Player ? g.GetDifficultyDamageScalePlayer(pos) : DamageDealtScale(attacker);
        }

        /// <summary>Both replacements get the character or the hit as an extra argument besides the position.</summary>
        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        [HarmonyTranspiler]
        static IEnumerable<CodeInstruction> Character_ApplyDamage(IEnumerable<CodeInstruction> instructions)
            => Redirect(instructions, VanillaTaken, new CodeInstruction(OpCodes.Ldarg_0), nameof(TakenHook));

        /// <summary>
        /// Argument 0 is the instance, so the HitData parameter is loaded at its parameter index
        /// plus 1.
        /// </summary>
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        [HarmonyTranspiler]
        static IEnumerable<CodeInstruction> Character_RPC_Damage(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            int i = System.Array.FindIndex(__originalMethod.GetParameters(), p => p.ParameterType == typeof(HitData));
            return Redirect(instructions, VanillaDealt, new CodeInstruction(OpCodes.Ldarg_S, (byte)(i + 1)), nameof(DealtHook));
        }

        /// <summary>
        /// Only the first matching call is rewritten. The extra argument is pushed just before it,
        /// so the stack holds the game, the position and the extra value, matching the static
        /// hook's parameters in order.
        /// </summary>
        static IEnumerable<CodeInstruction> Redirect(IEnumerable<CodeInstruction> instructions, MethodInfo vanilla, CodeInstruction extraArg, string hook)
        {
            bool done = false;
            foreach (var ins in instructions)
            {
                if (!done && (ins.opcode == OpCodes.Callvirt || ins.opcode == OpCodes.Call) && Equals(ins.operand, vanilla))
                {
                    // Labels move onto the pushed argument, so branches that jumped to the call
                    // also push the extra value first.
                    extraArg.labels.AddRange(ins.labels);
                    ins.labels.Clear();
                    yield return extraArg;
                    // The hooks are static, so a callvirt must become a plain call.
                    ins.opcode = OpCodes.Call;
                    ins.operand = AccessTools.Method(typeof(GroupScaling), hook);
                    done = true;
                    if (hook == nameof(TakenHook)) TakenHooked = true; else DealtHooked = true;
                }
                yield return ins;
            }
            // If no call matched, the method is left unchanged and Valheim's scaling applies
            // there.
            if (!done) Plugin.Log.LogWarning($"Group scaling: {vanilla.Name} call not found (a game update?): Valheim's own scaling stays there");
        }

        /// <summary>
        /// Rounds to 4 decimals for the reported snapshots.
        /// </summary>
        static double Round(float v) => System.Math.Round((double)v, 4);

        /// <summary>
        /// Valheim's own numbers at a position, with health shown as the fraction of damage taken;
        /// returns null when no Game exists.
        /// </summary>
        public static object Vanilla(Vector3 pos)
        {
            var g = Game.instance;
            if (g == null) return null;
            int n = g.GetPlayerDifficulty(pos);
            return new
            {
                players = n,
                health = Round(1f / (1f + (n - 1) * g.m_healthScalePerPlayer)),
                damage = Round(1f + (n - 1) * g.m_damageScalePerPlayer),
                withinRange = Player.GetPlayersInRangeXZ(pos, g.m_difficultyScaleRange)
            };
        }

        /// <summary>
        /// With no character, the kind is treated as Open at pos with no recent hitters; nearby is
        /// the measured count, ignoring any forced value, unlike players.
        /// </summary>
        public static object Describe(Character c, Vector3 pos)
        {
            var kind = c ? KindOf(c) : Kind.Open;
            int n = c ? PlayersFor(c) : PlayersAt(pos, null);
            return new
            {
                active = On,
                kind = kind.ToString(),
                players = n,
                nearby = CountAt(c ? c.transform.position : pos, c ? Progression.KillCredit.RecentAttackers(c) : null),
                healthPer = HealthPer(kind),
                damagePer = DamagePer(kind),
                healthFactor = Round(HealthFactor(kind, n)),
                damageFactor = Round(DamageFactor(kind, n)),
                takenScale = Round(c ? DamageTakenScale(c) : 1f / HealthFactor(kind, n)),
                dealtScale = Round(c ? DamageDealtScale(c) : DamageFactor(kind, n)),
                range = Range?.Value ?? 40f,
                maxPlayers = Max,
                forced = ForcePlayers,
                vanillaForced = VanillaForced,
                hooked = TakenHooked && DealtHooked
            };
        }
    }
}
