/*
 * Makes the local player's equipped epic and endgame gear wear faster, warns as gear wears down,
 * and prices its repair. Each patched game wear method gets a prefix that records the durability
 * of qualifying equipped items and a postfix that multiplies whatever was lost; capes, utility
 * items and trinkets are put back to full instead. Tick, called repeatedly, rescans the inventory
 * every half second and raises a warning each time an item reaches a worse durability level.
 * Repair prices come from the share of durability missing, item level, rarity and the endgame
 * factor, in gold at a smith or as materials at a workbench, and they show up in tooltips and in
 * the forge repair check. The config entries stay null until Bind runs, so every reader falls back
 * to the same defaults; LoadTable overwrites the public price fields from a JSON table.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Currency;
using ValheimMMO.Loot;
using Object = UnityEngine.Object;

namespace ValheimMMO.World
{
  /// Gear wears, and breaks.
  ///
  /// Epic and endgame gear wears faster. Wear is scaled around the methods that apply it,
  /// for the local player's equipped gear only, so each item is charged once.
  [HarmonyPatch]
  public static class Durability
  {
    /// <summary>
    /// Custom data key whose mere presence marks an item as endgame in IsEndgame, even without a
    /// legendary flag or an item level bonus.
    /// </summary>
    public const string KeyEndgame = "ValheimMMO.Endgame";

    /// <summary>
    /// Null before Bind; readers use ?. with the same defaults as Bind, so reading early gives
    /// default behaviour.
    /// </summary>
    private static ConfigEntry<float> _epicWear, _endgameWear, _combatRate;
    private static ConfigEntry<int> _warnAt, _criticalAt;
    private static ConfigEntry<bool> _warnings;
    /// <summary>
    /// Time.time before which Tick skips its scan; Tick moves it half a second ahead on each scan.
    /// </summary>
    private static float _nextCheck;

    public static void Bind(ConfigFile config)
    {
      // The three wear settings go through ServerConfig.Bind, while the warning settings below are
      // bound directly on the config file.
      _epicWear = ServerConfig.Bind(config, "Durability", "EpicWearMultiplier", 1.25f, "Epic gear loses durability this many times faster (combat and death)");
      _endgameWear = ServerConfig.Bind(config, "Durability", "EndgameWearMultiplier", 1.6f, "Endgame gear (dungeon and raid loot above the open world's item level, legendaries, PvP gear) loses durability this many times faster");
      _combatRate = ServerConfig.Bind(config, "Durability", "CombatWearRate", 0.5f, "Combat wear (weapon swings, blocks, armor hit by attacks) is this share of what it was before 0.38.0 (1 = as before). Deaths wear as before");
      _warnAt = config.Bind("Durability", "WarnPercent", 25, "Warn when worn gear drops to this durability (percent)");
      _criticalAt = config.Bind("Durability", "CriticalPercent", 10, "Warn again, louder, at this durability (percent)");
      _warnings = config.Bind("Durability", "Warnings", true, "Durability warnings in the corner and the chat");
    }

    /// <summary>
    /// Every key is optional: a missing key leaves the current value, a null token changes nothing,
    /// the rarity arrays are replaced only with at least five entries, and tierMaterials only when
    /// non-empty.
    /// </summary>
    public static void LoadTable(JToken t)
    {
      if (t == null) return;
      GoldBase = (float?)t["goldBase"] ?? GoldBase;
      GoldPerItemLevel = (float?)t["goldPerItemLevel"] ?? GoldPerItemLevel;
      MaterialShare = (float?)t["materialShare"] ?? MaterialShare;
      EndgameRepair = (float?)t["endgame"] ?? EndgameRepair;
      TierMaterialAmount = (int?)t["tierMaterialAmount"] ?? TierMaterialAmount;
      if (t["goldRarity"] is JArray gr && gr.Count >= 5)
        GoldRarity = gr.Select(x => (float)x).ToArray();
      if (t["materialRarity"] is JArray mr && mr.Count >= 5)
        MaterialRarity = mr.Select(x => (float)x).ToArray();
      if (t["tierMaterials"] is JArray tm && tm.Count > 0)
        TierMaterials = tm.Select(x => (string)x).ToArray();
    }
    /// <summary>
    /// Defaults that stay in use until LoadTable replaces them.
    /// </summary>
    public static float GoldBase = 20f;
    public static float GoldPerItemLevel = 5f;
    public static float MaterialShare = 0.3f;
    public static float EndgameRepair = 1.25f;
    /// <summary>
    /// Indexed by (int)Rarity through Of.
    /// </summary>
    public static float[] GoldRarity = { 1f, 1.3f, 1.7f, 2.5f, 3.5f };
    public static float[] MaterialRarity = { 1f, 1.2f, 1.5f, 2f, 2.5f };
    /// <summary>
    /// Ordered by tier index; TierMaterial falls back to earlier entries when a prefab does not
    /// exist.
    /// </summary>
    public static string[] TierMaterials = { "Flint", "Bronze", "Iron", "Silver", "BlackMetal", "Carapace", "FlametalNew", "FlametalNew" };
    public static int TierMaterialAmount = 4;

    /// <summary>
    /// Clamps the rarity index into the table, so with five entries a rarity index of 7 reads
    /// table[4] and a negative one reads table[0].
    /// </summary>
    private static float Of(float[] table, Rarity r) =>
      table[Mathf.Clamp((int)r, 0, table.Length - 1)];

    /// Gear that is better than the open world's own. It costs more to keep working and
    /// more to put right when it does not.
    public static bool IsEndgame(ItemDrop.ItemData item)
    {
      // Any one of the three markers makes the item endgame.
      if (item == null) return false;
      return Legendaries.IsLegendary(item)
        || LootRoller.GetStat(item, "ValheimMMO.ItemLevelBonus") > 0f
        || item.m_customData.ContainsKey(KeyEndgame);
    }

    // --- Wear

    public static float WearMultiplier(ItemDrop.ItemData item)
    {
      // Endgame is checked before rarity, so an endgame epic item gets the endgame multiplier.
      // Both results are held at 1 or more, so a config value below 1 never slows wear.
      if (item == null || !DeathSystem.Enabled) return 1f;
      if (IsEndgame(item)) return Mathf.Max(1f, _endgameWear?.Value ?? 1.6f);
      if ((int)LootRoller.GetRarity(item) >= (int)Rarity.Epic)
        return Mathf.Max(1f, _epicWear?.Value ?? 1.25f);
      return 1f;
    }

    public static float CombatRate => Mathf.Clamp(_combatRate?.Value ?? 0.5f, 0f, 1f);

    /// <summary>
    /// An item that does not use durability is never exempt, so Heal leaves it alone.
    /// </summary>
    public static bool Exempt(ItemDrop.ItemData item)
    {
      if (item == null || !item.m_shared.m_useDurability) return false;
      var t = item.m_shared.m_itemType;
      return t == ItemDrop.ItemData.ItemType.Shoulder
        || t == ItemDrop.ItemData.ItemType.Utility
        || t == ItemDrop.ItemData.ItemType.Trinket;
    }

    /// Capes, utility items and trinkets do not wear: they go back to full strength after
    /// anything that would have worn them.
    public static void Heal(ItemDrop.ItemData item)
    {
      if (Exempt(item)) item.m_durability = item.GetMaxDurability();
    }

    /// <summary>
    /// Returns null for any character other than the local player, or when no equipped item
    /// qualifies, and the matching postfix then does nothing. The dictionary is only created once
    /// the first qualifying item turns up.
    /// </summary>
    private static Dictionary<ItemDrop.ItemData, float> Snap(Character c)
    {
      var p = c as Player;
      if (p == null || p != Player.m_localPlayer) return null;
      Dictionary<ItemDrop.ItemData, float> snap = null;
      foreach (var item in p.GetInventory().GetAllItems())
      {
        if (!item.m_equipped || !item.m_shared.m_useDurability) continue;
        // An exempt item is snapped so it can be healed afterwards; snapping everything
        // would add overhead to every swing for everyone.
        if (WearMultiplier(item) <= 1f && !Exempt(item)) continue;
        (snap ?? (snap = new Dictionary<ItemDrop.ItemData, float>()))[item] = item.m_durability;
      }
      return snap;
    }

    /// <summary>
    /// Loss is the recorded value minus the current one, and it is charged again from the recorded
    /// value times the multiplier. For example, 100 before and 98 after at 1.6x gives a loss of 2,
    /// so durability becomes 100 − 3.2 = 96.8, floored at 0. No change or a gain is left as it is,
    /// and exempt items are reset to full.
    /// </summary>
    private static void Scale(Dictionary<ItemDrop.ItemData, float> before)
    {
      if (before == null) return;
      foreach (var kv in before)
      {
        if (Exempt(kv.Key)) { Heal(kv.Key); continue; }
        float loss = kv.Value - kv.Key.m_durability;
        if (loss <= 0f) continue;
        kv.Key.m_durability = Mathf.Max(0f, kv.Value - loss * WearMultiplier(kv.Key));
      }
    }

    /// <summary>
    /// Each prefix and postfix pair wraps one game wear method: the prefix hands its snapshot to
    /// the postfix of the same call through Harmony's __state. Low priority makes the snapshot and
    /// the rescale run after higher-priority patches on that method.
    /// </summary>
    [HarmonyPatch(typeof(Attack), nameof(Attack.DoMeleeAttack))]
    [HarmonyPrefix, HarmonyPriority(Priority.Low)]
    private static void Melee(Humanoid ___m_character, out Dictionary<ItemDrop.ItemData, float> __state) =>
      __state = Snap(___m_character);

    [HarmonyPatch(typeof(Attack), nameof(Attack.DoMeleeAttack))]
    [HarmonyPostfix, HarmonyPriority(Priority.Low)]
    private static void MeleeDone(Dictionary<ItemDrop.ItemData, float> __state) => Scale(__state);

    [HarmonyPatch(typeof(Attack), nameof(Attack.DoAreaAttack))]
    [HarmonyPrefix, HarmonyPriority(Priority.Low)]
    private static void Area(Humanoid ___m_character, out Dictionary<ItemDrop.ItemData, float> __state) =>
      __state = Snap(___m_character);

    [HarmonyPatch(typeof(Attack), nameof(Attack.DoAreaAttack))]
    [HarmonyPostfix, HarmonyPriority(Priority.Low)]
    private static void AreaDone(Dictionary<ItemDrop.ItemData, float> __state) => Scale(__state);

    [HarmonyPatch(typeof(Attack), nameof(Attack.ProjectileAttackTriggered))]
    [HarmonyPrefix, HarmonyPriority(Priority.Low)]
    private static void Projectile(Humanoid ___m_character, out Dictionary<ItemDrop.ItemData, float> __state) =>
      __state = Snap(___m_character);

    [HarmonyPatch(typeof(Attack), nameof(Attack.ProjectileAttackTriggered))]
    [HarmonyPostfix, HarmonyPriority(Priority.Low)]
    private static void ProjectileDone(Dictionary<ItemDrop.ItemData, float> __state) => Scale(__state);

    /// <summary>
    /// Blocking wears the blocker's own gear, so the snapshot is taken from __instance instead of
    /// an attack's character field.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack))]
    [HarmonyPrefix, HarmonyPriority(Priority.Low)]
    private static void Block(Humanoid __instance, out Dictionary<ItemDrop.ItemData, float> __state) =>
      __state = Snap(__instance);

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack))]
    [HarmonyPostfix, HarmonyPriority(Priority.Low)]
    private static void BlockDone(Dictionary<ItemDrop.ItemData, float> __state) => Scale(__state);

    /// <summary>
    /// Armor wear is charged on the player, snapped the same way.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.DamageArmorDurability))]
    [HarmonyPrefix, HarmonyPriority(Priority.Low)]
    private static void Armor(Player __instance, out Dictionary<ItemDrop.ItemData, float> __state) =>
      __state = Snap(__instance);

    [HarmonyPatch(typeof(Player), nameof(Player.DamageArmorDurability))]
    [HarmonyPostfix, HarmonyPriority(Priority.Low)]
    private static void ArmorDone(Dictionary<ItemDrop.ItemData, float> __state) => Scale(__state);

    // --- Warning

    public static int WarnPercent => Mathf.Clamp(_warnAt?.Value ?? 25, 1, 99);
    /// <summary>
    /// Capped at WarnPercent so the critical level never sits above the warning level; with warn 25
    /// and critical 40 the value is 25.
    /// </summary>
    public static int CriticalPercent => Mathf.Clamp(_criticalAt?.Value ?? 10, 1, WarnPercent);

    /// <summary>
    /// Last warning level reported per item: 1 is worn, 2 critical, 3 broken, and no entry means 0.
    /// </summary>
    private static readonly Dictionary<ItemDrop.ItemData, int> Warned = new();
    /// <summary>
    /// Holds the most recent warnings as "level:prefab:percent", trimmed to 50 entries by Warn.
    /// </summary>
    public static readonly List<string> Log = new();

    public static void Tick()
    {
      var p = Player.m_localPlayer;
      // With no local player, every remembered level is dropped so a later player starts fresh.
      if (p == null) { Warned.Clear(); return; }
      if (Time.time < _nextCheck) return;
      _nextCheck = Time.time + 0.5f;

      var all = p.GetInventory().GetAllItems();
      // Forgets items that have left the inventory.
      foreach (var item in Warned.Keys.Where(i => !all.Contains(i)).ToList())
        Warned.Remove(item);

      foreach (var item in all)
      {
        if (!item.m_shared.m_useDurability) continue;
        // An unequipped item is still checked while it has an entry, so repairing it after
        // unequipping clears that entry.
        if (!item.m_equipped && !Warned.ContainsKey(item)) continue;
        float max = item.GetMaxDurability();
        if (max <= 0f) continue;
        float pct = item.m_durability / max * 100f;
        // With defaults of 25 and 10, durability 0 is level 3, 8% is 2, 20% is 1 and 30% is 0.
        int level = item.m_durability <= 0f ? 3 : pct <= CriticalPercent ? 2 : pct <= WarnPercent ? 1 : 0;
        int had = Warned.TryGetValue(item, out var seen) ? seen : 0;
        // Only a rise in level warns; a drop after a repair just lowers or clears the entry, so
        // the next wear down warns again.
        if (level == had) continue;
        if (level == 0) Warned.Remove(item); else Warned[item] = level;
        if (level > had) Warn(p, item, level, pct);
      }
    }

    /// <summary>
    /// The log entry is written even when the Warnings setting is off; only the on-screen and chat
    /// messages depend on it.
    /// </summary>
    private static void Warn(Player p, ItemDrop.ItemData item, int level, float pct)
    {
      string name = Localization.instance.Localize(item.m_shared.m_name);
      string text = level == 3
        ? "<color=#e65242>" + name + " broke. It gives nothing until it is repaired.</color>"
        : level == 2
          ? $"<color=#e65242>{name} is about to break ({pct:0}% durability)</color>"
          : $"<color=#ff9e40>{name} is badly worn ({pct:0}% durability). Repair it at a smith{RepairHint(item)}.</color>";
      Log.Add($"{level}:{(item.m_dropPrefab != null ? item.m_dropPrefab.name : name)}:{pct:0}");
      if (Log.Count > 50) Log.RemoveAt(0);
      if (_warnings != null && !_warnings.Value) return;
      // Critical and broken go to the centre of the screen, worn goes to the top left; all three
      // also go to chat.
      p.Message(level >= 2 ? MessageHud.MessageType.Center : MessageHud.MessageType.TopLeft, text);
      Chat.instance?.AddString(text);
    }

    /// <summary>
    /// Adds the station option to the worn message only when the player is a smith, the item is a
    /// tool, or the player carries at least one kit.
    /// </summary>
    private static string RepairHint(ItemDrop.ItemData item)
    {
      var p = Player.m_localPlayer;
      if (p == null) return "";
      return RepairKits.IsSmith(p) || RepairKits.IsTool(item) || RepairKits.KitCount(p) > 0
        ? " or at a station" : "";
    }

    // --- Repair

    public static float Missing(ItemDrop.ItemData item)
    {
      // Fraction of durability lost, 0 to 1: 30 left of 120 gives 0.75. Items without durability
      // or with no maximum count as 0.
      if (item == null || !item.m_shared.m_useDurability) return 0f;
      float max = item.GetMaxDurability();
      return max <= 0f ? 0f : Mathf.Clamp01(1f - item.m_durability / max);
    }

    /// <summary>
    /// Uses the local player's price factor from Progression.Saga.
    /// </summary>
    public static int GoldCost(ItemDrop.ItemData item) =>
      GoldCostWith(item, Progression.Saga.RepairPriceFactor(Player.m_localPlayer));

    /// The price of putting an item right at a smith, times a sage's discount, priced from
    /// the share of durability it is <see cref="Missing"/>.
    public static int GoldCostWith(ItemDrop.ItemData item, float priceFactor)
    {
      // Zero means no gold repair, and the tooltip then shows no repair line.
      if (item == null || !item.m_shared.m_useDurability || !item.m_shared.m_canBeReparied) return 0;
      float missing = Missing(item);
      if (missing <= 0f) return 0;
      // EconomyLevers may price the full repair by its own curve; otherwise the price is linear
      // in item level.
      float cost = EconomyLevers.RepairCurve
        ? missing * EconomyLevers.RepairFull(LootRoller.ItemLevel(item), Of(GoldRarity, LootRoller.GetRarity(item)), IsEndgame(item) ? EndgameRepair : 1f)
        : missing * (GoldBase + LootRoller.ItemLevel(item) * GoldPerItemLevel)
          * Of(GoldRarity, LootRoller.GetRarity(item))
          * (IsEndgame(item) ? EndgameRepair : 1f);
      // Rounded up to at least 1 gold. On the linear path, missing 0.5 at item level 10 with
      // rarity factor 1.7 and no endgame gives 0.5 × (20 + 50) × 1.7 = 59.5, which is 60 at price
      // factor 1.
      return Mathf.Max(1, Mathf.CeilToInt(cost * priceFactor));
    }

    /// <summary>
    /// Walks down from the clamped tier to the first material ObjectDB knows. Returns null when
    /// none is found or ObjectDB is not loaded.
    /// </summary>
    public static string TierMaterial(int tier)
    {
      for (int i = Mathf.Clamp(tier, 0, TierMaterials.Length - 1); i >= 0; i--)
        if (ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(TierMaterials[i]) != null)
          return TierMaterials[i];
      return null;
    }

    /// What it costs to put the item's steel back at a workbench: a share of the recipe's
    /// first material, or the tier metal when there is no recipe material to go by.
    public static List<KeyValuePair<string, int>> StationCost(ItemDrop.ItemData item)
    {
      var list = new List<KeyValuePair<string, int>>();
      float missing = Missing(item);
      // Returns an empty list when nothing is missing or ObjectDB is not ready, which means no
      // workbench price.
      if (missing <= 0f || ObjectDB.instance == null) return list;
      float scale = Of(MaterialRarity, LootRoller.GetRarity(item))
        * (IsEndgame(item) ? EndgameRepair : 1f);
      var recipe = ObjectDB.instance.GetRecipe(item);
      // Takes the first resource that is a real item, is not used only for upgrades, has a
      // positive amount, and is not a prefab whose name starts with MMO_.
      var cost = recipe?.m_resources?.FirstOrDefault(r =>
        r.m_resItem != null && !r.m_upgraderResource && r.m_amount > 0
        && !r.m_resItem.gameObject.name.StartsWith("MMO_"));
      if (cost != null)
      {
        // For example, 10 of the material at share 0.3, missing 0.5 and scale 1.5 gives 2.25,
        // rounded up to 3.
        list.Add(new KeyValuePair<string, int>(cost.m_resItem.gameObject.name,
          Mathf.Max(1, Mathf.CeilToInt(cost.m_amount * MaterialShare * missing * scale))));
        return list;
      }
      // Fallback when no recipe material qualifies: the tier amount of 4 at missing 0.5 and scale
      // 1 gives 2.
      string tierMat = TierMaterial(Reforge.Tier(item));
      if (tierMat != null)
        list.Add(new KeyValuePair<string, int>(tierMat,
          Mathf.Max(1, Mathf.CeilToInt(TierMaterialAmount * missing * scale))));
      return list;
    }

    /// <summary>
    /// Empty when StationCost has nothing, and RepairLine then offers the smith only.
    /// </summary>
    public static string StationCostText(ItemDrop.ItemData item) =>
      string.Join(", ", StationCost(item).Select(kv => $"{kv.Value} {Reforge.ItemName(kv.Key)}"));

    /// What repairing everything costs, item by item, colour coded. Red marks what the money
    /// runs out before.
    public static string RepairBreakdown(Player p)
    {
      // The pocket is spent in DeathSystem.RepairOrder order. An item it cannot cover is not
      // deducted, so a cheaper item later in the order can still show as affordable.
      var damaged = DeathSystem.Damaged(p);
      if (damaged.Count == 0) return "Repair all\nNothing needs repairing";
      var sb = new StringBuilder("Repair all\n");
      long pocket = Gold.Get(p);
      bool shortOfSome = false;
      foreach (var item in DeathSystem.RepairOrder(damaged))
      {
        int cost = GoldCost(item);
        bool affordable = cost <= pocket;
        if (affordable) pocket -= cost; else shortOfSome = true;
        sb.Append($"{Loot.ItemCodec.DisplayName(item)}  {Mathf.RoundToInt((1f - Missing(item)) * 100f)}%"
          + $"  <color={(affordable ? "#ffd47a" : "#e65242")}>{Economy.Format(cost)}</color>\n");
      }
      // The total counts every damaged item, affordable or not.
      sb.Append("Total: <color=#ffd47a>" + Economy.Format(damaged.Sum(GoldCost)) + "</color>");
      if (shortOfSome) sb.Append("\n<color=#e65242>Red: not enough money, left damaged</color>");
      return sb.ToString();
    }

    /// <summary>
    /// Gives one of three forms: smith only when there are no materials, a note about Blacksmithing
    /// or a Repair Kit, or a plain workbench alternative.
    /// </summary>
    public static string RepairLine(int gold, string materials, bool knowsBlacksmithing, bool tool = false)
    {
      var line = "Repair: " + Economy.Format(gold) + " at a camp smith";
      if (materials.Length == 0) return line;
      // A tool does not need the Blacksmithing line: its workbench repair is offered as is.
      if (!knowsBlacksmithing && !tool)
        return line + ". At a workbench, repairing needs the Blacksmithing profession or a Repair Kit, plus " + materials;
      return line + ", or " + materials + " at a workbench";
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
    [HarmonyPostfix]
    private static void ItemData_GetTooltip(ItemDrop.ItemData item, bool crafting, ref string __result)
    {
      // Crafting-view tooltips and a disabled death system get no repair or wear lines.
      if (crafting || item == null || !DeathSystem.Enabled) return;
      int gold = GoldCost(item);
      if (gold > 0)
        __result += "\n<color=#c8c8c8>" + RepairLine(gold, StationCostText(item), Player.m_localPlayer != null && RepairKits.IsSmith(Player.m_localPlayer), RepairKits.IsTool(item)) + "</color>";
      // The wear line appears only for items that use durability and wear faster than normal.
      float wear = WearMultiplier(item);
      if (wear > 1f && item.m_shared.m_useDurability)
        __result += $"\n<color=#c8c8c8>{(IsEndgame(item) ? "Endgame" : "Epic")} gear: wears {wear:0.##}x faster</color>";
    }

    /// Lets a player who knows Blacksmithing repair rolled gear that has no recipe of its
    /// own at a forge or black forge, when <see cref="StationCost"/> has a price for it.
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.CanRepair))]
    [HarmonyPostfix, HarmonyPriority(Priority.Low)]
    private static void InventoryGui_CanRepair(ItemDrop.ItemData item, ref bool __result)
    {
      // Acts only when the game has refused the repair, and only for repairable items rolled with
      // a rarity.
      if (__result || item == null || !DeathSystem.Enabled || !item.m_shared.m_canBeReparied) return;
      if (!LootRoller.HasRarity(item)) return;
      var p = Player.m_localPlayer;
      var station = p != null ? p.GetCurrentCraftingStation() : null;
      // Only a forge or a black forge qualifies.
      if (station == null || station.m_name != "$piece_forge" && station.m_name != "$piece_blackforge") return;
      if (ObjectDB.instance.GetRecipe(item) != null) return;
      if (!Professions.Crafting.Knows(p, "Blacksmithing")) return;
      __result = StationCost(item).Count > 0;
    }

    /// <summary>
    /// Bundles an item's durability and repair data into an anonymous object; i must not be null.
    /// The first repair line passes true for Blacksmithing, so it always includes the workbench
    /// option.
    /// </summary>
    public static object Describe(ItemDrop.ItemData i) => new
    {
      Prefab = i.m_dropPrefab != null ? i.m_dropPrefab.name : "",
      Rarity = LootRoller.GetRarity(i).ToString(),
      Equipped = i.m_equipped,
      Durability = System.Math.Round(i.m_durability, 2),
      MaxDurability = System.Math.Round(i.GetMaxDurability(), 2),
      Endgame = IsEndgame(i),
      WearMultiplier = WearMultiplier(i),
      GoldCost = GoldCost(i),
      RepairLine = RepairLine(GoldCost(i), StationCostText(i), true),
      RepairLineWithoutBlacksmithing = RepairLine(GoldCost(i), StationCostText(i), false, RepairKits.IsTool(i)),
      Tool = RepairKits.IsTool(i),
      Stations = StationCost(i).Select(kv => new { kv.Key, kv.Value }).ToArray()
    };
  }
}
