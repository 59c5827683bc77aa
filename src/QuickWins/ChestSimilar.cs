using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimMMO.QuickWins
{
    /// <summary>
    /// Put similar and Take similar.
    ///
    /// Two buttons under "Place stacks" and "Take all" in the open chest.
    /// Put similar moves out of the player's bag every stack of an item the
    /// chest already has, Take similar takes from the chest every stack of an
    /// item the bag already has. The rest of the player's bag and the
    /// chest are left alone.
    /// </summary>
    public static class ChestSimilar
    {
        public static ConfigEntry<bool>? Cfg;
        public static ConfigEntry<bool>? ServerOn;

        public static void Bind(ConfigFile config)
        {
            ServerOn = ValheimMMO.Core.ServerConfig.Bind(config, "QuickWins", "ChestSimilarEnabled", true,
                "Players get Put similar / Take similar in the chest window");
            Cfg = config.Bind("QuickWins", "ChestSimilarButtons", true,
                "Put similar / Take similar buttons in the chest window, under Place stacks and Take all");
        }

        static readonly AccessTools.FieldRef<InventoryGui, Container> OpenContainer =
            AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");
        static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> DragItem =
            AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");
        static readonly AccessTools.FieldRef<Container, ZNetView> ContainerView =
            AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");

        public static object? Last { get; private set; }

        /// <summary>The container on show, or nothing.</summary>
        static Container Chest()
        {
            var gui = InventoryGui.instance;
            var c = gui != null ? OpenContainer(gui) : null;
            // A container without a ZNetView, or one ServerHeld reports, counts as no chest. Run
            // and Tick then do nothing for it.
            return c != null && ContainerView(c) != null && !InventoryExt.SharedChestClient.ServerHeld(c) ? c : null;
        }

        /// <summary>
        /// Run a column of the panel. put true moves the chest's kinds out of
        /// the player's bag, false moves the bag's kinds out of the chest into it.
        /// Returns "ok", or a reason it did not run.
        /// </summary>
        public static string Run(bool put)
        {
            var p = Player.m_localPlayer;
            var chest = Chest();
            if (p == null || chest == null) return "no chest open";
            if (ServerOn != null && !ServerOn.Value) return "switched off by the server";
            var bag = p.GetInventory();
            var cinv = chest.GetInventory();
            if (bag == null || cinv == null) return "no chest open";
            var dragged = DragItem(InventoryGui.instance);

            // Types and Work are shared buffers. They are cleared before and after each run so
            // nothing carries over.
            Types.Clear();
            Work.Clear();
            int moved = 0, left = 0;
            if (put)
            {
                foreach (var it in cinv.GetAllItems()) Types.Add(it.m_shared.m_name);
                int built = 17;
                var bars = WowHud.ActionBar.ItemsOnBars(p);
                var quests = Quests.QuestManager.CollectItems(p);
                foreach (var it in bag.GetAllItems())
                {
                    // Items match by shared name alone, so quality and crafter do not matter.
                    if (!Types.Contains(it.m_shared.m_name)) continue;
                    // Locked stacks and what the bag keeps stay where they are.
                    if (SlotLocks.IsLocked(it) ||
                        InventoryExt.QuickStack.Keep(p, it, built, bars, quests, dragged) != null) { left++; continue; }
                    // Moves happen in a second pass so the bag's item list is not changed while it
                    // is being walked.
                    Work.Add(it);
                }
                foreach (var it in Work)
                {
                    // left counts both kept stacks and stacks that do not fit.
                    if (!cinv.CanAddItem(it)) { left++; continue; }
                    cinv.MoveItemToThis(bag, it);
                    moved++;
                }
            }
            else
            {
                foreach (var it in bag.GetAllItems()) Types.Add(it.m_shared.m_name);
                foreach (var it in cinv.GetAllItems())
                    if (Types.Contains(it.m_shared.m_name)) Work.Add(it);
                foreach (var it in Work)
                {
                    // What does not fit is left in the chest.
                    if (!bag.CanAddItem(it)) { left++; continue; }
                    bag.MoveItemToThis(cinv, it);
                    moved++;
                }
            }
            Work.Clear();
            Types.Clear();

            Last = new { side = put ? "put" : "take", moved, left };
            UI.Toast.Show(moved == 0 ? (put ? "Nothing similar to put." : "Nothing similar to take.")
                : ((put ? "Put " : "Took ") + moved + " similar stack" + (moved == 1 ? "" : "s") + "."), null, 3f);
            return "ok";
        }

        /// <summary>A copy of a vanilla button.</summary>
        static Button Clone(Button vanilla, string label, System.Action click)
        {
            // The clone shares the vanilla button's parent and sits one button height plus 6 below
            // it.
            var go = Object.Instantiate(vanilla.gameObject, vanilla.transform.parent);
            go.name = "ValheimMMO_" + label.Replace(' ', '_');
            var rt = (RectTransform)go.transform;
            var vrt = (RectTransform)vanilla.transform;
            rt.anchoredPosition = vrt.anchoredPosition + new Vector2(0f, -(vrt.rect.height + 6f));
            var b = go.GetComponent<Button>();
            // Listeners added from script are removed before ours goes on.
            b.onClick.RemoveAllListeners();
            b.onClick.AddListener(() => click());
            // Localize components are removed so they cannot reset the label to the vanilla text.
            foreach (var loc in go.GetComponentsInChildren<Localize>(true)) Object.Destroy(loc);
            foreach (var t in go.GetComponentsInChildren<TMP_Text>(true)) t.text = label;
            foreach (var t in go.GetComponentsInChildren<Text>(true)) t.text = label;
            return b;
        }

        /// <summary>Per frame: show the buttons while a container is open.</summary>
        public static void Tick()
        {
            var gui = InventoryGui.instance;
            // When any condition fails the buttons are hidden, not destroyed.
            if (Cfg == null || !Cfg.Value || (ServerOn != null && !ServerOn.Value) ||
                gui == null || !InventoryGui.IsVisible() || gui.m_takeAllButton == null ||
                gui.m_stackAllButton == null || Chest() == null) { Show(false); return; }
            // Rebuild when the InventoryGui instance changes or a button was destroyed. Unity's
            // null check treats a destroyed button as null.
            if (!ReferenceEquals(_builtFor, gui) || _put == null || _take == null)
            {
                _builtFor = gui;
                _take = Clone(gui.m_takeAllButton, "Take similar", () => Run(false));
                _put = Clone(gui.m_stackAllButton, "Put similar", () => Run(true));
            }
            // The container panel opens and closes with its Inventory root.
            Show(gui.m_takeAllButton.gameObject.activeInHierarchy);
        }

        private static void Show(bool on)
        {
            // SetActive is only called when the state changes.
            if (_put != null && _put.gameObject.activeSelf != on) _put.gameObject.SetActive(on);
            if (_take != null && _take.gameObject.activeSelf != on) _take.gameObject.SetActive(on);
        }

        public static object State() => new
        {
            cfg = Cfg != null && Cfg.Value,
            open = Chest() != null,
            shown = _put != null && _put.gameObject.activeInHierarchy,
            last = Last,
        };

        static Button? _put, _take;
        static InventoryGui? _builtFor;

        static readonly HashSet<string> Types = new HashSet<string>();
        static readonly List<ItemDrop.ItemData> Work = new List<ItemDrop.ItemData>(64);
    }
}
