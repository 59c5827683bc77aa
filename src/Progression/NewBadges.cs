/*
 * Turns the local player's seen tokens into badges on UI elements. Tokens prefixed f:, p: and k:
 * name eaten foods, placed pieces and crafted recipe items. Sync splits them into three sets, and
 * rebuilds those sets only when the local player or Seen.Version changes; on first sight of a
 * player, SeedOnce may first mark what an established character already knows. Harmony postfixes
 * on the recipe list, recipe detail, build bar and inventory grids ask FoodNew, PieceNew or
 * RecipeNew and hand a kind to Set, which keeps one badge child per element. Postfixes on eating,
 * placing and crafting add tokens and refresh the open recipe list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Loot;
using ValheimMMO.UI;

namespace ValheimMMO.Progression
{
    /// <summary>
    /// Small badges on food you have never eaten, build pieces you have never
    /// placed and recipes you have never crafted.
    ///
    /// Only what lies within the open progression tier is badged. Recipes are
    /// badged in the crafting list, pieces in the build bar, food in every
    /// inventory grid.
    ///
    /// "Seen" is stored on the character. Nothing here blocks anything - it is a
    /// pointer, turned off with the NewBadges setting.
    /// </summary>
    [HarmonyPatch]
    public static class NewBadges
    {
        public static ConfigEntry<bool> Cfg;

        /// <summary>
        /// Badge kinds passed to Set and Style: None hides the badge, Food draws the amber "!"
        /// badge, and New draws the wide "NEW" badge.
        /// </summary>
        public const int None = 0;
        public const int Food = 1;
        public const int New = 2;

        public static void Bind(ConfigFile config)
        {
            Cfg = config.Bind("Hud", "NewBadges", true,
                "Small badges on food you have never eaten, build pieces you have never "
                + "placed and recipes you have never crafted");
            // A change re-applies the open recipe list at once; the build bar and inventory grids
            // only follow on their next UpdatePieceList or UpdateGui.
            Cfg.SettingChanged += (s, e) => RefreshLists();
        }

        /// <summary>
        /// Cfg is null until Bind runs, and a null Cfg reads as on.
        /// </summary>
        public static bool On => Cfg == null || Cfg.Value;

        // ---- State ----------------------------------------------------------

        private static readonly HashSet<string> Eaten = new HashSet<string>();
        /// <summary>
        /// Together with Eaten, these hold token names with their two-character prefix removed:
        /// piece prefab names here, recipe item prefab names in Crafted.
        /// </summary>
        private static readonly HashSet<string> Placed = new HashSet<string>();
        private static readonly HashSet<string> Crafted = new HashSet<string>();
        /// <summary>
        /// The player and Seen.Version the sets were last filled from; -1 makes the first Sync fill
        /// them.
        /// </summary>
        private static Player _for;
        private static int _version = -1;

        /// <summary>
        /// Reads the player's private known-recipes set, which SeedOnce checks against item shared
        /// names and piece m_name values.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, HashSet<string>> KnownRecipes =
            AccessTools.FieldRefAccess<Player, HashSet<string>>("m_knownRecipes");

        /// <summary>
        /// Called by each per-kind test just before its set lookup, so the sets are rebuilt only
        /// after a change of player or Seen.Version, not once per element.
        /// </summary>
        private static void Sync()
        {
            Player p = Player.m_localPlayer;

            // Seeding runs before the rebuild, so for a player the sets were not built for, the
            // rebuild below already reads whatever it marked.
            if (p != null && p != _seeded)
                SeedOnce(p);

            if (p == _for && _version == Seen.Version) return;
            Eaten.Clear();
            Placed.Clear();
            Crafted.Clear();
            _for = p;
            if (p != null)
                foreach (string t in Seen.Tokens(p))
                {
                    // A token needs its two-character prefix plus at least one character; "f:"
                    // alone is skipped, as are tokens with any other prefix.
                    if (t.Length < 3) continue;
                    if (t.StartsWith("f:", StringComparison.Ordinal)) Eaten.Add(t.Substring(2));
                    else if (t.StartsWith("p:", StringComparison.Ordinal)) Placed.Add(t.Substring(2));
                    else if (t.StartsWith("k:", StringComparison.Ordinal)) Crafted.Add(t.Substring(2));
                }
            _version = Seen.Version;
        }

        /// <summary>
        /// The presence of this key in the player's custom data marks the character as seeded;
        /// _seeded only avoids re-checking the same Player object.
        /// </summary>
        public const string KeySeeded = "ValheimMMO.BadgesSeeded";
        private static Player _seeded;
        /// <summary>
        /// Tokens newly marked by the last seeding that got past the key check; 0 when the
        /// character did not qualify.
        /// </summary>
        public static int LastSeedCount;

        /// <summary>
        /// Once per character: an established character has its known recipes,
        /// pieces and foods marked as done, so only what is learned later waves.
        /// </summary>
        private static void SeedOnce(Player p)
        {
            // Returns before setting _seeded while the databases are not ready, so a later Sync
            // tries again.
            if (ObjectDB.instance == null || ZNetScene.instance == null || p.m_customData == null) return;
            _seeded = p;
            // _seeded is set before this check so an already seeded character is looked up once
            // per Player object.
            if (p.m_customData.ContainsKey(KeySeeded)) return;

            int marked = 0;
            HashSet<string> known = KnownRecipes(p);
            // Established means above level 3 or more than 8 known recipes; a level-2 character
            // with 5 known recipes marks nothing here but still gets the key below, so it is never
            // seeded later.
            if (ProgressionGuard.LevelOf(p) > 3 || (known != null && known.Count > 8))
            {
                foreach (Recipe r in ObjectDB.instance.m_recipes)
                {
                    if (r == null || r.m_item == null || r.m_item.m_itemData?.m_shared == null) continue;
                    // Only recipes whose item shared name is known count; the token uses the item
                    // prefab name, the key RecipeNew looks up.
                    if (known == null || !known.Contains(r.m_item.m_itemData.m_shared.m_name)) continue;
                    if (Seen.Mark(p, "k:" + r.m_item.name)) marked++;
                    // A known food recipe also counts its food as eaten, under the item's prefab
                    // name.
                    if (IsFood(r.m_item.m_itemData) && Seen.Mark(p, "f:" + r.m_item.name)) marked++;
                }
                // Pieces come from every scene prefab with a Piece component, matched by the
                // piece's m_name against the known set, and marked by prefab name.
                foreach (GameObject go in ZNetScene.instance.m_prefabs)
                {
                    Piece piece = go == null ? null : go.GetComponent<Piece>();
                    if (piece == null || known == null || !known.Contains(piece.m_name)) continue;
                    if (Seen.Mark(p, "p:" + piece.name)) marked++;
                }
            }

            // Written even when nothing qualified, which ends seeding for this character.
            p.m_customData[KeySeeded] = "1";
            LastSeedCount = marked;
            Plugin.Log.LogInfo($"New badges: seeded {marked} known recipes, pieces and foods as done for {p.GetPlayerName()}");
        }

        /// <summary>The drop prefab name, or the shared name when there is no drop prefab.</summary>
        public static string ItemKey(ItemDrop.ItemData item)
        {
            if (item == null) return null;
            // Null for a null item, or when there is no drop prefab and no shared data; FoodNew
            // then shows no badge.
            return item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared?.m_name;
        }

        public static bool IsFood(ItemDrop.ItemData item)
        {
            // A consumable counts as food when it restores any health, stamina or eitr.
            return item != null && item.m_shared != null
                && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable
                && (item.m_shared.m_food > 0 || item.m_shared.m_foodStamina > 0 || item.m_shared.m_foodEitr > 0);
        }

        // ---- Progression gate -----------------------------------------------

        private static bool Beyond(ItemDrop.ItemData item)
        {
            // Nothing is beyond while all zones are open; otherwise an item of tier 3 is beyond
            // when MaxOpenTier is 2.
            if (item == null || OpenZones.All) return false;
            return ProgressionGuard.TierOf(item) > LootRoller.MaxOpenTier;
        }

        private static bool Beyond(Piece.Requirement[] reqs)
        {
            if (reqs == null) return false;
            // A single required ingredient beyond the open tier is enough.
            foreach (Piece.Requirement r in reqs)
                if (r != null && r.m_resItem != null && Beyond(r.m_resItem.m_itemData)) return true;
            return false;
        }

        // The piece handlers run on every piece-table refresh, so the answer is
        // cached per piece until the open tier changes.
        private static readonly Dictionary<string, bool> PieceBeyond = new Dictionary<string, bool>();
        /// <summary>
        /// The tier the cache was filled for; it starts at -1 so the first call resets it.
        /// </summary>
        private static int _beyondTier = -1;

        private static bool Beyond(Piece piece)
        {
            // With all zones open the value is 99, so opening everything also empties the cache.
            int tier = OpenZones.All ? 99 : LootRoller.MaxOpenTier;
            if (tier != _beyondTier) { PieceBeyond.Clear(); _beyondTier = tier; }
            // Cached by piece prefab name; only the piece's resources are tested.
            if (PieceBeyond.TryGetValue(piece.name, out bool b)) return b;

            b = Beyond(piece.m_resources);
            PieceBeyond[piece.name] = b;
            return b;
        }

        private static bool Beyond(Recipe r)
        {
            if (r == null || r.m_item == null) return false;
            // A recipe is beyond if its product or any ingredient is.
            if (Beyond(r.m_item.m_itemData)) return true;
            return Beyond(r.m_resources);
        }

        // ---- Per-kind tests -------------------------------------------------

        public static bool FoodNew(ItemDrop.ItemData item)
        {
            // The cheap gates come first, so non-food and gated items never touch the seen sets.
            if (!On || !IsFood(item) || Beyond(item)) return false;
            string key = ItemKey(item);
            if (key == null) return false;
            Sync();
            return !Eaten.Contains(key);
        }

        public static bool PieceNew(Piece piece)
        {
            if (!On || piece == null || Beyond(piece)) return false;
            Sync();
            // Keyed by piece prefab name, the same name Player_PlacePiece marks.
            return !Placed.Contains(piece.name);
        }

        public static bool RecipeNew(Recipe r)
        {
            if (!On || r == null || r.m_item == null || Beyond(r)) return false;
            Sync();
            // Keyed by the recipe item's prefab name, the same name the crafting postfix marks.
            return !Crafted.Contains(r.m_item.name);
        }

        /// <summary>Food first: a thing that is both is eaten, not built.</summary>
        private static int RecipeKind(Recipe r)
        {
            if (!On || r == null || r.m_item == null || Beyond(r)) return None;
            // An uneaten food recipe shows the food badge; once it is eaten, it falls through to
            // the crafted test and can still show NEW.
            if (FoodNew(r.m_item.m_itemData)) return Food;
            return RecipeNew(r) ? New : None;
        }

        // ---- Seeing them ----------------------------------------------------

        private static bool MarkToken(string prefix, string name)
        {
            Player p = Player.m_localPlayer;
            // Empty names and names containing a comma are refused, and nothing is marked.
            if (p == null || string.IsNullOrEmpty(name) || name.IndexOf(',') >= 0) return false;
            bool ok = Seen.Mark(p, prefix + name);
            // The recipe list is refreshed only when Seen.Mark reports success.
            if (ok) RefreshLists();
            return ok;
        }

        /// <summary>A seen mark of discovery (lore), not one of the badges' own food, piece and recipe marks.</summary>
        public static bool IsLore(string token) => !string.IsNullOrEmpty(token) && !token.StartsWith("f:", StringComparison.Ordinal)
            && !token.StartsWith("p:", StringComparison.Ordinal) && !token.StartsWith("k:", StringComparison.Ordinal);

        public static bool MarkEaten(string prefab) { return MarkToken("f:", prefab); }
        public static bool MarkPlaced(string prefab) { return MarkToken("p:", prefab); }
        public static bool MarkCrafted(string prefab) { return MarkToken("k:", prefab); }

        /// <summary>Placing a piece marks it placed.</summary>
        [HarmonyPatch(typeof(Player), "PlacePiece")]
        [HarmonyPostfix]
        private static void Player_PlacePiece(Player __instance, Piece piece)
        {
            // Only the local player's placements mark anything.
            if (piece != null && __instance == Player.m_localPlayer) MarkPlaced(piece.name);
        }

        /// <summary>
        /// Filled by the DoCrafting prefix and read by its postfix: the recipe, the count of its
        /// item held before, and the upgrade item's quality before.
        /// </summary>
        private static Recipe _crafting;
        private static int _craftCount;
        private static int _craftQuality;

        /// <summary>
        /// Highest priority, so the counts are taken before other prefixes run.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static void InventoryGui_DoCrafting_Pre(Player player, Recipe ___m_craftRecipe,
            ItemDrop.ItemData ___m_craftUpgradeItem)
        {
            // Cleared first so an early return leaves no stale recipe for the postfix.
            _crafting = null;
            if (player == null || ___m_craftRecipe == null || ___m_craftRecipe.m_item == null) return;
            _crafting = ___m_craftRecipe;
            // Counted by shared name, the same way the postfix counts.
            _craftCount = player.GetInventory().CountItems(___m_craftRecipe.m_item.m_itemData.m_shared.m_name);
            _craftQuality = ___m_craftUpgradeItem != null ? ___m_craftUpgradeItem.m_quality : 0;
        }

        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        [HarmonyPostfix]
        private static void InventoryGui_DoCrafting_Post(Player player, ItemDrop.ItemData ___m_craftUpgradeItem)
        {
            Recipe r = _crafting;
            // Cleared at once so a later postfix without a matching prefix cannot reuse it.
            _crafting = null;
            if (r == null || player == null || player != Player.m_localPlayer) return;
            // Crafting counts as done when the held count rose or the upgrade item's quality rose,
            // for example from 2 items to 3, or from quality 1 to 2.
            bool made = player.GetInventory().CountItems(r.m_item.m_itemData.m_shared.m_name)
                        > _craftCount
                     || (___m_craftUpgradeItem != null && ___m_craftUpgradeItem.m_quality > _craftQuality);
            if (made) MarkCrafted(r.m_item.name);
        }

        // ---- Recipe lists ---------------------------------------------------
        //
        // A badge hangs off each recipe element's root rather than being rebuilt
        // per recipe.

        private static readonly FieldInfo AvailableField =
            AccessTools.Field(typeof(InventoryGui), "m_availableRecipes");

        /// <summary>
        /// RecipeDataPair is reached by reflection; PairField tries a plain field first, then an
        /// auto-property backing field.
        /// </summary>
        private static readonly Type PairType = AccessTools.Inner(typeof(InventoryGui), "RecipeDataPair");
        /// <summary>
        /// If the inner type is absent these stay null, and ApplyRecipes does nothing.
        /// </summary>
        private static readonly FieldInfo PairElement = PairType == null ? null : PairField("InterfaceElement");
        private static readonly FieldInfo PairRecipe = PairType == null ? null : PairField("Recipe");

        private static FieldInfo PairField(string name)
        {
            return PairType.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                   ?? PairType.GetField("<" + name + ">k__BackingField",
                       BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        }
        /// <summary>
        /// The m_go field of the Hud's inner PieceIconData, read from each build bar icon entry.
        /// </summary>
        private static readonly FieldInfo IconGo = AccessTools.Field(
            AccessTools.Inner(typeof(Hud), "PieceIconData"), "m_go");

        private static void ApplyRecipes(InventoryGui gui)
        {
            if (gui == null) return;
            // Any reflected member missing turns recipe badges off silently.
            IList list = AvailableField?.GetValue(gui) as IList;
            if (list == null || PairElement == null || PairRecipe == null) return;
            for (int i = 0; i < list.Count; i++)
            {
                object pair = list[i];
                GameObject go = pair == null ? null : PairElement.GetValue(pair) as GameObject;
                if (go == null) continue;
                // Each row gets its recipe's kind; a null recipe gives None, which hides any
                // existing badge.
                Set(go.transform, RecipeKind(PairRecipe.GetValue(pair) as Recipe));
            }
        }

        /// <summary>Re-apply to the open list: turning the badges off has to clear them now, not the next time a list happens to rebuild.</summary>
        public static void RefreshLists()
        {
            // Any exception is swallowed, so a setting change or a new mark never throws into its
            // caller.
            try { ApplyRecipes(InventoryGui.instance); } catch (Exception) { /* no crafting window */ }
        }

        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList")]
        [HarmonyPostfix]
        private static void InventoryGui_UpdateRecipeList(InventoryGui __instance)
        {
            ApplyRecipes(__instance);
        }

        // The detail panel states the reason in words.
        private const string TipCrafted = "\n<color=#80CCFF>Not crafted yet</color>";
        /// <summary>
        /// Each tip begins with a newline so it sits on its own line below the description.
        /// </summary>
        private const string TipEaten = "\n<color=#FFD633>Not eaten yet</color>";

        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
        [HarmonyPostfix]
        private static void InventoryGui_UpdateRecipe(Recipe ___m_craftRecipe, TMP_Text ___m_recipeDecription)
        {
            if (___m_recipeDecription == null || !On) return;
            if (___m_craftRecipe == null || ___m_craftRecipe.m_item == null) return;
            int kind = RecipeKind(___m_craftRecipe);
            // Food wins over New, matching the badge that the list row shows.
            string tip = kind == Food ? TipEaten : kind == New ? TipCrafted : null;
            if (tip == null) return;

            // Appended only when not already there, so it never stacks.
            string t = ___m_recipeDecription.text ?? "";
            // A description the game rebuilds gets the tip again, while one already ending with it
            // is left alone.
            if (!t.EndsWith(tip, StringComparison.Ordinal)) ___m_recipeDecription.text = t + tip;
        }

        // ---- The badge itself -----------------------------------------------

        /// <summary>m_pieceIcons rebuilds whenever the selection changes, so the badges ride it.</summary>
        [HarmonyPatch(typeof(Hud), "UpdatePieceList")]
        [HarmonyPostfix]
        private static void Hud_UpdatePieceList(Hud __instance, Player player, IList ___m_pieceIcons)
        {
            // Only acts while the build selection is visible.
            if (___m_pieceIcons == null || player == null || !Hud.IsPieceSelectionVisible()) return;
            List<Piece> all = player.GetBuildPieces();
            // Icons are paired with pieces by index, so a count mismatch leaves every badge as it
            // was.
            if (all == null || all.Count != ___m_pieceIcons.Count) return;

            for (int i = 0; i < all.Count; i++)
            {
                GameObject go = ___m_pieceIcons[i] == null ? null : IconGo?.GetValue(___m_pieceIcons[i]) as GameObject;
                if (go == null) continue;
                Set(go.transform, PieceNew(all[i]) ? New : None);
            }
        }

        /// <summary>One path for every inventory grid: the player's own and any open container.</summary>
        [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
        [HarmonyPostfix]
        private static void InventoryGrid_UpdateGui(List<InventoryElement> ___m_elements, Inventory ___m_inventory)
        {
            if (___m_elements == null || ___m_inventory == null) return;
            // Read once per update; when off, item stays null, so every element's badge is hidden.
            bool on = On;
            for (int i = 0; i < ___m_elements.Count; i++)
            {
                InventoryElement el = ___m_elements[i];
                // Each element's slot is looked up by its grid position; an empty slot gives null
                // and no badge.
                ItemDrop.ItemData item = on ? ___m_inventory.GetItemAt(el.Position.x, el.Position.y) : null;
                Set(el.transform, FoodNew(item) ? Food : None);
            }
        }

        /// <summary>Eating is how food stops waving.</summary>
        [HarmonyPatch(typeof(Player), "EatFood")]
        [HarmonyPostfix]
        private static void Player_EatFood(Player __instance, ItemDrop.ItemData item, bool __result)
        {
            // Only a successful eat by the local player marks anything; a null key is refused by
            // MarkToken.
            if (__result && __instance == Player.m_localPlayer) MarkEaten(ItemKey(item));
        }

        // ---- Widgets --------------------------------------------------------

        private const string BadgeName = "VMMO_NewBadge";

        /// <summary>
        /// Holds the badge's image, label and current kind; Kind starts at -1 so the first Set
        /// always styles it.
        /// </summary>
        private sealed class BadgeMark : MonoBehaviour
        {
            public Image Back;
            public Text Label;
            public int Kind = -1;
        }

        /// <summary>
        /// One badge per element, built once and afterwards only restyled, shown or hidden.
        /// </summary>
        public static void Set(Transform parent, int kind)
        {
            if (parent == null) return;
            // The badge is found by its child name, so each element holds at most one.
            Transform keep = parent.Find(BadgeName);
            if (keep == null)
            {
                // No badge is built only to be hidden.
                if (kind == None) return;
                keep = Build(parent);
            }

            if (kind == None)
            {
                if (keep.gameObject.activeSelf) keep.gameObject.SetActive(false);
                return;
            }

            BadgeMark m = keep.GetComponent<BadgeMark>();
            // Restyled only when the kind changes.
            if (m.Kind != kind) Style(m, kind);
            if (!keep.gameObject.activeSelf) keep.gameObject.SetActive(true);
        }

        private static Transform Build(Transform parent)
        {
            // Anchored and pivoted at the parent's top-left corner, 2 pixels in from each edge, 16
            // by 16 until Style resizes it.
            RectTransform go = UiKit.Rect(BadgeName, parent, new Vector2(0f, 1f),
                new Vector2(2f, -2f), new Vector2(16f, 16f), new Vector2(0f, 1f));
            BadgeMark m = go.gameObject.AddComponent<BadgeMark>();
            m.Back = UiKit.Img(go, KitSprites.Rounded, Theme.Warn, true);
            m.Label = UiKit.MakeText(go, "!", TextStyle.SmallBold, Theme.Ink, TextAnchor.MiddleCenter);
            // The label is 34 wide and does not wrap, so "NEW" stays on one line when Style makes
            // the badge 30 wide.
            UiKit.Place(m.Label.rectTransform, new Vector2(0.5f, 0.5f), Vector2.zero,
                new Vector2(34f, 16f));
            m.Label.horizontalOverflow = HorizontalWrapMode.Overflow;
            m.Label.fontSize = 11;
            return go;
        }

        private static void Style(BadgeMark m, int kind)
        {
            m.Kind = kind;
            RectTransform rt = (RectTransform)m.transform;
            if (kind == Food)
            {
                rt.sizeDelta = new Vector2(15f, 15f);
                m.Back.color = new Color(1f, 0.84f, 0.2f, 0.96f);   // amber - "!"
                m.Label.text = "!";
                m.Label.color = Theme.Ink;
                return;
            }
            // Any kind other than Food gets the wide blue NEW style.
            rt.sizeDelta = new Vector2(30f, 14f);
            m.Back.color = new Color(0.16f, 0.36f, 0.5f, 0.95f);    // desaturated blue
            m.Label.text = "NEW";
            m.Label.color = Color.white;
        }

        // ---- Admin: forget ---------------------------------------------------

        /// <summary>Forgets the seen marks of one kind, or all of them.</summary>
        public static bool Forget(string kind)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return false;
            bool any = false;
            // Walks a copy of the tokens, so removals during the loop do not disturb the
            // enumeration.
            foreach (string t in new List<string>(Seen.Tokens(p)))
            {
                // Null and "all" drop every token, lore marks included; an unknown kind drops
                // nothing.
                bool drop = kind == null || kind == "all"
                    || (kind == "food" && t.StartsWith("f:", StringComparison.Ordinal))
                    || (kind == "piece" && t.StartsWith("p:", StringComparison.Ordinal))
                    || (kind == "recipe" && t.StartsWith("k:", StringComparison.Ordinal));
                if (drop) any |= Seen.Forget(p, t);
            }
            // The list is refreshed even when nothing was forgotten.
            RefreshLists();
            return any;
        }
    }
}
