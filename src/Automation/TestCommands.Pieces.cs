/*
 * Test-automation commands for armor pieces, sets and their loot. TryHandlePieces matches a
 * command name, reads its JSON arguments, acts on the character Me, its bags and worn slots, and
 * on the open-zone count, loot rolls, quest gear choices and paperdoll visuals. It puts an
 * anonymous object describing the outcome in result. Commands that change equipment mostly end
 * with PieceState, so the reply shows what is actually worn after the change rather than what was
 * asked for. PartRow turns a renderer into one readable row of mesh and material facts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Classes;
using ValheimMMO.Core;
using ValheimMMO.Cosmetics;
using ValheimMMO.Loot;
using ValheimMMO.Progression;
using ValheimMMO.Quests;
using ValheimMMO.Stats;
using ValheimMMO.UI;

namespace ValheimMMO.Automation
{
    public static partial class TestCommands
    {
        /// <summary>
        /// Returns true when cmd is one of the piece commands here. Bad input is not caught:
        /// Enum.Parse on an unknown name, a JToken cast of a missing required value, or an explicit
        /// ArgumentException all propagate to the caller.
        /// </summary>
        private static bool TryHandlePieces(string cmd, JObject args, out object result)
        {
            // Assigned first so the out parameter holds null when no case matches.
            result = null;
            switch (cmd)
            {
                // Everything about the piece catalogue and the sets, in one read.
                case "gp_info":
                {
                    // Each piece's budget is taken at the item level its tier maps to through
                    // World.Zones.ItemLevelForTier. hasMat only checks that a prefab named after
                    // the piece with the "_mat_mmo" suffix exists.
                    var db = ObjectDB.instance;
                    // Budget is null when the prefab lookup gives no ItemDrop.
                    result = new
                    {
                        zones = OpenZones.Count, cap = LootRoller.MaxOpenTier,
                        slots = ArmorPieces.AllSlots.ToDictionary(s => s.ToString(), s => SlotShares.Of(s)),
                        pieces = ArmorPieces.Defs.Select(d => new
                        {
                            prefab = d.Prefab, slot = d.Slot.ToString(), tier = d.Tier, weight = d.Weight,
                            hasMat = db.GetItemPrefab(d.Prefab + "_mat_mmo") != null,
                            bench = Bench(d), ingredients = Ingredients(d),
                            budget = ItemDropOf(db.GetItemPrefab(d.Prefab)) is ItemDrop drop
                                ? LootRoller.Budget(World.Zones.ItemLevelForTier(d.Tier), drop.m_itemData)
                                : new float?()
                        }).ToArray(),
                        sets = ArmorSets.Enabled,
                        bonuses = ArmorSets.All.Select(s => new
                        {
                            prefab = s.Prefab, enabled = ArmorSets.IsOn(s)
                        }).ToArray()
                    };
                    return true;
                }

                // A piece, optionally rolled at a rarity for a role, put in the bags.
                case "gp_give":
                {
                    var prefab = (string)args["prefab"];
                    // NewItem returning null, meaning no such prefab, becomes an ArgumentException
                    // that carries the prefab name.
                    var item = ItemCodec.NewItem(prefab, 1, 1)
                        ?? throw new ArgumentException("no item '" + prefab + "'");
                    // def is null for a prefab that is not a known piece, which only matters for
                    // the tier fallback below.
                    var def = ArmorPieces.Resolve(prefab);
                    if (args["rarity"] != null)
                    {
                        // The role is parsed case-insensitively. A missing role becomes "", which
                        // fails to parse, so the role then comes from the class of Me's
                        // progression data, and an unrecognised name does the same.
                        var role = Enum.TryParse((string)args["role"] ?? "", true, out ItemRole r)
                            ? r : ItemRoles.RoleOfClass(ProgressionData.Get(Me).ClassId);
                        // Tier falls back in order: the explicit "tier" argument, then the piece's
                        // own tier, then 0. For example, a non-piece prefab given no tier rolls at
                        // tier 0.
                        LootRoller.ApplyRarity(item, (Rarity)Enum.Parse(typeof(Rarity), (string)args["rarity"], true),
                            (int?)args["tier"] ?? def?.Tier ?? 0, role, null, true, true);
                    }
                    var bags = Me.GetInventory();
                    // added is the inventory's own answer. When it is false, the item was not
                    // placed, but the reply still describes it through PieceRow.
                    var added = bags.AddItem(item);
                    result = new
                    {
                        added,
                        piece = PieceRow(item)
                    };
                    return true;
                }

                // Worn, the way real play wears it.
                case "gp_equip":
                {
                    var prefab = (string)args["prefab"];
                    // Matches on the drop prefab name and skips items that have none. With several
                    // copies in the bags, the first one found is the one equipped.
                    var item = Me.GetInventory().GetAllItems()
                        .FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab)
                        ?? throw new ArgumentException("not in the bags");
                    var def = ArmorPieces.Resolve(item) ?? throw new ArgumentException("not a piece");
                    // A piece's own slot kind is mapped to the character menu's gear slot before
                    // any fit check or equip.
                    var slot = ArmorPieces.GearSlotOf(def.Slot);
                    // Fits is read before Equip, so it shows the menu's own verdict even when
                    // Equip then refuses or puts something else in the slot.
                    bool fits = CharacterMenu.Fits(item, slot);
                    CharacterMenu.Equip(Me, slot, item);
                    // Re-read, and say so both ways: held or not, and why not
                    var worn = CharacterMenu.ItemIn(Me, slot);
                    result = new
                    {
                        slot = slot.ToString(), fits, held = ReferenceEquals(worn, item),
                        wornAs = (object)worn?.m_dropPrefab?.name,
                        reason = ReferenceEquals(worn, item) ? null : ArmorWeights.Why(ClassRegistry.Of(Me), item),
                        pieces = PieceState()
                    };
                    return true;
                }

                // The display name next to the stats tooltip, for that comparison to judge by.
                case "gp_name":
                {
                    // Unlike gp_give, the rarity defaults to Uncommon, the tier is fixed at 2, the
                    // role always comes from the current class, and the item never enters the
                    // bags.
                    var item = ItemCodec.NewItem((string)args["prefab"], 1, 1) ?? throw new ArgumentException("no such item");
                    LootRoller.ApplyRarity(item, (Rarity)Enum.Parse(typeof(Rarity), (string)args["rarity"] ?? "Uncommon", true),
                        2, ItemRoles.RoleOfClass(ProgressionData.Get(Me).ClassId));
                    result = new { name = ItemCodec.DisplayName(item), suffix = ItemSuffix.Of(item) };
                    return true;
                }

                // Hover-compare: the tooltip, the piece's armor and the body armor worn now.
                case "gp_compare":
                {
                    // Items for which IsJewelryEquipped is true are passed over, so the picked
                    // item is a bag copy and not one already equipped. The reply sets the tooltip
                    // beside the piece's armor and the total body armor worn.
                    var item = Me.GetInventory().GetAllItems().FirstOrDefault(i =>
                        i.m_dropPrefab != null && i.m_dropPrefab.name == (string)args["prefab"] && !LootRoller.IsJewelryEquipped(i))
                        ?? throw new ArgumentException("not in the bags");
                    result = new { tip = ItemComparison.Build(item), codArmor = item.GetArmor(),
                        wornArmor = Me.GetBodyArmor() };
                    return true;
                }

                case "gp_unequip":
                {
                    // The slot name is parsed case-insensitively against GearSlot, and an unknown
                    // name throws.
                    var slot = (GearSlot)Enum.Parse(typeof(GearSlot), (string)args["slot"], true);
                    CharacterMenu.Unequip(Me, slot);
                    result = PieceState();
                    return true;
                }

                // The open-zone count the loot gate reads — set, or just queried.
                case "gp_zones":
                    // The count is written only when given. Both values are then read back, so the
                    // reply shows the cap as it stands after the change.
                    if (args["count"] != null) OpenZones.Set((int)args["count"]);
                    result = new { count = OpenZones.Count, cap = LootRoller.MaxOpenTier };
                    return true;

                // The character menu's columns and the on-screen rectangle and label of each slot.
                case "gp_menu":
                    // Closing returns at once with the open flag alone and skips the slot scan.
                    if ((bool?)args["close"] == true) { CharacterMenu.Close(); result = new { open = CharacterMenu.IsOpen }; return true; }
                    if ((bool?)args["open"] == true && !CharacterMenu.IsOpen) CharacterMenu.Open();
                    var slots = new List<object>();
                    // Slots are found by scanning every Transform in the scene for names starting
                    // "Slot_", so the list holds whatever such objects are active at that moment,
                    // not only the menu's.
                    foreach (var t in UnityEngine.Object.FindObjectsOfType<UnityEngine.Transform>())
                    {
                        if (!t.name.StartsWith("Slot_") || !t.gameObject.activeInHierarchy) continue;
                        // Only RectTransforms carry the corner data needed for the rectangle.
                        if (!(t as RectTransform is RectTransform rt)) continue;
                        // Unity fills the corners bottom-left, top-left, top-right, bottom-right.
                        // The width and height below are corner 2 minus corner 0; for example,
                        // corners (100,50) and (164,114) give w=64 and h=64.
                        var corners = new Vector3[4]; rt.GetWorldCorners(corners);
                        // The search includes inactive children, so a slot with a hidden label
                        // still finds it. bound then stays false, and name and lines are reported
                        // empty.
                        var name = t.GetComponentInChildren<UnityEngine.UI.Text>(true);
                        bool bound = name != null && name.gameObject.activeInHierarchy;
                        // Substring(5) drops the five characters of "Slot_". clipped marks a label
                        // that wrapped past one line.
                        slots.Add(new { slot = t.name.Substring(5), x = corners[0].x, y = corners[0].y,
                            w = corners[2].x - corners[0].x, h = corners[2].y - corners[0].y,
                            name = bound ? name.text : null,
                            lines = bound ? name.cachedTextGenerator.lineCount : 0,
                            clipped = bound && name.cachedTextGenerator.lineCount > 1 });
                    }
                    result = new
                    {
                        open = CharacterMenu.IsOpen,
                        columns = CharacterMenu.Columns.Select(col => col.Select(g => g.ToString()).ToArray()).ToArray(),
                        slots
                    };
                    return true;

                // What is actually worn, per slot — for checking that a piece became equipment
                // rather than disappearing.
                case "gp_state":
                    result = PieceState();
                    return true;

                case "gp_clear":
                {
                    // Every piece slot emptied and every piece taken out of the bags.
                    foreach (var s in ArmorPieces.AllSlots)
                        CharacterMenu.Unequip(Me, ArmorPieces.GearSlotOf(s));
                    // The matches are copied to a list first, because removing items while
                    // enumerating the live inventory collection would change it mid-loop.
                    var junk = Me.GetInventory().GetAllItems()
                        .Where(ArmorPieces.IsPiece).ToList();
                    foreach (var it in junk) Me.GetInventory().RemoveItem(it);
                    // Cached stats are invalidated because worn gear and bag contents just
                    // changed.
                    StatCalculator.Invalidate();
                    result = new { bagsCleared = junk.Count };
                    return true;
                }

                case "loot_roll":
                {
                    // Names parse case-insensitively and default to role Any and rarity Rare. Tier
                    // defaults to 1.
                    var roles = (ItemRole)Enum.Parse(typeof(ItemRole), (string)args["role"] ?? "Any", true);
                    var want = (Rarity)Enum.Parse(typeof(Rarity), (string)args["rarity"] ?? "Rare", true);
                    var tier = (int?)args["tier"] ?? 1;
                    // The sample size defaults to 600 and is capped at 5000, so asking for 10000
                    // runs 5000 rolls.
                    int count = Math.Min(5000, (int?)args["count"] ?? 600);
                    int none = 0;
                    var byPrefab = new Dictionary<string, int>();
                    for (int i = 0; i < count; i++)
                    {
                        var it = LootRoller.CreateGear(tier, want, roles);
                        // Rolls that produce nothing, or an item with no drop prefab, are counted
                        // together in none rather than in byPrefab.
                        if (it == null) { none++; continue; }
                        var prefab = it.m_dropPrefab != null ? it.m_dropPrefab.name : null;
                        if (prefab == null) { none++; continue; }
                        byPrefab[prefab] = byPrefab.TryGetValue(prefab, out int c) ? c + 1 : 1;
                    }
                    result = new { tier, role = roles.ToString(), count, none, byPrefab,
                        cap = LootRoller.MaxOpenTier,
                        level = args["level"] != null ? LootRoller.TierForLevel((int)args["level"]) : -1 };
                    return true;
                }

                // A sample of rolled gear: which pieces and sets came up, how many pieces were
                // over budget, and how many the rolled role cannot wear.
                case "gp_loot":
                {
                    var role = (ItemRole)Enum.Parse(typeof(ItemRole), (string)args["role"] ?? "Any", true);
                    var want = (Rarity)Enum.Parse(typeof(Rarity), (string)args["rarity"] ?? "Rare", true);
                    var tier = (int?)args["tier"] ?? 1;
                    // Capped at 3000 rolls, lower than loot_roll's cap, because each piece also
                    // runs a budget check and a wearability check.
                    int count = Math.Min(3000, (int?)args["count"] ?? 600);
                    var byPrefab = new Dictionary<string, int>();
                    var bySet = new Dictionary<string, int>();
                    int pieces = 0, overBudget = 0, unwearable = 0;
                    for (int i = 0; i < count; i++)
                    {
                        var it = LootRoller.CreateGear(tier, want, role);
                        // Sets are counted before the piece filter, so a rolled set item shows up
                        // in bySet even when IsPiece rejects it.
                        if (it != null && ArmorSets.Get(it.m_dropPrefab?.name) != null)
                        {
                            var set = it.m_dropPrefab.name;
                            bySet[set] = bySet.TryGetValue(set, out int n) ? n + 1 : 1;
                        }
                        if (it == null || !ArmorPieces.IsPiece(it)) continue;
                        pieces++;
                        var prefab = it.m_dropPrefab.name;
                        byPrefab[prefab] = byPrefab.TryGetValue(prefab, out int c) ? c + 1 : 1;
                        // Any non-null problem from the budget check counts as over budget.
                        if (Reforge.BudgetProblem(it, false) != null) overBudget++;
                        // Wearability pairs the role rolled onto the item with the item's own
                        // armor weight, not with Me's class.
                        if (!ArmorWeights.RoleCanWear(ItemRoles.RoleOf(it), ArmorWeights.Of(it))) unwearable++;
                    }
                    result = new { tier, role = role.ToString(), count, pieces, byPrefab, overBudget, unwearable, bySet };
                    return true;
                }

                // A quest's gear chooser, exactly as the player sees it: its pool, with any
                // recorded answer wiped first so every run chooses for itself.
                case "gp_quest":
                {
                    var q = QuestManager.Get((string)args["id"]) ?? throw new ArgumentException("no such quest");
                    QuestManager.ClearChoices(Me, q);
                    var pool = QuestManager.GearChoices(Me, q);
                    // piece and tier come from the quest's first reward gear entry, and they are
                    // null when that list is empty.
                    result = new { quest = q.id, piece = q.rewardGear.FirstOrDefault()?.piece,
                        tier = q.rewardGear.FirstOrDefault()?.tier, pool = pool.Select(PieceRow).ToArray() };
                    return true;
                }

                // Whether a save wearing this piece passes the progression check.
                case "gp_savecheck":
                {
                    var item = ItemCodec.NewItem((string)args["prefab"], 1, 1) ?? throw new ArgumentException("no such item");
                    if (args["rarity"] != null)
                        LootRoller.ApplyRarity(item, (Rarity)(int)args["rarity"], (int?)args["tier"] ?? 0,
                            ItemRole.Melee, null, true, true);
                    if (args["stat"] != null)
                        item.m_customData["ValheimMMO.Stat." + (string)args["stat"]] =
                            ((float)args["value"]).ToString(System.Globalization.CultureInfo.InvariantCulture);
                    // Every item here is tagged with a jewelry slot, "Shoulders" unless another is
                    // given. The summary's level defaults to 1.
                    item.m_customData["ValheimMMO.JewelrySlot"] = (string)args["slot"] ?? "Shoulders";
                    var save = new ValheimMMO.Server.SaveSummary { Level = (int?)args["level"] ?? 1 };
                    save.Equipped.Add(item);
                    result = new
                    {
                        sentinel = ProgressionGuard.CheckSave(new ValheimMMO.Server.SaveSummary(), save),
                        problem = Reforge.BudgetProblem(item, false), needs = ProgressionGuard.RequiredLevel(item),
                        piece = PieceRow(item)
                    };
                    return true;
                }

                case "gp_budget":
                    // Without a "levels" array, budgets are reported at levels 10, 30 and 50. Each
                    // level row covers eight fixed prefabs, one per kind of slot.
                    result = ((JArray)args["levels"] ?? new JArray(10, 30, 50)).Select(l => new
                    {
                        level = (int)l, chest = LootRoller.Budget((int)l, ItemCodec.NewItem("ArmorLeatherChest", 1, 1)),
                        helm = LootRoller.Budget((int)l, ItemCodec.NewItem("HelmetLeather", 1, 1)),
                        cape = LootRoller.Budget((int)l, ItemCodec.NewItem("CapeDeerHide", 1, 1)),
                        ring = LootRoller.Budget((int)l, ItemCodec.NewItem("MMO_Ring", 1, 1)),
                        shoulders = LootRoller.Budget((int)l, ItemCodec.NewItem("MMO_ShouldersLeather", 1, 1)),
                        boots = LootRoller.Budget((int)l, ItemCodec.NewItem("MMO_BootsLeather", 1, 1)),
                        gloves = LootRoller.Budget((int)l, ItemCodec.NewItem("MMO_GlovesLeather", 1, 1)),
                        bracers = LootRoller.Budget((int)l, ItemCodec.NewItem("MMO_BracersLeather", 1, 1))
                    }).ToArray();
                    return true;

                case "gp_refresh":
                    // The piece visuals are synced against Me's VisEquipment before the state is
                    // read, so the reply reflects the rebuilt visuals.
                    PieceVisuals.Sync(Me.GetComponent<VisEquipment>());
                    result = PieceState();
                    return true;

                // Paperdoll adjustment: the shoulder pad's drop follow, and an in-place
                // rebuild at the applied rotation.
                case "gp_pads":
                {
                    // The null-conditional access lets this command run with no arguments at all.
                    // Follow is written on the PadFollow type itself, not on one pad.
                    if (args?["follow"] != null)
                        PieceVisuals.PadFollow.Follow = (float)args["follow"];
                    // When "mannequin" is true, the mannequin's visuals are inspected instead of
                    // Me's. With no rig found, pads is null and the rebuild is skipped.
                    var vis = args?["mannequin"] != null && (bool)args["mannequin"] ? Mannequin.Vis : Me.GetComponent<VisEquipment>();
                    var rig = PieceVisuals.RigOf(vis);
                    // The rebuild reuses the rig's currently applied rotation, so it refreshes the
                    // pads in place without turning them.
                    if (rig != null && args?["rebuild"] != null && (bool)args["rebuild"])
                        rig.Rebuild(vis, rig.Applied);
                    result = new { follow = PieceVisuals.PadFollow.Follow,
                        pads = rig == null ? null : rig.Rigid.Where(g => g != null && g.name.Contains("Shoulders")).Select(g =>
                        {
                            // The pad's parent is taken as the shoulder bone. Arm and forearm are
                            // found by renaming it, so a parent named "LeftShoulder" looks for
                            // child "LeftArm" and then its child "LeftForeArm".
                            var shoulder = g.transform.parent;
                            var arm = shoulder != null ? shoulder.Find(shoulder.name.Replace("Shoulder", "Arm")) : null;
                            var fore = arm != null ? arm.Find(arm.name.Replace("Arm", "ForeArm")) : null;
                            // The arm-to-forearm direction is given in the pad's local space, or
                            // zero when the chain breaks. A forearm is only found when the arm
                            // was, so arm is never null here.
                            var dir = fore != null ? g.transform.InverseTransformDirection(fore.position - arm.position).normalized : Vector3.zero;
                            return new { name = g.name, parent = shoulder?.name,
                                pos = g.transform.localPosition.ToString("F4"), rot = g.transform.localEulerAngles.ToString("F2"), scale = g.transform.localScale.ToString("F3"),
                                flap = arm != null ? Vector3.Distance(g.transform.position, arm.position) : -1f,
                                axis = dir.ToString("F3"), at = g.GetComponent<PieceVisuals.PadFollow>() != null };
                        }).ToArray() };
                    return true;
                }

                default:
                    // No case matched: result stays null and false tells the caller that cmd is
                    // not a piece command.
                    return false;
            }
        }

        /// <summary>One row of what a mesh is built from: its submesh count and the main
        /// properties of each of its materials.</summary>
        private static object PartRow(Renderer r)
        {
            // A skinned renderer gives its shared mesh directly, and any other renderer gives its
            // MeshFilter's. Without either, subs is 0. Each material entry is prefixed with its
            // index, an empty material slot reads "(null)", and a property the shader lacks shows
            // "-".
            var src = r is SkinnedMeshRenderer skinned ? skinned.sharedMesh : r.GetComponent<MeshFilter>()?.sharedMesh;
            return new { name = r.name, subs = src != null ? src.subMeshCount : 0,
                mats = r.sharedMaterials.Select((mat, i) => mat == null ? "(null)" : i + ":" + mat.name
                    + " col=" + (mat.HasProperty("_Color") ? mat.GetColor("_Color").ToString("F2") : "-")
                    + " metal=" + (mat.HasProperty("_Metallic") ? mat.GetFloat("_Metallic").ToString("F2") : "-")
                    + " gloss=" + (mat.HasProperty("_Glossiness") ? mat.GetFloat("_Glossiness").ToString("F2") : "-")
                    + " tex=" + (mat.mainTexture != null ? mat.mainTexture.name : "none")).ToArray() };
        }

    }
}
