using System.Linq;
using HarmonyLib;
using ValheimMMO.Stats;

namespace ValheimMMO.Pets;

/// <summary>
///     A pet's bonus, applied where the game measures the thing it improves.
///     <para>
///         The value is read from the pet's definition, and it only ever applies to the local
///         player who owns the pet.
///     </para>
/// </summary>
[HarmonyPatch]
public static class PetBonus
{
    /// <summary>
    ///     The pet whose bonus applies to a player: the local player's active companion, when it
    ///     is owned and pets are switched on. Null when there is nothing to apply.
    /// </summary>
    public static PetDef ActiveFor(Player p, bool allowDead = false)
    {
        // Only the local player ever gets a bonus, so remote players' calls through the patches
        // below add nothing.
        if (p == null || p != Player.m_localPlayer) return null;
        if (!PetClient.Ready || PetClient.Active.Length == 0) return null;
        // A null setting counts as switched on; only an explicit false turns pets off.
        if (PetServer.Enabled != null && !PetServer.Enabled.Value) return null;
        // allowDead waives only the death check; a spirit or an arena fighter still gets nothing.
        if (!allowDead && p.IsDead() || World.DeathSystem.IsSpirit(p) ||
            Battlegrounds.BgClient.InArena) return null;
        if (!PetClient.Owns(PetClient.Active)) return null;
        return PetCatalog.Get(PetClient.Active);
    }

    /// <summary>The total for one kind of bonus, across both of a pet's entries when it has two.</summary>
    public static float Amount(Player p, PetBonusKind kind, bool allowDead = false)
    {
        var pet = ActiveFor(p, allowDead);
        if (pet == null) return 0f;
        var total = 0f;
        // Entries of the same kind add up, e.g. Xp 5 and Xp 3 give 8, so XpFactor is 1.08. An
        // entry with a zone tier counts only while the player stands in a zone of that tier; a
        // negative tier counts everywhere.
        foreach (var entry in PetCatalog.Bonuses(pet))
            if (entry.Kind == kind &&
                (entry.ZoneTier < 0 || ZoneTierOf(p) == entry.ZoneTier)) total += entry.Amount;
        return total;
    }

    /// <summary>
    ///     The tier of the zone the player is standing in, or -1 where the biome has no zone.
    /// </summary>
    private static int ZoneTierOf(Player p)
    {
        var b = Heightmap.FindBiome(p.transform.position);
        var z = World.Zones.ForBiome(b);
        return z != null ? z.Tier : -1;
    }

    /// <summary>How much the crafting skill is raised: the pet's bonus, percent.</summary>
    public static float CraftSkillFactor(Player p)
    {
        return 1f + Amount(p, PetBonusKind.CraftSkill) / 100f;
    }

    /// <summary>How much out-of-combat health regeneration adds, as a fraction.</summary>
    public static float OutOfCombatRegen(Player p)
    {
        return Amount(p, PetBonusKind.OutOfCombatRegen) / 100f;
    }

    private static void MineBoost(HitData hit)
    {
        var p = Player.m_localPlayer;
        // Only hits dealt by the local player are raised.
        if (hit == null || p == null || hit.GetAttacker() != p) return;
        var f = 1f + Amount(p, PetBonusKind.MiningSpeed) / 100f;
        // With no bonus the factor is exactly 1, so the hit is left untouched.
        if (f > 1.0001f) hit.m_damage.m_pickaxe *= f;
    }

    /// <summary>
    /// Prefix, so the pickaxe damage is raised before the rock reads it.
    /// </summary>
    [HarmonyPatch(typeof(MineRock), nameof(MineRock.Damage))]
    [HarmonyPrefix]
    private static void MineRock_Damage(HitData hit)
    {
        MineBoost(hit);
    }

    [HarmonyPatch(typeof(MineRock5), nameof(MineRock5.Damage))]
    [HarmonyPrefix]
    private static void MineRock5_Damage(HitData hit)
    {
        MineBoost(hit);
    }

    /// <summary>How much of an experience reward is kept: the pet's bonus, percent.</summary>
    public static float XpFactor(Player p)
    {
        return 1f + Amount(p, PetBonusKind.Xp) / 100f;
    }

    /// <summary>How much of a copper drop is kept: the pet's bonus, percent.</summary>
    public static float CopperFactor(Player p)
    {
        return 1f + Amount(p, PetBonusKind.Copper) / 100f;
    }

    /// <summary>How far an enemy from a live quest is visible to its listener: the pet's bonus, percent.</summary>
    public static float QuestSightFactor(Player p)
    {
        return 1f + Amount(p, PetBonusKind.QuestSight) / 100f;
    }

    /// <summary>How much of a location's exploration experience is kept: the pet's bonus, percent.</summary>
    public static float DiscoveryXpFactor(Player p)
    {
        return 1f + Amount(p, PetBonusKind.DiscoveryXp) / 100f;
    }

    /// <summary>
    ///     How much of a death's marked equipment damage still happens: the pet's bonus takes its
    ///     share off, and anything above a full share does not add damage.
    /// </summary>
    public static float DeathWearFactor(Player p)
    {
        // Read with allowDead, since it is asked for around a death. Example: 30 gives 0.7, and
        // 150 gives 0 rather than a negative share.
        return UnityEngine.Mathf.Clamp01(1f - Amount(p, PetBonusKind.DeathWear, true) / 100f);
    }

    /// <summary>How much of a merchant price is kept: the pet's bonus, percent.</summary>
    public static float SellFactor(Player p)
    {
        return 1f + Amount(p, PetBonusKind.SellPrice) / 100f;
    }

    /// <summary>How much longer food lasts: the pet's bonus, percent.</summary>
    public static float FoodFactor(Player p)
    {
        return 1f + Amount(p, PetBonusKind.FoodDuration) / 100f;
    }

    /// <summary>How much wider the map reveals around the player: the pet's bonus, percent.</summary>
    public static float MapRevealFactor(Player p)
    {
        return 1f + Amount(p, PetBonusKind.MapReveal) / 100f;
    }

    /// <summary>
    ///     The exploration radius the map reveals around its owner, widened by the pet over
    ///     exactly the call that reads it; restored after, whether it ran or not.
    /// </summary>
    [HarmonyPatch(typeof(Minimap), "UpdateExplore")]
    [HarmonyPrefix]
    private static void Minimap_UpdateExplore(Minimap __instance, Player player, out float __state)
    {
        // -1 marks "radius not changed", so the finalizer leaves it alone.
        __state = -1f;
        var f = MapRevealFactor(player);
        if (f <= 1.0001f) return;
        __state = __instance.m_exploreRadius;
        // Example: radius 100 with a 20 percent bonus reads 120 during the call.
        __instance.m_exploreRadius *= f;
    }

    [HarmonyPatch(typeof(Minimap), "UpdateExplore")]
    [HarmonyFinalizer]
    private static System.Exception Minimap_UpdateExplore_Fin(Minimap __instance, float __state,
        System.Exception __exception)
    {
        // Runs even when UpdateExplore throws, so the widened radius never sticks; the exception
        // is handed back unchanged.
        if (__state > 0f) __instance.m_exploreRadius = __state;
        return __exception;
    }

    /// <summary>Folds the bonus into the ordinary stat sheet, so the panel and every readout show it.</summary>
    public static void AddStats(Player p, StatSheet total)
    {
        // Added as the raw amount, not divided by 100 like the percent bonuses.
        total[StatType.MoveSpeed] += Amount(p, PetBonusKind.MoveSpeed);
    }

    /// <summary>The gathering bonus as a chance: the pet's bonus, percent.</summary>
    public static float GatherChance(Player p)
    {
        return Amount(p, PetBonusKind.Gathering) / 100f;
    }

    /// <summary>How much more the player can carry: added after the game's own weight.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.GetMaxCarryWeight))]
    [HarmonyPostfix]
    private static void Player_GetMaxCarryWeight(Player __instance, ref float __result)
    {
        // A flat amount added to whatever the game and other patches computed.
        __result += Amount(__instance, PetBonusKind.Carry);
    }

    /// <summary>Stamina regenerates faster: multiplied into the status effects' own multiplier, so it compounds rather than replaces.</summary>
    [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyStaminaRegen))]
    [HarmonyPostfix]
    private static void SEMan_ModifyStaminaRegen(Character ___m_character, ref float staminaMultiplier)
    {
        // Multiplied into the multiplier, so other effects keep their share; creatures are left
        // alone.
        if (___m_character is Player p) staminaMultiplier *= 1f + Amount(p, PetBonusKind.StaminaRegen) / 100f;
    }

    [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyEitrRegen))]
    [HarmonyPostfix]
    private static void SEMan_ModifyEitrRegen(Character ___m_character, ref float eitrMultiplier)
    {
        if (___m_character is Player p) eitrMultiplier *= 1f + Amount(p, PetBonusKind.EitrRegen) / 100f;
    }

    /// <summary>A summary of the active pet's bonus, or null when there is none.</summary>
    public static object Describe(Player p)
    {
        var pet = ActiveFor(p);
        if (pet == null) return null;
        return new
        {
            pet = pet.Id,
            bonus = PetCatalog.Bonus(pet).ToString(),
            amount = PetCatalog.BonusValue(pet),
            text = PetCatalog.BonusText(pet),
            bonuses = PetCatalog.Bonuses(pet).Select(e => e.Kind + ":" + e.Amount).ToArray()
        };
    }
}
