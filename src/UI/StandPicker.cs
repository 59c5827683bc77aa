/*
 * Replaces the normal interaction on an empty, removable, player-created item stand with a window
 * that lists bag items the stand would accept. The ItemStand.Interact prefix checks ward access
 * and then opens the window. Candidates filters the inventory through the game's private
 * CanAttach, and Rebuild lays out up to 32 of those items as clickable slots. Tick must run every
 * frame: it closes the window on Esc, on distance or on an attachment appearing, and it rebuilds
 * when the candidate signature changes. All state is static and shared: one reused window, the
 * current stand, and the signature last built from.
 */
namespace ValheimMMO.UI;

using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

// On a player-built, empty stand the normal interaction is replaced by a small grid-of-slots picker
// over the bags: every item that stand accepts, plain items collapsed to one slot per prefab, in the
// same slot art the bags use. Hanging one goes through the game's own UseItem.
[HarmonyPatch]
public static class StandPicker
{
    // The game's own test of whether this item can go on this stand.
    static readonly System.Reflection.MethodInfo CanAttach = AccessTools.Method(typeof(ItemStand), "CanAttach");

    /// <summary>
    /// Together with MaxRows this caps the grid at 8 x 4 = 32 slots. Any further candidates are
    /// only counted in a caption under the grid.
    /// </summary>
    const int Columns = 8;
    const int MaxRows = 4;
    const float Cell = 56f;
    const float Gap = 8f;
    const float Reach = 5f;
    /// <summary>
    /// The grid needs 8 cells of 56 plus 7 gaps of 8, which is 504 wide. Rebuild centres it inside
    /// the content width this window leaves.
    /// </summary>
    const float Width = 568f;

    static UiWindow _win;
    static ItemStand _stand;
    /// <summary>
    /// This is the signature the grid was last built from. Null makes the next Tick check rebuild
    /// whatever the inventory holds.
    /// </summary>
    static string _built;
    static float _nextCheck;

    public static bool IsOpen => _win != null && _win.IsOpen;

    // Unequipped, tradeable bag items that this stand accepts. Plain items give one example per
    // prefab; items with custom data or above quality 1 get a slot each. Trophies come first.
    public static List<ItemDrop.ItemData> Candidates(ItemStand stand, Player p)
    {
        var list = new List<ItemDrop.ItemData>();
        // When the reflected CanAttach lookup failed the list stays empty, so Rebuild shows its
        // "nothing fits" message.
        if (stand == null || p == null || CanAttach == null) return list;
        var seen = new HashSet<string>();
        foreach (var it in p.GetInventory().GetAllItems())
        {
            if (it.m_dropPrefab == null || it.m_equipped) continue;
            if (!ValheimMMO.Loot.Binding.CanTrade(it)) continue;
            // Plain items are deduplicated by prefab name. For example, three stacks of one plain
            // material give one slot, while two quality-2 copies of a weapon give two.
            bool unique = it.m_customData.Count > 0 || it.m_quality > 1;
            if (!unique && !seen.Add(it.m_dropPrefab.name)) continue;
            bool ok;
            // Any exception from the reflected call counts as "not accepted" rather than aborting
            // the whole scan.
            try { ok = (bool)CanAttach.Invoke(stand, new object[] { it }); }
            catch { ok = false; }
            if (ok) list.Add(it);
        }
        // Trophies get key 0 and everything else 1, so trophies sort first. Ties are ordered
        // ordinally by the localized display name.
        list.Sort((a, b) =>
        {
            int trophy = a.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy ? 0 : 1;
            int trophy2 = b.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy ? 0 : 1;
            if (trophy != trophy2) return trophy.CompareTo(trophy2);
            return string.CompareOrdinal(Localization.instance.Localize(a.m_shared.m_name), Localization.instance.Localize(b.m_shared.m_name));
        });
        return list;
    }

    public static void Open(ItemStand stand)
    {
        // The window is built once and reused, and it is only recreated after it stops being
        // Alive. Close is registered as its close callback.
        if (_win == null || !_win.Alive)
            _win = UiWindow.Create("StandPicker", Width, 300f, Close);
        _stand = stand;
        _built = null;
        _win.Open();
        Rebuild();
    }

    public static void Close()
    {
        // This early return lets Close be called repeatedly, from Tick, from Hang and from the
        // window's own callback.
        if (!IsOpen) return;
        ItemTooltip.Hide();
        _win.Close();
        _stand = null;
    }

    public static void Tick()
    {
        if (!IsOpen) return;
        var player = Player.m_localPlayer;
        // Any of these ends the picker: no player, no stand, Esc, something already hanging, or
        // the player more than 5 units from the stand.
        if (player == null || _stand == null || UiKit.EscPressed()
            || _stand.HaveAttachment() || Vector3.Distance(player.transform.position, _stand.transform.position) > Reach)
        {
            Close();
            return;
        }
        // The inventory is rescanned at most four times a second. Unscaled time keeps this running
        // when game time is slowed or paused.
        if (Time.unscaledTime < _nextCheck) return;
        _nextCheck = Time.unscaledTime + 0.25f;
        if (Signature(player) != _built) Rebuild();
    }

    static string Signature(Player p)
    {
        var sb = new System.Text.StringBuilder();
        // The signature strings together each candidate's hash code and stack count. Adding,
        // removing or restacking an accepted item therefore changes it.
        foreach (var it in Candidates(_stand, p)) sb.Append(it.GetHashCode()).Append(':').Append(it.m_stack).Append('|');
        return sb.ToString();
    }

    static void Rebuild()
    {
        var player = Player.m_localPlayer;
        if (player == null || _stand == null) return;
        // The signature is recorded before drawing, so Tick compares against exactly the set on
        // screen.
        _built = Signature(player);
        ItemTooltip.Hide();

        var list = Candidates(_stand, player);
        int shown = Mathf.Min(list.Count, Columns * MaxRows);
        // For 11 candidates this gives shown = 11 and rows = ceil(11/8) = 2. With none there is
        // still one row, which holds the empty message.
        int rows = Mathf.Max(1, Mathf.CeilToInt(shown / (float)Columns));

        _win.SetTitle("Item stand", list.Count > 0 ? "Pick what to hang on it." : null);
        _win.NewFooter();
        _win.FooterButton("Close", ButtonKind.Secondary, Close);
        // For 2 rows the height is 2*56 + 8 + 16 = 136.
        float gridH = rows * Cell + (rows - 1) * Gap + 16f;
        // This keeps the window's non-content height and swaps in the grid height, plus 30 when
        // the "more" caption is needed.
        _win.Resize(Width, _win.Height - _win.ContentHeight + gridH + (list.Count > shown ? 30f : 0f));

        var content = _win.NewContent();
        var grid = UiKit.Box("Grid", content, 0f, 0f, _win.ContentWidth, gridH);
        UiKit.Inset(grid);

        if (list.Count == 0)
        {
            UiKit.Fill(grid, "Nothing in your bags fits this stand. Trophies, weapons, shields, plain materials and food do.",
                TextStyle.Small, Theme.TextDim, TextAnchor.MiddleCenter, 12f, 0f, 12f, 0f);
            return;
        }

        float left = (_win.ContentWidth - (Columns * Cell + (Columns - 1) * Gap)) / 2f;
        for (int i = 0; i < shown; i++)
        {
            var item = list[i];
            var s = UiKit.Slot(grid, Cell, item.GetIcon());
            // Slot i sits at column i % 8 and row i / 8. For example, i = 9 gives column 1, row 1,
            // so x = left + 64 and y = 8 + 64 = 72.
            UiKit.PlaceBox(s.Root, left + (i % Columns) * (Cell + Gap), 8f + (i / Columns) * (Cell + Gap), Cell, Cell);
            var rarity = ValheimMMO.Loot.LootRoller.GetRarity(item);
            UiKit.SetRarity(s, Theme.Rarity(rarity), (int)rarity);
            if (item.m_stack > 1) s.Count.text = item.m_stack.ToString();
            // The lambdas capture this iteration's item, so each slot's tooltip and click refer to
            // its own item.
            ItemTooltip.Attach(s.Root.gameObject, () => item);
            var btn = s.Root.gameObject.AddComponent<Button>();
            btn.targetGraphic = s.Background;
            btn.onClick.AddListener(() => Hang(item));
            UiKit.AddClickSound(s.Root.gameObject);
        }
        if (list.Count > shown)
            UiKit.Fill(content, "and " + (list.Count - shown) + " more: hang one of these first",
                TextStyle.Caption, Theme.TextDim, TextAnchor.UpperCenter, 0f, gridH + 6f, 0f, 0f);
    }

    static void Hang(ItemDrop.ItemData item)
    {
        var player = Player.m_localPlayer;
        var stand = _stand;
        // If the item has left the bags since the grid was built, clearing _built makes the next
        // check redraw, and the window stays open.
        if (player == null || stand == null || !player.GetInventory().ContainsItem(item))
        {
            _built = null;
            return;
        }
        // Hanging goes through the game's own UseItem, and the picker closes afterwards.
        stand.UseItem(player, item);
        Close();
    }

    // An empty, removable, player-built stand without a guardian power; any other stand keeps the
    // game's own interaction.
    static bool Ours(ItemStand stand)
    {
        if (stand == null || stand.HaveAttachment() || !stand.m_canBeRemoved || stand.m_guardianPower != null) return false;
        // The override net view is preferred when one is set. A non-zero creator id in its ZDO
        // marks the stand as placed by a player.
        var nv = stand.m_netViewOverride != null ? stand.m_netViewOverride : stand.GetComponent<ZNetView>();
        var zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
        return zdo != null && zdo.GetLong(ZDOVars.s_creator, 0L) != 0L;
    }

    [HarmonyPatch(typeof(ItemStand), nameof(ItemStand.Interact))]
    [HarmonyPrefix]
    static bool ItemStand_Interact(ItemStand __instance, Humanoid user, bool hold, ref bool __result)
    {
        // Returning true runs the game's original Interact for hold presses, for other users and
        // for any stand that Ours rejects.
        if (hold || user == null || user != Player.m_localPlayer || !Ours(__instance)) return true;
        // Ward access is checked before the picker opens.
        if (!PrivateArea.CheckAccess(__instance.transform.position, 0f, true, false))
        {
            // On a ward refusal the original is still skipped, so nothing opens and nothing is
            // hung.
            __result = false;
            return false;
        }
        Open(__instance);
        __result = true;
        return false;
    }

    // Adds the picker's key hint to the stand's hover line.
    [HarmonyPatch(typeof(ItemStand), nameof(ItemStand.GetHoverText))]
    [HarmonyPostfix]
    static void ItemStand_GetHoverText(ItemStand __instance, ref string __result)
    {
        if (Player.m_localPlayer == null || Localization.instance == null || !Ours(__instance)) return;
        // $KEY_Use is localized into the bound key, and the hint appears only on stands the picker
        // takes over.
        __result += Localization.instance.Localize("\n[<color=yellow><b>$KEY_Use</b></color>] Hang from your bags");
    }
}
