/*
 * Runs hunger for the local player on each tick: satiety drains linearly toward zero, is mapped to
 * a HungerState, and worsening states are announced and shown through a status icon. A starved
 * player takes damage at intervals, while any other state instead regenerates health in
 * accumulated chunks; progress is saved every five seconds. Satiety lives on PlayerProgress, where
 * a negative value marks a character not yet initialized. Eating goes through CanEatNow and then
 * Eat, and the regen multiplier lookups turn a state into config values.
 */
using UnityEngine;
using ValheimMMO.Config;
using ValheimMMO.Food;
using ValheimMMO.Progression;

namespace ValheimMMO.Hunger
{
    public static class HungerSystem
    {
        /// <summary>
        /// The timers and carry are static and assume a single local player.
        /// </summary>
        private static float _damageTimer;
        private static float _saveTimer;
        private static float _regenCarry;
        /// <summary>
        /// Starts at Fed, so a character first seen while already hungry gets the matching
        /// announcement on its first tick.
        /// </summary>
        private static HungerState _lastState = HungerState.Fed;

        public static float Max => Mathf.Max(1f, ModConfig.HungerMax.Value);

        public static HungerState StateOf(float satiety)
        {
            // The thresholds are absolute satiety values compared directly, unlike
            // HealthRegenMinSatiety, which is a percentage of Max.
            if (satiety <= 0f) return HungerState.Starved;
            if (satiety < ModConfig.StarvingThreshold.Value) return HungerState.Starving;
            if (satiety < ModConfig.HungryThreshold.Value) return HungerState.Hungry;
            if (satiety >= ModConfig.WellFedThreshold.Value) return HungerState.WellFed;
            return HungerState.Fed;
        }

        public static string DisplayName(HungerState s)
        {
            switch (s)
            {
                case HungerState.WellFed: return "Bem alimentado";
                case HungerState.Fed: return "Saciado";
                case HungerState.Hungry: return "Com fome";
                case HungerState.Starving: return "Faminto";
                case HungerState.Starved: return "Inanicao";
                default: return "";
            }
        }

        public static Color ColorOf(HungerState s)
        {
            switch (s)
            {
                case HungerState.WellFed: return new Color(0.45f, 0.9f, 0.4f);
                case HungerState.Fed: return new Color(0.55f, 0.78f, 0.35f);
                case HungerState.Hungry: return new Color(0.9f, 0.75f, 0.25f);
                case HungerState.Starving: return new Color(0.88f, 0.42f, 0.15f);
                default: return new Color(0.8f, 0.18f, 0.18f);
            }
        }

        public static void Tick(Player player, float dt)
        {
            if (!ModConfig.HungerEnabled.Value) return;
            if (player == null || dt <= 0f || player != Player.m_localPlayer) return;
            var prog = PlayerProgress.Get(player);
            if (prog == null) return;

            // First time the mod sees this character: start full.
            if (prog.Satiety < 0f) prog.Satiety = Max;

            // Linear drain from full to empty over the configured minutes: Max 100 over 60 minutes
            // drains about 0.028 per second.
            var drainPerSecond = Max / Mathf.Max(1f, ModConfig.HungerDrainMinutes.Value * 60f);
            prog.Satiety = Mathf.Clamp(prog.Satiety - drainPerSecond * dt, 0f, Max);

            var state = StateOf(prog.Satiety);
            if (state != _lastState)
            {
                AnnounceStateChange(player, _lastState, state);
                _lastState = state;
            }

            HungerStatusIcon.Apply(player, state);

            if (state == HungerState.Starved)
                ApplyStarvationDamage(player, dt);
            else
            {
                _damageTimer = 0f;
                RegenerateHealth(player, dt);
            }

            _saveTimer += dt;
            // Saves every five seconds of ticking instead of every frame.
            if (_saveTimer >= 5f)
            {
                _saveTimer = 0f;
                prog.SaveTo(player);
            }
        }

        private static void RegenerateHealth(Player player, float dt)
        {
            // The carry resets when health is full, so partial heal amounts do not build up
            // between injuries.
            if (player.IsDead() || player.GetHealth() >= player.GetMaxHealth()) { _regenCarry = 0f; return; }
            var prog = PlayerProgress.Get(player);
            if (prog != null)
            {
                var percent = prog.Satiety / Max * 100f;
                // Regen stops below a percentage of Max: with Max 200 and a minimum of 50, satiety
                // under 100 heals nothing.
                if (percent < ModConfig.HealthRegenMinSatiety.Value) { _regenCarry = 0f; return; }
            }

            var rate = player.GetMaxHealth() * ModConfig.HealthRegenPercent.Value / 100f + ModConfig.HealthRegenFlat.Value;
            if (rate <= 0f) return;

            var mult = 1f;
            // Active status effects scale the multiplier, so regen-boosting statuses also speed
            // this heal.
            player.GetSEMan().ModifyHealthRegen(ref mult);
            // Heals are batched: 100 max HP at 1% with no flat bonus gives 0.1 per second,
            // reaching 0.5 after 5 seconds for one Heal call.
            _regenCarry += rate / 10f * mult * dt;
            if (_regenCarry >= 0.5f)
            {
                player.Heal(_regenCarry, false);
                _regenCarry = 0f;
            }
        }

        private static void AnnounceStateChange(Player player, HungerState from, HungerState to)
        {
            // Only complain when things get worse.
            if (to <= from) return;
            player.Message(MessageHud.MessageType.Center, to == HungerState.Hungry ? "Voce esta com fome" :
                to == HungerState.Starving ? "Voce esta faminto" :
                to == HungerState.Starved ? "Voce esta morrendo de fome" : "");
        }

        private static void ApplyStarvationDamage(Player player, float dt)
        {
            // The interval has a floor of half a second, and the timer resets after each hit.
            var interval = Mathf.Max(0.5f, ModConfig.StarvationDamageInterval.Value);
            _damageTimer += dt;
            if (_damageTimer < interval) return;
            _damageTimer = 0f;

            var amount = ModConfig.StarvationDamage.Value;
            if (amount <= 0f) return;
            // When starvation cannot kill, a hit that would leave 1 or less sets health to 1: at 3
            // health with 5 damage it becomes 1, and at 1 or below nothing changes.
            if (!ModConfig.StarvationCanKill.Value && player.GetHealth() - amount <= 1f)
            {
                if (player.GetHealth() > 1f) player.SetHealth(1f);
                return;
            }

            var hit = new HitData();
            hit.m_damage.m_damage = amount;
            hit.m_point = player.GetCenterPoint();
            hit.m_dir = Vector3.up;
            hit.m_hitType = HitData.HitType.Self;
            player.Damage(hit);
        }

        public static float SatietyFrom(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null) return 0f;
            // Satiety scales with the food's burn time: 1200 seconds at 0.05 per second gives 60.
            return item.m_shared.m_foodBurnTime * ModConfig.SatietyPerBurnSecond.Value;
        }

        public static bool CanEatNow(Player player, ItemDrop.ItemData item, bool showMessage)
        {
            // Permissive by default: with hunger off, or without a player, item or progress,
            // eating is allowed.
            if (!ModConfig.HungerEnabled.Value || player == null || item == null) return true;
            var prog = PlayerProgress.Get(player);
            if (prog == null) return true;
            if (CombatFoodSystem.PodeComerCheio(item)) return true; // refeição de combate: pode ser comida mesmo cheio e renova a duração
            // Counts as full within 0.5 of Max, so rounding near the cap still blocks eating.
            if (prog.Satiety < Max - 0.5f) return true;
            if (showMessage)
                player.Message(MessageHud.MessageType.Center, "Voce esta saciado.");
            return false;
        }

        public static void Eat(Player player, ItemDrop.ItemData item)
        {
            if (!ModConfig.HungerEnabled.Value) return;
            var prog = PlayerProgress.Get(player);
            if (prog == null) return;
            // An uninitialized character starts from 0 instead of full when the first meal is
            // eaten.
            if (prog.Satiety < 0f) prog.Satiety = 0f;

            var gained = SatietyFrom(item);
            var before = prog.Satiety;
            prog.Satiety = Mathf.Clamp(prog.Satiety + gained, 0f, Max);
            prog.SaveTo(player);

            // Shows the gain after clamping: at 90 of 100, a 30-point food displays +10.
            var actual = prog.Satiety - before;
            player.Message(MessageHud.MessageType.Center, $"+{actual:0} saciedade  ({prog.Satiety:0}/{Max:0})");
        }

        public static float HealthRegenMultiplier(HungerState s)
        {
            switch (s)
            {
                case HungerState.WellFed: return ModConfig.WellFedRegenMult.Value;
                case HungerState.Hungry: return ModConfig.HungryHealthRegenMult.Value;
                case HungerState.Starving: return ModConfig.StarvingHealthRegenMult.Value;
                // Starved stops health regen completely, while stamina and eitr only halve the
                // Starving value.
                case HungerState.Starved: return 0f;
                default: return 1f;
            }
        }

        public static float StaminaRegenMultiplier(HungerState s)
        {
            switch (s)
            {
                case HungerState.WellFed: return ModConfig.WellFedRegenMult.Value;
                case HungerState.Hungry: return ModConfig.HungryStaminaRegenMult.Value;
                case HungerState.Starving: return ModConfig.StarvingStaminaRegenMult.Value;
                case HungerState.Starved: return ModConfig.StarvingStaminaRegenMult.Value * 0.5f;
                default: return 1f;
            }
        }

        public static float EitrRegenMultiplier(HungerState s)
        {
            switch (s)
            {
                // Eitr regen changes only when Starving or Starved; WellFed leaves it at 1.
                case HungerState.Starving: return ModConfig.StarvingEitrRegenMult.Value;
                case HungerState.Starved: return ModConfig.StarvingEitrRegenMult.Value * 0.5f;
                default: return 1f;
            }
        }
    }
}
