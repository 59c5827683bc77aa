/*
 * Plays ability visuals and sounds borrowed from game content: the secondary swing of a battleaxe,
 * the consume effects of meads, a Forsaken power's start effects and the lightning staff
 * projectile's hit effects. Every lookup goes through ObjectDB with null-conditional steps, so a
 * missing database or item yields null and the effect is skipped. The cleave attack and lightning
 * hit are cached in static fields once found. ShowBuff reads AbilityRunner.ExecutingRank, so its
 * rank suffix comes from whatever ability is executing when it is called.
 */
using UnityEngine;

namespace ValheimMMO.Classes
{
    /// <summary>
    /// Visual and audio effects for class abilities: every effect here comes from vanilla
    /// content - item status effects and item attack data.
    /// </summary>
    public static class AbilityFx
    {
        static Attack _cleaveAttack;

        // The Battleaxe's own secondary attack is a sweeping two-hand swing - it is Cleave.
        static Attack CleaveAttack
        {
            get
            {
                // Only a found attack is cached, so a lookup that failed earlier, for example
                // before ObjectDB existed, is tried again on the next call.
                if (_cleaveAttack != null) return _cleaveAttack;
                // Items are tried in this order; the first whose secondary attack has a non-empty
                // animation is used, so a missing Battleaxe falls back to the crystal one, then
                // the bronze axe.
                foreach (string item in new[] { "Battleaxe", "BattleaxeCrystal", "AxeBronze" })
                {
                    var prefab = ObjectDB.instance?.GetItemPrefab(item)
                        ?.GetComponent<ItemDrop>().m_itemData.m_shared.m_secondaryAttack;
                    if (prefab != null && !string.IsNullOrEmpty(prefab.m_attackAnimation))
                        return _cleaveAttack = prefab;
                }
                // Null is not stored, which keeps the retry open.
                return null;
            }
        }

        /// <summary>
        /// Yields null when the database, the item or its consume status effect is absent; callers
        /// treat null as no effect.
        /// </summary>
        static EffectList ConsumeEffects(string itemPrefab) =>
            ObjectDB.instance?.GetItemPrefab(itemPrefab)
                ?.GetComponent<ItemDrop>().m_itemData.m_shared.m_consumeStatusEffect?.m_startEffects;

        /// <summary>
        /// Status effects are keyed by the stable hash of their name, so the name must match the
        /// game's own.
        /// </summary>
        static EffectList ForsakenPower(string name) =>
            ObjectDB.instance?.GetStatusEffect(name.GetStableHashCode())?.m_startEffects;

        static void Play(EffectList fx, Player p)
        {
            if (fx == null || p == null) return;
            // The effect is parented to the player so it moves with them, and FxLifetime is given
            // a 3-second span for it.
            FxLifetime.Track(fx.Create(p.transform.position, p.transform.rotation, p.transform), 3f);
        }

        static void Trigger(Player p, string animation)
        {
            // An empty animation name plays nothing rather than triggering a blank state.
            if (!string.IsNullOrEmpty(animation)) SpellFx.Anims.Trigger(p, animation, 1f);
        }

        // --- Warrior ---

        public static void Cleave(Player p)
        {
            Attack secondary = CleaveAttack;
            if (secondary == null) return;
            Trigger(p, secondary.m_attackAnimation);
            FxLifetime.Track(secondary.m_startEffect?.Create(p.transform.position, p.transform.rotation, p.transform), 3f);
            // The trigger effect sits one unit above the feet and is neither parented nor tracked.
            secondary.m_triggerEffect?.Create(p.transform.position + Vector3.up, p.transform.rotation);
        }

        public static void CleaveHit(Vector3 point) =>
            CleaveAttack?.m_hitEffect?.Create(point, Quaternion.identity);

        /// <summary>
        /// Casting a weapon skill swings the weapon itself - the native attack animation
        /// and its sound.
        /// </summary>
        public static void Strike(Player p, Vector3 point, bool lightning = false)
        {
            Attack weaponAttack = p.GetCurrentWeapon()?.m_shared.m_attack;
            // The weapon's trigger sound plays only when Swing reports the animation started.
            if (weaponAttack != null && SpellFx.Anims.Swing(p, "@attack:weapon", 0.9f))
                weaponAttack.m_triggerEffect?.Create(p.transform.position + Vector3.up, p.transform.rotation);
            // The hit effect at the point plays even with no weapon, as long as a cleave attack
            // was found.
            CleaveHit(point);
            if (lightning) LightningHit?.Create(point, Quaternion.identity);
        }

        static EffectList _lightningHit;

        static EffectList LightningHit
        {
            get
            {
                // As with the cleave attack, a null result is looked up again on the next call.
                if (_lightningHit != null) return _lightningHit;
                GameObject prefab = ObjectDB.instance?.GetItemPrefab("StaffLightning")
                    ?.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack?.m_attackProjectile;
                return _lightningHit = prefab?.GetComponent<Projectile>()?.m_hitEffects;
            }
        }

        public static void Shout(Player p)
        {
            p.StartEmote("challenge");    // the shout is said aloud, not swung
            Play(ForsakenPower("GP_Eikthyr"), p);
        }

        public static void BattleCry(Player p, float duration = 15f)
        {
            p.StartEmote("challenge");
            Play(ForsakenPower("GP_Eikthyr"), p);
            ShowBuff(p, "battlecry", "Battle Cry", "+25% damage", "TrophyEikthyr", duration);
        }

        public static void SecondWind(Player p) => Play(ConsumeEffects("MeadHealthMinor"), p);

        // --- Barbarian ---

        public static void DeepBreath(Player p) => Play(ConsumeEffects("MeadStaminaMinor"), p);

        public static void Dash(Player p)
        {
            Trigger(p, "dodge");
            FxLifetime.Track(p.m_dodgeEffects?.Create(p.transform.position, p.transform.rotation, p.transform), 3f);
        }

        // --- Archer ---

        public static void HuntersFocus(Player p)
        {
            Play(ConsumeEffects("MeadStaminaMinor"), p);
            ShowBuff(p, "huntersfocus", "Hunter's Focus", "+40% bow damage", "BowFineWood", 12f);
        }

        // --- Mage ---

        public static void Shimmer(Player p) =>
            Play(ConsumeEffects("MeadFrostResist") ?? ConsumeEffects("MeadPoisonResist"), p);

        public static void Evasion(Player p, float duration = 6f)
        {
            // Frost resist mead first, then poison resist, and the player's own dodge effects when
            // neither exists.
            var fx = ConsumeEffects("MeadFrostResist") ?? ConsumeEffects("MeadPoisonResist");
            if (fx != null) Play(fx, p);
            else FxLifetime.Track(p.m_dodgeEffects?.Create(p.transform.position, p.transform.rotation, p.transform), 3f);
            ShowBuff(p, "evasion", "Evasion", "50% less damage taken", "CapeDeerHide", duration);
        }

        public static void ShowBuffPublic(Player p, string id, string displayName, string tooltip, string iconItem, float duration) =>
            ShowBuff(p, id, displayName, tooltip, iconItem, duration);

        // A status effect that exists only to show the buff's icon, name and timer.
        static void ShowBuff(Player p, string id, string displayName, string tooltip, string iconItem, float duration)
        {
            var effect = ScriptableObject.CreateInstance<StatusEffect>();
            effect.name = "ValheimMMO_" + id;
            int rank = AbilityRunner.ExecutingRank;
            // Ranks of 1 or less show the plain name; higher ranks append Auras.RankText in
            // parentheses.
            effect.m_name = rank > 1 ? displayName + " (" + Auras.RankText(rank) + ")" : displayName;
            effect.m_tooltip = tooltip;
            // An ability icon found by display name wins over the item's icon, which is only
            // fetched as a fallback.
            effect.m_icon = Icons.Ability(displayName)
                ?? ObjectDB.instance?.GetItemPrefab(iconItem)?.GetComponent<ItemDrop>().m_itemData.GetIcon();
            // The status effect's time to live equals the duration, so the shown timer runs out
            // with the buff.
            effect.m_ttl = duration;
            p.GetSEMan().AddStatusEffect(effect, true);
            SpellFx.Persist(p, p, duration);
        }
    }
}
