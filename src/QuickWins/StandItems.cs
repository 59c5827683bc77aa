namespace ValheimMMO.QuickWins;

using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

/// <summary>
/// Player-built item stands take plain materials, food and trophies, as well as what the game already allows.
/// </summary>
/// <remarks>
/// The game's own allow-list stays for every stand. Only a player-built stand widens it: one with no guardian power
/// and no supported-item list, and a creator on its ZDO. It then takes a plain copy of an item that
/// <see cref="Why"/> passes.
///
/// <para>The attach model is built once per drop prefab and cached. It keeps the prefab's meshes and materials,
/// scaled to fit the stand.</para>
///
/// <para>Quest items, keys, coins and summoning items are refused. That covers the named set below, the quest-item
/// flag and the altars' own offering items.</para>
/// </remarks>
[HarmonyPatch]
public static class StandItems
{
  public static ConfigEntry<bool> Enabled;

  public static void Bind(ConfigFile config) =>
    Enabled = Core.ServerConfig.Bind(config, "ItemStands", "PlainItems", true,
      "Player-built item stands also take plain materials, food and trophies from the bags");

  private static bool _altarItemsRead;

  /// <summary>Keys, coins and summoning items. The altars' offerings are added when they are first read.</summary>
  private static readonly HashSet<string> Denied = new(System.StringComparer.Ordinal)
  {
    "Coins",
    "HardAntler",
    "CryptKey",
    "Wishbone",
    "DragonEgg",
    "GoblinTotem",
    "QueenDrop",
    "DvergrKey",
    "BlackCore"
  };

  /// <summary>The reason an item stays off a stand, or <c>null</c> when it qualifies.</summary>
  public static string Why(GameObject prefab, ItemDrop drop)
  {
    var shared = drop.m_itemData.m_shared;
    var name = prefab.name;
    if (!_altarItemsRead)
    {
      ReadAltarItems();
    }
    if (name.StartsWith("MMO_", System.StringComparison.Ordinal)
      || ItemManager.Instance.GetItem(name) != null)
    {
      return "an item of this realm";
    }
    if (Denied.Contains(name) || name.IndexOf("Key", System.StringComparison.OrdinalIgnoreCase) >= 0)
    {
      return "a key, a coin or a summoning item";
    }
    if (shared.m_questItem)
    {
      return "a quest item";
    }
    if (string.IsNullOrEmpty(shared.m_name) || shared.m_name[0] != '$')
    {
      return "an unnamed item";
    }
    return shared.m_itemType switch
    {
      ItemDrop.ItemData.ItemType.Material => shared.m_maxStackSize > 1 ? null : "not stackable",
      ItemDrop.ItemData.ItemType.Consumable => shared.m_food > 0f || shared.m_foodStamina > 0f
        ? null : "not food",
      ItemDrop.ItemData.ItemType.Trophy => null,
      _ => "gear, a tool or a weapon"
    };
  }

  /// <summary>
  /// Adds every offering bowl's boss item to the denied set. The items are read from the prefabs rather than copied.
  /// </summary>
  private static void ReadAltarItems()
  {
    _altarItemsRead = true;
    try
    {
      foreach (var prefab in PrefabManager.Cache.GetPrefabs(typeof(OfferingBowl)).Values)
      {
        if (prefab is OfferingBowl bowl && bowl.m_bossItem != null)
        {
          Denied.Add(bowl.m_bossItem.gameObject.name);
        }
      }
    }
    catch (System.Exception ex)
    {
      Plugin.Log.LogWarning("Stand items: could not read the altars' offerings: " + ex.Message);
    }
  }

  private static GameObject PrefabOf(string item) =>
    ObjectDB.instance == null || string.IsNullOrEmpty(item) ? null : ObjectDB.instance.GetItemPrefab(item);

  /// <summary>Whether a prefab name can be shown on a player's stand. The stand must take the item, and there must be
  /// a model to show.</summary>
  public static bool Eligible(string item)
  {
    var prefab = PrefabOf(item);
    var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
    return drop != null && Why(prefab, drop) == null && AttachFor(prefab) != null;
  }

  /// <summary>
  /// An ordinary copy: no custom data, base quality, no crafter and a stack of at least one. It is also not equipped,
  /// not being dragged and not offered in a trade.
  /// </summary>
  public static bool IsPlain(ItemDrop.ItemData i)
  {
    if (i == null || i.m_dropPrefab == null)
    {
      return false;
    }
    if (i.m_customData.Count > 0 || i.m_quality > 1 || i.m_crafterID != 0L || i.m_stack < 1)
    {
      return false;
    }
    if (i.m_equipped || i == UI.InventoryDrag.Current)
    {
      return false;
    }
    return !System.Linq.Enumerable.Any(ValheimMMO.Social.TradeClient.Offered, e => e.Item == i);
  }

  /// <summary>The first plain copy of a prefab in an inventory.</summary>
  public static ItemDrop.ItemData FindPlain(Inventory inv, string item)
  {
    if (inv == null)
    {
      return null;
    }
    foreach (var i in inv.GetAllItems())
    {
      if (i.m_dropPrefab != null && i.m_dropPrefab.name == item && IsPlain(i))
      {
        return i;
      }
    }
    return null;
  }

  /// <summary>
  /// A player's own stand, and so the one case that widens the allow-list.
  /// </summary>
  /// <remarks>
  /// The stand must be removable and have no <see cref="ItemStand.m_guardianPower"/> and no supported-item list. Its
  /// ZDO must carry a creator in <see cref="ZDOVars.s_creator"/>.
  /// </remarks>
  public static bool PlayerStand(ItemStand stand)
  {
    if (stand == null || !stand.m_canBeRemoved || stand.m_guardianPower != null
      || stand.m_supportedItems.Count > 0)
    {
      return false;
    }
    var view = stand.m_netViewOverride != null ? stand.m_netViewOverride : stand.GetComponent<ZNetView>();
    var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
    return zdo != null && zdo.GetLong(ZDOVars.s_creator, 0L) != 0L;
  }

  private static GameObject _holder;

  /// <summary>
  /// The attach model for one drop prefab, built once and cached. It is <c>null</c> when the item does not qualify
  /// or has no meshes to show.
  /// </summary>
  public static GameObject AttachFor(GameObject itemPrefab)
  {
    if (itemPrefab == null)
    {
      return null;
    }
    if (Attach.TryGetValue(itemPrefab.name, out var attach))
    {
      return attach;
    }

    GameObject result = null;
    var drop = itemPrefab.GetComponent<ItemDrop>();
    if (drop != null && Why(itemPrefab, drop) == null)
    {
      try
      {
        result = Build(itemPrefab);
      }
      catch (System.Exception ex)
      {
        Plugin.Log.LogWarning($"Stand items: {itemPrefab.name}: {ex.Message}");
      }
    }
    Attach[itemPrefab.name] = result;
    return result;
  }

  /// <summary>The size a model is scaled to on a stand.</summary>
  public const float ShowSize = 0.28f;

  private static readonly Dictionary<string, GameObject> Attach = new(System.StringComparer.Ordinal);

  /// <summary>
  /// What is drawn, not what the item is. The meshes, their materials and their transforms are flattened into one
  /// object under an inactive holder, so it is never rendered itself. It has no colliders and no <c>ItemDrop</c>.
  /// </summary>
  private static GameObject Build(GameObject itemPrefab)
  {
    if (_holder == null)
    {
      _holder = new GameObject("MMO_StandAttach") { hideFlags = HideFlags.HideAndDontSave };
      _holder.SetActive(false);
      Object.DontDestroyOnLoad(_holder);
    }

    var root = new GameObject("attach");
    root.transform.SetParent(_holder.transform, false);

    var source = itemPrefab.transform;
    var parts = new List<Part>();
    var bounds = new Bounds();
    var any = false;
    foreach (var filter in itemPrefab.GetComponentsInChildren<MeshFilter>(true))
    {
      var renderer = filter.GetComponent<MeshRenderer>();
      if (renderer == null || filter.sharedMesh == null)
      {
        continue;
      }
      var name = filter.name.ToLowerInvariant();
      if (name.Contains("shadow") || name.Contains("collider") || name.Contains("lod1") || name.Contains("lod2"))
      {
        continue;
      }

      var matrix = source.worldToLocalMatrix * filter.transform.localToWorldMatrix;
      parts.Add(new Part { Mesh = filter.sharedMesh, Mats = renderer.sharedMaterials, M = matrix, Name = filter.name });
      foreach (var corner in Corners(filter.sharedMesh.bounds))
      {
        var point = matrix.MultiplyPoint3x4(corner);
        if (!any)
        {
          bounds = new Bounds(point, Vector3.zero);
          any = true;
        }
        else
        {
          bounds.Encapsulate(point);
        }
      }
    }
    if (!any)
    {
      UnityEngine.Object.Destroy(root);
      return null;
    }

    var size = Mathf.Max(bounds.size.x, bounds.size.y, bounds.size.z, 0.001f);
    var sample = Mathf.Clamp(ShowSize / size, 0.15f, 6f);
    foreach (var p in parts)
    {
      var o = new GameObject(p.Name);
      o.transform.SetParent(root.transform, false);
      o.transform.localPosition = (p.M.MultiplyPoint3x4(Vector3.zero) - bounds.center) * sample;
      o.transform.localRotation = p.M.rotation;
      o.transform.localScale = p.M.lossyScale * sample;
      o.AddComponent<MeshFilter>().sharedMesh = p.Mesh;
      o.AddComponent<MeshRenderer>().sharedMaterials = p.Mats;
    }
    return root;
  }

  private sealed class Part
  {
    public Mesh Mesh;
    public Material[] Mats;
    public Matrix4x4 M;
    public string Name;
  }

  private static IEnumerable<Vector3> Corners(Bounds b)
  {
    for (var i = 0; i < 8; i++)
    {
      yield return b.center + Vector3.Scale(b.extents, new Vector3(
        (i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
    }
  }

  /// <summary>Set while a player's stand is being asked, so the patches below apply to that call only.</summary>
  private static ItemStand _asking;

  [HarmonyPatch(typeof(ItemStand), nameof(ItemStand.CanAttach))]
  [HarmonyPrefix]
  private static void CanAttach_Pre(ItemStand __instance) =>
    _asking = Enabled != null && Enabled.Value && PlayerStand(__instance) ? __instance : null;

  /// <summary>Where the game refused, a player's stand still takes a plain copy of an item that qualifies.</summary>
  [HarmonyPatch(typeof(ItemStand), nameof(ItemStand.CanAttach))]
  [HarmonyPostfix]
  private static void CanAttach_Post(ItemStand __instance, ItemDrop.ItemData item, ref bool __result)
  {
    var player = _asking == __instance;
    _asking = null;
    if (__result || !player || item?.m_dropPrefab == null)
    {
      return;
    }

    // Plain copies only, and nothing the stand itself rules out.
    if (!IsPlain(item) || __instance.IsUnsupported(item))
    {
      return;
    }
    var prefab = item.m_dropPrefab;
    var drop = prefab.GetComponent<ItemDrop>();
    if (drop == null || Why(prefab, drop) != null || AttachFor(prefab) == null)
    {
      return;
    }
    __result = true;
  }

  /// <summary>The same flag while the stand builds its visual, for <see cref="GetAttachPrefab_Post"/>.</summary>
  [HarmonyPatch(typeof(ItemStand), nameof(ItemStand.SetVisualItem))]
  [HarmonyPrefix]
  private static void SetVisualItem_Pre(ItemStand __instance) =>
    _asking = Enabled != null && Enabled.Value && PlayerStand(__instance) ? __instance : null;

  [HarmonyPatch(typeof(ItemStand), nameof(ItemStand.SetVisualItem))]
  [HarmonyPostfix]
  private static void SetVisualItem_Post() => _asking = null;

  /// <summary>
  /// Runs only when the game resolved no model. An <c>m_attachOverride</c> still wins, and stands that keep the game's
  /// allow-list are left untouched.
  /// </summary>
  [HarmonyPatch(typeof(ItemStand), nameof(ItemStand.GetAttachPrefab))]
  [HarmonyPostfix]
  private static void GetAttachPrefab_Post(GameObject item, ref GameObject __result)
  {
    if (__result != null || _asking == null || item == null)
    {
      return;
    }
    __result = AttachFor(item);
  }
}
