/*
 * Test commands for belts: they give and equip belts, simulate a legacy save and a relog, check
 * save validation and level budgets, and report the belt state as anonymous objects for the test
 * side to read. TryHandleBelts dispatches on the command string. The inv_ commands park items in
 * the static _stash and _held lists, which persist across calls until the matching unstash or
 * release command puts them back. Commands that change equipment call StatCalculator.Invalidate
 * before reading BeltState, so carry weight and item level reflect the change.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using Jotunn.Managers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Loot;
using ValheimMMO.Progression;
using ValheimMMO.Server;
using ValheimMMO.Stats;
using ValheimMMO.UI;
using HarmonyLib;

namespace ValheimMMO.Automation;

public static partial class TestCommands
{
    /// <summary>
    /// Returns true with a result for each command it knows, and false with a null result
    /// otherwise. A missing prefab or item throws ArgumentException rather than returning false.
    /// </summary>
    private static bool TryHandleBelts(string cmd, JObject args, out object? result)
    {
        result = null;
        switch (cmd)
        {
            case "inv_stash": // tuck everything but the named items into _stash
                {
                    // An absent "keep" array gives an empty list, so every item is moved. Items
                    // without a drop prefab never match a keep name, so they are always moved.
                    var keep = (args["keep"] as JArray)?.Select(x => (string)x!).ToList() ?? new List<string>();
                    var inv = Me.GetInventory();
                    // ToList snapshots the matches before any removal, so RemoveItem never changes
                    // the collection while it is being enumerated.
                    var moved = inv.GetAllItems().Where(i => !keep.Any(k => i.m_dropPrefab != null && i.m_dropPrefab.name == k)).ToList();
                    // Once removed, the items exist only in _stash until inv_unstash adds them
                    // back.
                    foreach (var m in moved) { _stash.Add(m); inv.RemoveItem(m); }
                    result = new { moved = moved.Count, stashed = _stash.Count, free = inv.GetEmptySlots() };
                    return true;
                }
            case "inv_unstash": // put back what inv_stash held
                {
                    var inv = Me.GetInventory();
                    int back = 0, left = 0;
                    // Iterates over a copy of _stash. "left" counts items that AddItem refused,
                    // for example when the bags fill up.
                    foreach (var m in _stash.ToList())
                        if (inv.AddItem(m)) back++; else left++;
                    _stash.Clear();
                    result = new { back, left, free = inv.GetEmptySlots() };
                    return true;
                }
            case "inv_hold": // like inv_stash, into a separate list
                {
                    // Same filter as inv_stash, but kept apart in _held, so inv_release returns
                    // only what inv_hold took, even while a stash is also outstanding.
                    var keep = (args["keep"] as JArray)?.Select(x => (string)x!).ToList() ?? new List<string>();
                    var inv = Me.GetInventory();
                    foreach (var i in inv.GetAllItems().Where(i => !keep.Any(k => i.m_dropPrefab != null && i.m_dropPrefab.name == k)).ToList())
                    { _held.Add(i); inv.RemoveItem(i); }
                    result = new { held = _held.Count, free = inv.GetEmptySlots() };
                    return true;
                }
            case "inv_release":
                {
                    var inv = Me.GetInventory();
                    int back = 0, left = 0;
                    foreach (var m in _held.ToList())
                        if (inv.AddItem(m)) back++; else left++;
                    _held.Clear();
                    result = new { back, left, free = inv.GetEmptySlots() };
                    return true;
                }
            case "belt_state":
                result = BeltState();
                return true;
            case "belt_give": // a belt, at a roll the tests can reason about
                {
                    var prefab = (string)args["prefab"]!;
                    var item = ItemCodec.NewItem(prefab) ?? throw new ArgumentException("no such item");
                    var rarity = (int?)args["rarity"];
                    // Rarity is optional, and the tier defaults to 0. Without a rarity, the item
                    // keeps whatever NewItem produced.
                    if (rarity != null) LootRoller.ApplyRarity(item, (ValheimMMO.Loot.Rarity)rarity, (int?)args["tier"] ?? 0);
                    // "put" is false when the bags refuse the item. The item is still described in
                    // the result either way.
                    bool put = Me.GetInventory().AddItem(item);
                    result = new { put, item = BeltItem(item) };
                    return true;
                }
            case "belt_equip": // onto the belt: through the menu when the test wants the menu's own rules to decide
                {
                    var prefab = (string)args["prefab"]!;
                    var item = Find(prefab) ?? throw new ArgumentException("not in the bags");
                    // Only "via": "menu" goes through CharacterMenu's slot rules. Any other value,
                    // or no value, calls the player's own EquipItem.
                    if ((string?)args["via"] == "menu") CharacterMenu.Equip(Me, GearSlot.Belt, item);
                    else Me.EquipItem(item);
                    StatCalculator.Invalidate();
                    result = BeltState();
                    return true;
                }
            case "belt_unequip":
                CharacterMenu.Unequip(Me, GearSlot.Belt);
                result = BeltState();
                return true;
            case "belt_utility": // onto the utility slot: what the menu says, then what it did about it
                {
                    var prefab = (string)args["prefab"]!;
                    var item = Find(prefab) ?? throw new ArgumentException("not in the bags");
                    // "fits" is reported even when it is false. Equip is attempted only when the
                    // menu accepts the item for the utility slot.
                    bool fits = CharacterMenu.Fits(item, GearSlot.Utility);
                    if (fits) CharacterMenu.Equip(Me, GearSlot.Utility, item);
                    StatCalculator.Invalidate();
                    result = new { fits, state = BeltState() };
                    return true;
                }
            case "belt_legacy_load": // a save from before the jewellery slots: no slot tag, but equipped as a belt
                {
                    var item = Find((string)args["prefab"]!) ?? throw new ArgumentException("not in the bags");
                    // Strips the slot tag and marks the item as equipped, so it looks like an
                    // older save. Equip effects are suppressed, as on a load.
                    item.m_customData.Remove("ValheimMMO.JewelrySlot");
                    item.m_equipped = true;
                    bool ok = Me.EquipItem(item, triggerEquipEffects: false);
                    // Clears the flag again on failure, so the item is not left marked as equipped
                    // while it is not worn.
                    if (!ok) item.m_equipped = false;
                    StatCalculator.Invalidate();
                    result = new { ok, state = BeltState() };
                    return true;
                }
            case "belt_relog":
                {
                    // Round-trips the player's inventory through a ZPackage into a fresh Inventory
                    // of the same size. SetPos(0) rewinds the package before Load. The player's
                    // own inventory is only read here.
                    var pkg = new ZPackage();
                    Me.GetInventory().Save(pkg);
                    pkg.SetPos(0);
                    var fresh = new Inventory("Inventory", null, Me.GetInventory().GetWidth(), Me.GetInventory().GetHeight());
                    fresh.Load(pkg);
                    // Picks the first reloaded item still tagged "Belt", which shows whether the
                    // slot tag survived save and load.
                    var loaded = fresh.GetAllItems().FirstOrDefault(i => i.m_customData.TryGetValue("ValheimMMO.JewelrySlot", out var s) && s == "Belt");
                    // What a log-off might have left behind on the character out in the world.
                    foreach (var d in Belts.Defs.Select(d => d.Prefab).Concat(new[] { "BeltStrength" }))
                    {
                        // For each belt definition, plus "BeltStrength", removes that prefab's
                        // equip status effect if the prefab and the effect exist.
                        var se = ObjectDB.instance.GetItemPrefab(d)?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_equipStatusEffect;
                        if (se != null) Me.GetSEMan().RemoveStatusEffect(se.NameHash(), true);
                    }
                    // Captured after the effects are stripped but before Reconcile, so comparing
                    // it with state.carryWeight shows what Reconcile restored.
                    var before = Me.GetMaxCarryWeight();
                    Belts.Reconcile(Me);
                    result = new { reloaded = loaded?.m_dropPrefab?.name, before, state = BeltState() };
                    return true;
                }
            case "belt_clear":
                CharacterMenu.Unequip(Me, GearSlot.Belt);
                var strays = Me.GetInventory().GetAllItems().Where(Belts.IsBelt).ToList();
                // Covers belts still in the bags after the menu unequip. Each one is unequipped
                // first if it is worn, then removed.
                foreach (var stray in strays) { if (stray.m_equipped) Me.UnequipItem(stray, false); Me.GetInventory().RemoveItem(stray); }
                // The Wishbone goes too.
                foreach (var n in new[] { "Wishbone" })
                {
                    var i = Find(n);
                    // Same unequip-then-remove step for the Wishbone, if one is carried.
                    if (i != null) { if (i.m_equipped) Me.UnequipItem(i, false); Me.GetInventory().RemoveItem(i); }
                }
                // Runs after the removals, so the remaining effects match a player with no belt.
                Belts.Reconcile(Me);
                StatCalculator.Invalidate();
                result = new { removed = strays.Count };
                return true;

            case "belt_savecheck":
                {
                    var item = ItemCodec.NewItem((string)args["prefab"]!) ?? throw new ArgumentException("no such item");
                    // Rarity and tier are applied the same way as in belt_give, with the tier
                    // defaulting to 0.
                    if (args["rarity"] != null) LootRoller.ApplyRarity(item, (Rarity)(int)args["rarity"]!, (int?)args["tier"] ?? 0);
                    // Tags the item as a belt, so the save check treats it as worn in the belt
                    // slot.
                    item.m_customData["ValheimMMO.JewelrySlot"] = "Belt";
                    var summary = new SaveSummary { Level = (int?)args["level"] ?? 1 };
                    summary.Equipped.Add(item);
                    result = new
                    {
                        ok = ProgressionGuard.CheckSave(new SaveSummary(), summary),
                        budget = Reforge.BudgetProblem(item),
                        required = ProgressionGuard.RequiredLevel(item),
                    };
                    return true;
                }
            case "belt_budget": // what a belt is worth at each level, beside what the ring is
                {
                    // Uses levels 10, 30 and 50 when none are given.
                    var levels = (JArray?)args["levels"] ?? new JArray(10, 30, 50);
                    result = levels.Select(l => (int)l!).Select(l => new
                    {
                        level = l,
                        ring = LootRoller.Budget(l, ItemCodec.NewItem("MMO_Ring")),
                        belt = LootRoller.Budget(l, ItemCodec.NewItem(Belts.Defs[0].Prefab)),
                    }).ToArray();
                    return true;
                }
            default:
                return false;
        }
    }

    /// <summary>
    /// Returns null for a null item. The "stats" field lists only stats whose value is above zero,
    /// keyed by enum name.
    /// </summary>
    private static object? BeltItem(ItemDrop.ItemData? i) => i == null ? null : new
    {
        prefab = i.m_dropPrefab != null ? i.m_dropPrefab.name : null,
        name = i.m_shared.m_name,
        ilvl = LootRoller.ItemLevel(i),
        rarity = LootRoller.GetRarity(i).ToString(),
        carry = Belts.CarryOf(i),
        stats = Enum.GetValues(typeof(Stats.StatType)).Cast<Stats.StatType>()
            .Where(s => LootRoller.GetItemStat(i, s) > 0f)
            .ToDictionary(s => s.ToString(), s => LootRoller.GetItemStat(i, s)),
        fitsUtility = CharacterMenu.Fits(i, GearSlot.Utility),
        fitsBelt = CharacterMenu.Fits(i, GearSlot.Belt),
    };

    /// <summary>
    /// Builds the snapshot most belt commands return: the belt in the slot, the utility item, carry
    /// weight, strength effects currently active, whether the Wishbone effect is on, and the
    /// average item level.
    /// </summary>
    private static object BeltState()
    {
        var p = Me;
        // Every strength effect a belt or the legacy item could have put there, by name, whether or not this player has one on.
        var ses = Belts.Defs.Select(d => d.Prefab).Concat(new[] { "BeltStrength" })
            .Select(n => ObjectDB.instance.GetItemPrefab(n)?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_equipStatusEffect)
            .Where(s => s != null).ToArray()!;
        var utility = CharacterMenu.ItemIn(p, GearSlot.Utility);
        var wishbone = ObjectDB.instance.GetItemPrefab("Wishbone")?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_equipStatusEffect;
        return new
        {
            belt = BeltItem(CharacterMenu.ItemIn(p, GearSlot.Belt)),
            utility = utility == null ? null : (utility.m_dropPrefab != null ? utility.m_dropPrefab.name : utility.m_shared.m_name),
            carryWeight = p.GetMaxCarryWeight(),
            activeEffects = ses.Where(s => p.GetSEMan().GetStatusEffect(s!.NameHash()) != null).Select(s => s!.name).ToArray(),
            wishbone = wishbone != null && p.GetSEMan().GetStatusEffect(wishbone.NameHash()) != null,
            avgItemLevel = CharacterMenu.AverageItemLevel(p),
        };
    }

    // The carried blueprint a test names by id and/or copy.
    private static ItemDrop.ItemData BlueprintArg(JObject args)
    {
        // Each filter applies only when its argument is present. With neither argument, the first
        // carried blueprint is returned.
        var carried = Building.BlueprintClient.Carried(Me);
        string? id = (string?)args["id"], copy = (string?)args["copy"];
        return carried.FirstOrDefault(i => (id == null || Building.Blueprints.IdOf(i) == id)
                                           && (copy == null || Building.Blueprints.CopyOf(i) == copy))
            ?? throw new ArgumentException("no such blueprint in the bags");
    }

    /// <summary>
    /// Collects the blueprint's id, copy, title, signature, bind and maker data, its bound owner,
    /// and the packed stored-item form, so tests can compare copies.
    /// </summary>
    private static object BlueprintItem(ItemDrop.ItemData i) => new
    {
        id = Building.Blueprints.IdOf(i),
        copy = Building.Blueprints.CopyOf(i),
        title = Building.Blueprints.Title(i),
        sig = Building.Blueprints.Get(i, "ValheimMMO.BlueprintSig"),
        bind = Building.Blueprints.Get(i, "ValheimMMO.Bind"),
        bound = Loot.Binding.BoundTo(i),
        maker = Building.Blueprints.Get(i, "ValheimMMO.BlueprintMaker"),
        summary = Social.StoredItem.Pack(i),
    };

    /// <summary>
    /// Reads the player's private m_knownRecipes field through reflection. The result is the
    /// player's own set object, so adding to or removing from it changes what the player knows.
    /// </summary>
    private static HashSet<string> KnownRecipes => Traverse.Create(Me).Field("m_knownRecipes").GetValue<HashSet<string>>();
}
