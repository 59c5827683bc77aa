namespace ValheimMMO.QuickWins;

using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.UI;

/// <summary>
/// Lock an item in the bags with Shift+Alt+click, and a padlock marks it. The lock is a tag in the item's custom
/// data, so it is saved with the item. When the feature is off, existing locks stop counting. Every item is ordinary
/// again and there is nothing to clear.
/// </summary>
/// <remarks>
/// Quick stack and move-all run through <see cref="Inventory.StackAll"/> and <see cref="Inventory.MoveAll"/>. The
/// locked items are taken out of the player's own inventory for the pass and put back after it.
/// </remarks>
[HarmonyPatch]
public static class SlotLocks
{
  /// <summary>The item data's tag. A plain save string, so the lock survives a restart.</summary>
  public const string Key = "ValheimMMO.SlotLock";
  /// <summary>The slot's padlock overlay, kept across refreshes.</summary>
  private const string MarkName = "ValheimMMO_SlotLock";

  /// <summary>Whether the chord locks at all. A client setting.</summary>
  public static ConfigEntry<bool> Cfg;
  /// <summary>Off stops every item counting as locked and strips the bulk passes of their skip. Server-synced.</summary>
  public static ConfigEntry<bool> ServerOn;

  /// <summary>Effective: the player's switch and the server's both on.</summary>
  public static bool Enabled => (ServerOn == null || ServerOn.Value) && (Cfg == null || Cfg.Value);

  /// <summary>Whether an item is locked and the lock counts.</summary>
  public static bool IsLocked(ItemDrop.ItemData item) =>
    item != null && Enabled && item.m_customData != null && item.m_customData.ContainsKey(Key);

  public static void Bind(ConfigFile config)
  {
    ServerOn = Core.ServerConfig.Bind(config, "QuickWins", "SlotLocksEnabled", true,
      "Players may lock items in their bags (Shift+Alt+click); off: existing locks stop counting");
    Cfg = config.Bind("QuickWins", "SlotLocks", true,
      "Shift+Alt+click an item in your bags to lock it (a padlock shows): Sort bags, Quick stack, Sell junk, "
      + "place/take all and trades leave it alone, and Destroy asks twice");
  }

  private static UnityEngine.Sprite _padlock;

  /// <summary>The chord: either Shift together with either Alt.</summary>
  public static bool ChordHeld() =>
    (ZInput.GetKey(KeyCode.LeftAlt, false) || ZInput.GetKey(KeyCode.RightAlt, false))
    && (ZInput.GetKey(KeyCode.LeftShift, false) || ZInput.GetKey(KeyCode.RightShift, false));

  /// <summary>Lock or unlock one item, returning the new state.</summary>
  public static bool Toggle(ItemDrop.ItemData item)
  {
    if (item == null)
    {
      return false;
    }

    var locked = !item.m_customData.ContainsKey(Key);
    if (locked)
    {
      item.m_customData[Key] = "1";
    }
    else
    {
      item.m_customData.Remove(Key);
    }
    return locked;
  }

  /// <summary>
  /// The chord on an item in the player's own inventory toggles its lock. The prefix has high priority and returns
  /// false, so the click does nothing else.
  /// </summary>
  [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnSelectedItem))]
  [HarmonyPrefix]
  [HarmonyPriority(Priority.First)]
  private static bool InventoryGui_OnSelectedItem(ItemDrop.ItemData item)
  {
    var player = Player.m_localPlayer;
    if (item == null || player == null || !Enabled || !ChordHeld() || !player.GetInventory().ContainsItem(item))
    {
      return true;
    }

    var on = Toggle(item);
    Toast.Show(Localization.instance.Localize(item.m_shared.m_name) + (on ? " locked." : " unlocked."));
    return false;
  }

  /// <summary>
  /// Show or hide the padlock on a slot, depending on the item in it. <paramref name="mine"/> is whether the grid is
  /// the player's own inventory. Other grids are never marked.
  /// </summary>
  internal static void Mark(InventoryElement element, ItemDrop.ItemData item, bool mine)
  {
    var mark = element.transform.Find(MarkName);
    if (mine && IsLocked(item))
    {
      if (mark == null)
      {
        mark = Build(element.transform);
      }
      if (!mark.gameObject.activeSelf)
      {
        mark.gameObject.SetActive(true);
      }
    }
    else if (mark != null && mark.gameObject.activeSelf)
    {
      mark.gameObject.SetActive(false);
    }
  }

  /// <summary>The padlock in the slot's top right corner. The sprite is cached, the marks are per slot.</summary>
  private static Transform Build(Transform slot)
  {
    var rect = UiKit.Rect(MarkName, slot, new Vector2(1f, 1f), new Vector2(-3f, -3f), new Vector2(17f, 17f),
      new Vector2(1f, 1f));
    var image = rect.gameObject.AddComponent<Image>();
    image.sprite = Padlock();
    // A mark on top of the slot, not a button over it: clicks reach the slot underneath it.
    image.raycastTarget = false;
    image.preserveAspect = true;
    return rect;
  }

  private static Sprite Padlock()
  {
    if (_padlock != null)
    {
      return _padlock;
    }
    var steel = new Color(0.72f, 0.74f, 0.78f);
    var gold = Theme.GoldBright;
    var lock0 = new Color(0.12f, 0.1f, 0.08f);
    _padlock = IconPaint.Paint("MMO_Padlock", new[]
    {
      // The shackle in steel and the body in gold.
      new IconPaint.Layer
        { Shape = IconPaint.Above(IconPaint.Band(64, 46, 22, 26, 11), 62), Color = steel, Outline = 3f },
      new IconPaint.Layer { Shape = IconPaint.RoundRect(28, 56, 100, 116, 12), Color = gold, Outline = 3f },
      // The keyhole.
      new IconPaint.Layer
        { Shape = IconPaint.Ellipse(64, 82, 7, 7), Color = lock0, Outline = 0, Shade = 0 },
      new IconPaint.Layer
        { Shape = IconPaint.RoundRect(61, 82, 67, 100, 3), Color = lock0, Outline = 0, Shade = 0 },
    });
    return _padlock;
  }

  /// <summary>
  /// Quick stack. The locked items are lifted out of the player's own inventory before the game's pass and put back
  /// after it.
  /// </summary>
  [HarmonyPatch(typeof(Inventory), nameof(Inventory.StackAll))]
  [HarmonyPrefix]
  [HarmonyPriority(Priority.First)]
  private static void StackAll_Pre(Inventory fromInventory, out List<ItemDrop.ItemData> __state) =>
    __state = Detach(fromInventory);

  /// <summary>Back after the real pass. A finalizer, so it runs even if the pass threw.</summary>
  [HarmonyPatch(typeof(Inventory), nameof(Inventory.StackAll))]
  [HarmonyFinalizer]
  private static void StackAll_Post(Inventory fromInventory, List<ItemDrop.ItemData> __state) =>
    Reattach(fromInventory, __state);

  /// <summary>Moving all items out of an inventory. The locked items stay.</summary>
  [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveAll))]
  [HarmonyPrefix]
  [HarmonyPriority(Priority.First)]
  private static void MoveAll_Pre(Inventory fromInventory, out List<ItemDrop.ItemData> __state) =>
    __state = Detach(fromInventory);

  /// <summary>Back after the pass, as for quick stack.</summary>
  [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveAll))]
  [HarmonyFinalizer]
  private static void MoveAll_Post(Inventory fromInventory, List<ItemDrop.ItemData> __state) =>
    Reattach(fromInventory, __state);

  /// <summary>Takes the locked items out of the player's own inventory for the duration of a pass. Other inventories
  /// are left as they are.</summary>
  private static List<ItemDrop.ItemData> Detach(Inventory from)
  {
    var player = Player.m_localPlayer;
    if (from == null || player == null || !Enabled || from != player.GetInventory())
    {
      return null;
    }
    var all = from.GetAllItems();
    List<ItemDrop.ItemData> held = null;
    for (var i = all.Count - 1; i >= 0; i--)
    {
      if (!all[i].m_customData.ContainsKey(Key))
      {
        continue;
      }
      held ??= new List<ItemDrop.ItemData>();
      held.Add(all[i]);
      all.RemoveAt(i);
    }
    return held;
  }

  private static void Reattach(Inventory from, List<ItemDrop.ItemData> held)
  {
    if (held != null && from != null)
    {
      from.GetAllItems().AddRange(held);
    }
  }

  /// <summary>The locked items in the player's inventory, by prefab name and grid slot.</summary>
  public static object State(Player p) => new
  {
    enabled = Enabled,
    how = "Shift+Alt+click",
    locked = p.GetInventory().GetAllItems()
      .FindAll(i => i.m_customData.ContainsKey(Key))
      .ConvertAll(i => new
      {
        item = i.m_dropPrefab != null ? i.m_dropPrefab.name : i.m_shared.m_name,
        x = i.m_gridPos.x,
        y = i.m_gridPos.y
      })
  };
}
