/*
 * Lets building count and draw materials from nearby chests reached through CraftingPlus. Totals
 * caches the chest contents; CanBuildCount combines them with the bag, and postfixes use it to
 * pass HaveRequirements and to show a buildable count and a blue tint in the build UI. On a valid
 * placement that the bags can't cover, the TryPlacePiece prefix blocks it, asks CraftingPlus for a
 * pull of the missing items and records it in pulling and pullAt. The Pulled callback then
 * re-presses placement if the piece is still selected, and Tick drops a pull that has not answered
 * after 6 s, so only one pull is in flight at a time.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Professions;

namespace ValheimMMO.Building
{
    // Building pulls its materials out of nearby chests that can be reached - the same chests
    // crafting uses. Where the bags fall short, the missing amount is requested from the chests
    // first and the placement is pressed again once the pull lands.
    [HarmonyPatch]
    public static class BuildFromChests
    {
        /// <summary>
        /// Read so a pull is only started for a placement the game already judged valid.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, Player.PlacementStatus> Status = AccessTools.FieldRefAccess<Player, Player.PlacementStatus>("m_placementStatus");
        /// <summary>
        /// Written in Pulled to the current time, which the game then treats as a fresh placement
        /// press.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, float> PlacePressed = AccessTools.FieldRefAccess<Player, float>("m_placePressedTime");
        private static readonly AccessTools.FieldRef<Player, bool> NoPlacementCost = AccessTools.FieldRefAccess<Player, bool>("m_noPlacementCost");
        /// <summary>
        /// With an empty bag slot a pull asks for six placements' worth minus what is held: cost 4,
        /// holding 1, requests 23; without one it asks for just the shortfall, 3.
        /// </summary>
        private const int Batch = 6;
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<bool> _showCount;

        /// <summary>
        /// Also off whenever CraftingPlus is off, since the chest totals and pulls come from it.
        /// </summary>
        public static bool Enabled => (_enabled == null || _enabled.Value) && CraftingPlus.Enabled;

        public static void Bind(ConfigFile config)
        {
            _enabled = ServerConfig.Bind(config, "Building", "FromChests", true, "Building pieces may use materials from accessible chests nearby (the same chests crafting uses)");
            _showCount = config.Bind("Building", "ShowCanBuildCount", true, "Show how many of the selected piece you can build (bags, and nearby chests) in the build menu");
        }

        /// <summary>Per-item totals found in chests around the player, refreshed after 0.6 s or
        /// when the player has moved more than 2 m.</summary>
        private static Dictionary<string, int> _totals = new Dictionary<string, int>();

        /// <summary>
        /// Starts at -10 so the first call refreshes; Pulled resets it to force a fresh count.
        /// </summary>
        private static float _totalsAt = -10f;

        private static Vector3 _totalsFrom;

        /// <summary>
        /// Refreshes when more than 0.6 s have passed or the player has moved over 2 m (squared
        /// distance over 4); otherwise returns the cached dictionary.
        /// </summary>
        private static Dictionary<string, int> Totals(Player p)
        {
            if (Time.time - _totalsAt > 0.6f || (p.transform.position - _totalsFrom).sqrMagnitude > 4f)
            {
                _totals = CraftingPlus.ChestTotals(p);
                _totalsAt = Time.time;
                _totalsFrom = p.transform.position;
            }
            return _totals;
        }

        /// <summary>
        /// Zero when the feature is off or no chest holds that item; keyed by the item's shared
        /// name.
        /// </summary>
        private static int InChests(Player p, string sharedName) => !Enabled || !Totals(p).TryGetValue(sharedName, out int n) ? 0 : n;

        // ---- build menu: how many can be built, counting nearby chests ----

        private static bool Free(Player p, Piece piece) => NoPlacementCost(p) || ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey());

        /// <summary>
        /// Skips requirements with no item or zero amount, which also keeps CanBuildCount from
        /// dividing by zero.
        /// </summary>
        private static IEnumerable<Piece.Requirement> Costs(Piece piece) => piece.m_resources.Where(r => r.m_resItem != null && r.m_amount > 0);

        /// <summary>Everything except the material counts themselves (station in range, DLC).</summary>
        private static bool ConditionsOk(Player p, Piece piece)
        {
            // A piece needing a station fails when none of that kind is in range, unless the
            // NoWorkbench global key is set.
            if (piece.m_craftingStation != null && CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, p.transform.position) == null && !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench)) return false;
            return piece.m_dlc.Length == 0 || DLCMan.instance.IsDLCInstalled(piece.m_dlc);
        }

        /// <summary>
        /// Takes the smallest whole number of placements over all requirements. Example: wood 10
        /// for 2 each gives 5, stone 3 for 2 each gives 1, so 1. Free pieces and pieces with no
        /// costs give int.MaxValue.
        /// </summary>
        public static int CanBuildCount(Player p, Piece piece, bool chests)
        {
            if (Free(p, piece)) return int.MaxValue;
            int best = int.MaxValue;
            foreach (Piece.Requirement r in Costs(piece))
            {
                string name = r.m_resItem.m_itemData.m_shared.m_name;
                int have = p.GetInventory().CountItems(name) + (chests ? InChests(p, name) : 0);
                best = Mathf.Min(best, have / r.m_amount);
            }
            return best;
        }

        [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), new[] { typeof(Piece), typeof(Player.RequirementMode) })]
        [HarmonyPostfix]
        private static void Player_HaveRequirements(Player __instance, Piece piece, Player.RequirementMode mode, ref bool __result)
        {
            // Only turns a false into true, only for the CanBuild check of the local player, and
            // leaves every other mode alone.
            if (__result || mode != Player.RequirementMode.CanBuild || __instance != Player.m_localPlayer || piece == null || !Enabled) return;
            if (!ConditionsOk(__instance, piece)) return;
            __result = CanBuildCount(__instance, piece, true) >= 1;
        }

        [HarmonyPatch(typeof(Hud), "SetupPieceInfo")]
        [HarmonyPostfix]
        private static void Hud_SetupPieceInfo(Hud __instance, Piece piece)
        {
            Player p = Player.m_localPlayer;
            if (piece == null || p == null || _showCount == null || !_showCount.Value || __instance.m_buildSelection == null) return;
            if (Free(p, piece) || !Costs(piece).Any()) return;
            int count = CanBuildCount(p, piece, true);
            // Red when none can be built, white when the bags alone cover the full count, blue
            // when chests add to it; the shown number is capped at 999.
            string color = count == 0 ? "#ff7a7a" : CanBuildCount(p, piece, false) >= count ? "#e6e6e6" : "#8fd3ff";
            __instance.m_buildSelection.text += string.Format("  <color={0}>(x{1})</color>", color, Mathf.Min(count, 999));
        }

        [HarmonyPatch(typeof(InventoryGui), "SetupRequirement")]
        [HarmonyPostfix]
        private static void InventoryGui_SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft)
        {
            // Only build requirements are tinted; crafting requirements pass through untouched.
            if (craft || !Enabled || elementRoot == null || req?.m_resItem == null || player == null || req.m_amount <= 0) return;
            string name = req.m_resItem.m_itemData.m_shared.m_name;
            int bags = ((Humanoid)player).GetInventory().CountItems(name);
            // Tints only when the bags are short but bags and chests together cover the amount.
            if (bags >= req.m_amount || bags + InChests(player, name) < req.m_amount) return;
            TMPro.TMP_Text text = elementRoot.Find("res_amount")?.GetComponent<TMPro.TMP_Text>();
            if (text != null) text.color = new Color(0.56f, 0.83f, 1f);
        }

        // ---- placement: fetch what is missing, then press again once it arrived ----

        [HarmonyPatch(typeof(Player), "TryPlacePiece")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        private static bool Player_TryPlacePiece(Player __instance, Piece piece, ref bool __result)
        {
            // Runs last among prefixes; returning true lets the original placement run unchanged.
            if (__instance != Player.m_localPlayer || piece == null || !Enabled || Free(__instance, piece)) return true;
            if (Status(__instance) != Player.PlacementStatus.Valid) return true;
            Inventory inventory = ((Humanoid)__instance).GetInventory();
            Dictionary<string, int> want = new Dictionary<string, int>();
            bool short_ = false;
            foreach (Piece.Requirement r in Costs(piece))
            {
                string name = r.m_resItem.m_itemData.m_shared.m_name;
                int have = inventory.CountItems(name);
                if (have >= r.m_amount) continue;
                short_ = true;
                // An unstackable item, or one that bags and chests together can't cover, hands the
                // attempt back to the original.
                if (r.m_resItem.m_itemData.m_shared.m_maxStackSize <= 1 || have + InChests(__instance, name) < r.m_amount) return true;
                // The pull is keyed by the item's prefab name, while the counts above use the
                // shared name.
                want[r.m_resItem.name] = (r.m_amount * (inventory.HaveEmptySlot() ? Batch : 1)) - have;
            }
            if (!short_) return true;
            // Something is short but reachable: the placement is reported as failed and the
            // original is skipped until the pull lands.
            __result = false;
            // A pull still in flight for under 6 s blocks the press without asking again.
            if (pulling != null && Time.time - pullAt < 6f) return false;
            pulling = piece;
            pullAt = Time.time;
            // If the pull can't be started, pulling is cleared so the next press may try, and the
            // missing requirement message is shown.
            if (!CraftingPlus.RequestPull(want, items => Pulled(items, piece)))
            {
                pulling = null;
                __instance.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            }
            return false;
        }

        private static Piece pulling;

        private static float pullAt;

        /// <summary>
        /// Clears the pending pull and forces a fresh chest count before looking at the result.
        /// </summary>
        private static void Pulled(int items, Piece piece)
        {
            Player p = Player.m_localPlayer;
            pulling = null;
            _totalsAt = -10f;
            if (p == null) return;
            if (items == 0)
            {
                p.Message(MessageHud.MessageType.Center, "The chests around can't spare that right now");
                return;
            }
            // Press again only if the piece is still the one selected.
            if (p.GetSelectedPiece() == piece) PlacePressed(p) = Time.time;
        }

        /// <summary>Let go of a pull that has not come back after 6 s.</summary>
        public static void Tick()
        {
            // Clearing pulling lets the next placement start a new request; PullDone is cleared
            // with it.
            if (pulling != null && Time.time - pullAt > 6f) { pulling = null; CraftingPlus.PullDone = null; }
        }

        /// <summary>
        /// Diagnostic snapshot of chest totals as name-x-count strings and the buildable count of
        /// the selected piece, capped at 999999.
        /// </summary>
        public static object State(Player p)
        {
            if (p == null) return null;
            bool on = Enabled;
            string[] held = Totals(p).Select(kv => kv.Key + "x" + kv.Value).ToArray();
            return new { enabled = on, chestsNearby = held, selected = p.GetSelectedPiece()?.name,
                         buildableNow = p.GetSelectedPiece() != null ? (int?)Mathf.Min(CanBuildCount(p, p.GetSelectedPiece(), true), 999999) : null };
        }
    }
}
