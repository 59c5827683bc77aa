using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Loot;
using ValheimMMO.Stats;

namespace ValheimMMO.Cosmetics {
  // ===========================================================================
  // Enchant glow
  //
  // Every frost/fire/lightning/poison/spirit weapon and shield gets a degree of its
  // element: a low element rolled onto ordinary kit, an enchant, the wand line, or
  // a named / legendary weapon (which are strong). The amount decides how strong
  // the glow is.
  //
  // Visible on every copy - the local player, everyone else, the other clients in a
  // co-op world. The items in the local player's hands are published through a ZDO
  // string, so each copy builds the effect from the same code rather than
  // mirroring one.
  //
  // This is display. Nothing here feeds a number into combat - the rolled value is
  // the source of truth. The particle shape is derived from the bounds of the
  // instance actually held, never a guessed offset.
  // ===========================================================================
  [HarmonyPatch]
  public static class EnchantFx {
    public enum Mode { All, Own, Off }

    public const string KeyPublished = "MMO_EnchantFx";
    public const float FarOff = 35f;
    public const float FarOn = 30f;
    public const float MinShare = 0.06f;
    public const float StrongShare = 0.18f;
    public const int MaxLevel = 3;

    static ConfigEntry<Mode>? _mode;
    /// <summary>
    /// Before Bind runs, the mode reads as All.
    /// </summary>
    public static Mode Current => _mode?.Value ?? Mode.All;

    public static void Bind(ConfigFile config) {
      _mode = config.Bind("Visuals", "EnchantEffects", Mode.All,
        "Elemental glow and particles on weapons and shields with a frost, fire, " +
        "lightning, poison or spirit element: All players, Own (only yours) or Off. " +
        "Only on this computer.");
    }

    public static void SetMode(Mode m) { if (_mode != null) _mode.Value = m; }

    // A weapon stat that stands for an element, or false.
    public static bool ElementOf(StatType s, out WandElement e) {
      e = WandElement.Fire;
      switch (s) {
        case StatType.FireDmg:      e = WandElement.Fire;      return true;
        case StatType.FrostDmg:     e = WandElement.Frost;     return true;
        case StatType.LightningDmg: e = WandElement.Lightning; return true;
        case StatType.PoisonDmg:    e = WandElement.Poison;    return true;
        case StatType.SpiritDmg:    e = WandElement.Spirit;    return true;
        default: return false;
      }
    }

    static StatType StatOf(WandElement e) {
      switch (e) {
        case WandElement.Frost:     return StatType.FrostDmg;
        case WandElement.Lightning: return StatType.LightningDmg;
        case WandElement.Poison:    return StatType.PoisonDmg;
        case WandElement.Spirit:    return StatType.SpiritDmg;
        default:                    return StatType.FireDmg;
      }
    }

    public static bool CanShow(ItemDrop.ItemData? item) {
      if (item == null || item.m_shared == null) return false;
      // Jewelry is ruled out before the caster check, so it never shows.
      if (Jewelry.IsJewelry(item)) return false;

      // Every caster's weapon and implement.
      if (CasterWeapons.IsCasterGear(item)) return true;

      var t = item.m_shared.m_itemType;
      if (t == ItemDrop.ItemData.ItemType.Torch
          || t == ItemDrop.ItemData.ItemType.Tool) return false; // torches and tools are not the kit
      return item.IsWeapon() || t == ItemDrop.ItemData.ItemType.Shield;
    }

    // Every caster's weapon and implement, plus any weapon whose drop prefab bears
    // the name of one of them.
    public static bool IsCaster(ItemDrop.ItemData? item) {
      return item != null
             && (CasterWeapons.IsCasterGear(item)
                 || CasterWeapons.IsCastingStaff(item)
                 || (item.m_dropPrefab != null && CasterWeapons.IsCasterWeapon(item.m_dropPrefab.name)));
    }

    // The element, the glow level and where it came from.
    //
    // A wand that rolled lightning shows lightning; a named frost axe shows frost;
    // a legendary that happens to be poison shows poison. The share is how much of
    // that element the item has, as a part of what its budget could have bought.
    //
    //   1 a small share of the element, or any caster
    //   2 a strong share of the element
    //   3 named or legendary
    public static bool TryResolve(ItemDrop.ItemData? item, out WandElement element, out int level, out string why) {
      element = WandElement.Fire;
      level = 0;
      why = "";
      if (!CanShow(item)) return false;

      // At least 1, so the share below never divides by zero.
      float budget = Math.Max(1f, LootRoller.Budget(LootRoller.ItemLevel(item!), item!));

      float share = 0f;
      if (Enchants.TryGet(item!, out var stat, out var value) && ElementOf(stat, out element)) {
        // Worked example: value 10 at cost 2 on a budget of 100 gives 0.2. That is at least
        // StrongShare, so level 2.
        share = (value * LootRoller.StatCost(stat)) / budget;
        why = "enchant";
      } else {
        float weight = 0f;
        // Comparison is strict, so on a tie the element earlier in this list wins. With no element
        // at all the weight stays 0 and the element stays Fire.
        foreach (var e in new[] { WandElement.Fire, WandElement.Frost, WandElement.Lightning, WandElement.Spirit, WandElement.Poison }) {
          var s = StatOf(e);
          float v = LootRoller.GetItemStat(item!, s) * LootRoller.StatCost(s);
          if (v > weight) {
            weight = v;
            element = e;
          }
        }

        // The wand line counts as a fixed part of the budget.
        if (WeaponElements.TryGet(item!, out var we, out var wv) && wv > 0f) {
          // A wand line alone gives a share of 0.15. That is above MinShare and below StrongShare,
          // so level 1.
          float viaWand = budget * 0.15f;
          if (viaWand > weight) {
            weight = viaWand;
            element = we;
          }
        }

        share = weight / budget;
        why = "rolled";

        // Last: a thunder proc reads as lightning even without a rolled element
        if (share < MinShare) {
          if (item!.m_customData.TryGetValue("ValheimMMO.Proc", out var pc) && pc == "thunder") {
            element = WandElement.Lightning;
            // 0.05 is under MinShare, but this path returns true anyway and lands on level 1.
            share = 0.05f;
            why = "thunder";
          } else {
            why = "";
            return false;
          }
        }
      }

      // The enchant branch has no MinShare floor, so any elemental enchant shows at least level 1.
      level = share >= StrongShare ? 2 : 1;

      // Named and legendary weapons glow the brightest.
      if (Legendaries.IsLegendary(item!) || NamedItems.IsNamed(item!)) level = MaxLevel;

      // Runs after the legendary check, so a legendary caster still shows level 1.
      if (IsCaster(item)) level = 1; // cosmetic only, never stronger than its element
      return true;
    }

    // The look an item is wearing, as a ZDO string: element ':' level, plus 'c'
    // for a caster. Empty when the item wears none.
    public static string Code(ItemDrop.ItemData? item) {
      if (!TryResolve(item, out var element, out var level, out _)) return "";
      // E.g. "frost:2", or "lightning:1c" for a caster.
      return element.ToString().ToLowerInvariant() + ":" + level + (IsCaster(item) ? "c" : "");
    }

    public static bool TryParseCode(string? code, out WandElement element, out int level, out bool caster) {
      element = WandElement.Fire;
      level = 0;
      caster = false;
      if (string.IsNullOrEmpty(code)) return false;
      int colon = code!.IndexOf(':');
      // Rejects both a missing colon and an empty element name such as ":2".
      if (colon <= 0) return false;
      var el = WeaponElements.Parse(code.Substring(0, colon));
      if (el == null) return false;
      var rest = code.Substring(colon + 1);
      // The caster mark is stripped before the level is read, so "lightning:1c" parses as level 1.
      if (rest.EndsWith("c")) { caster = true; rest = rest.Substring(0, rest.Length - 1); }
      // Levels outside 1..MaxLevel are refused, so a bad string from another client draws nothing.
      if (!int.TryParse(rest, out level) || level < 1 || level > MaxLevel) return false;
      element = el.Value;
      return true;
    }

    // The element colour among the item's stat lines
    public static string? Tooltip(ItemDrop.ItemData? item) {
      if (Current == Mode.Off || !TryResolve(item, out var element, out _, out _)) return null;
      return "<color=" + Wands.Of(element).Color + ">Glows with " + element.ToString().ToLowerInvariant() + "</color>\n";
    }

    // ---------------------------------------------------------------------
    // Transmit. The two hand items are one ZDO string on the Player - every
    // client already receives it, so the carrier is free - and the tick is the only
    // writer.
    // ---------------------------------------------------------------------
    static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightItem =
      AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");
    static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftItem =
      AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_leftItem");
    static readonly AccessTools.FieldRef<Character, ZNetView> NView =
      AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");
    static readonly AccessTools.FieldRef<VisEquipment, ZNetView> VisView =
      AccessTools.FieldRefAccess<VisEquipment, ZNetView>("m_nview");
    static readonly AccessTools.FieldRef<VisEquipment, GameObject> RightInstance =
      AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightItemInstance");
    static readonly AccessTools.FieldRef<VisEquipment, GameObject> LeftInstance =
      AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_leftItemInstance");

    static readonly int ZdoKey = KeyPublished.GetStableHashCode();
    static string? _published;
    static ZDO? _publishedTo;
    static float _next;

    public static string Published(Player p) {
      var right = Code(RightItem(p));
      var left = Code(LeftItem(p));
      // Two empty hands publish "" rather than ";". Otherwise always "right;left", e.g. a fire
      // legendary in the right hand and nothing in the left gives "fire:3;".
      return (right.Length == 0 && left.Length == 0) ? "" : right + ";" + left;
    }

    public static string PublishedOf(ZDO? zdo) {
      return zdo == null ? "" : zdo.GetString(ZdoKey, "");
    }

    [HarmonyPatch(typeof(Player), "Update")]
    [HarmonyPostfix]
    static void Player_Update(Player __instance) {
      // Only the local player publishes, and at most every half second.
      if (__instance != Player.m_localPlayer || Time.time < _next) return;
      _next = Time.time + 0.5f;
      PublishNow(__instance);
    }

    // What the tick publishes - callable directly, so it writes at once instead
    // of waiting out the half second.
    public static void PublishNow(Player p) {
      var now = Published(p);
      var nv = NView(p);
      if (nv == null || !nv.IsValid()) return;
      var zdo = nv.GetZDO();
      // Write only when something differs: the string, the target ZDO (a new one after a respawn),
      // or the stored value if something else overwrote it.
      if (now == _published && zdo == _publishedTo && zdo.GetString(ZdoKey, "") == now) return;
      zdo.Set(ZdoKey, now);
      _published = now;
      _publishedTo = zdo;
    }

    // ---------------------------------------------------------------------
    // Draw.
    //
    // The held instance is already parented under the VisEquipment, so a mark on
    // it is positioned, scaled and hidden by that parent. The effect is a child on
    // top of it.
    // ---------------------------------------------------------------------

    static readonly Dictionary<VisEquipment, Rig> Rigs = new Dictionary<VisEquipment, Rig>();

    // A look installed on top of whatever the item says. Keyed by the
    // VisEquipment, cleaned up with it.
    static readonly Dictionary<VisEquipment, string> Overrides = new Dictionary<VisEquipment, string>();

    public static void SetOverride(VisEquipment? vis, string? look) {
      if (vis == null) return;
      // Only null hands the VisEquipment back to its ZDO. An empty look is kept and shows nothing.
      if (look == null) Overrides.Remove(vis);
      else {
        Overrides[vis] = look;
        // A Rig is attached even when nothing shows yet, so its teardown removes the entry.
        if (!Rigs.ContainsKey(vis)) {
          var rig = vis.gameObject.AddComponent<Rig>();
          rig.Vis = vis;
          Rigs[vis] = rig;
        }
      }
    }

    // The codes a VisEquipment should be wearing, override first. "right;left".
    public static string DesiredOf(VisEquipment vis) {
      // Off hides everything, overrides included. An override does win over Own for other players.
      if (vis == null || Current == Mode.Off) return "";
      if (Overrides.TryGetValue(vis, out var over)) return over;
      if (Current == Mode.Own && !IsLocal(vis)) return "";
      var nv = VisView(vis);
      var zdo = (nv != null && nv.IsValid()) ? nv.GetZDO() : null;
      return zdo == null ? "" : zdo.GetString(ZdoKey, "");
    }

    static bool IsLocal(VisEquipment vis) {
      return Player.m_localPlayer != null && vis.gameObject == Player.m_localPlayer.gameObject;
    }

    // Reapply after the equipment visuals are updated.
    [HarmonyPatch(typeof(VisEquipment), "UpdateEquipmentVisuals")]
    [HarmonyPostfix]
    static void VisEquipment_UpdateEquipmentVisuals(VisEquipment __instance) {
      Sync(__instance);
    }

    // Reconcile one VisEquipment to its code. Reapplying the same code to the same
    // instance is a no-op, so reapplying often is free while a change is not
    // missed. A headless server draws nothing.
    public static void Sync(VisEquipment vis) {
      // Only player VisEquipments get effects.
      if (vis == null || Headless.Is || !vis.m_isPlayer) return;
      var desired = DesiredOf(vis);
      var rig = Rigs.TryGetValue(vis, out var existing) ? existing : null;
      // No Rig is added until there is something to show. An existing Rig is still synced with ""
      // so its effects come down.
      if (rig == null && desired.Length == 0) return;
      if (rig == null) {
        rig = vis.gameObject.AddComponent<Rig>();
        rig.Vis = vis;
        Rigs[vis] = rig;
      }

      // "fire:3;" splits into "fire:3" and "". An override with no ';' fills the right hand only.
      var codes = desired.Split(';');
      rig.Right.Update(RightInstance(vis), codes.Length > 0 ? codes[0] : "");
      rig.Left.Update(LeftInstance(vis), codes.Length > 1 ? codes[1] : "");
    }

    public static object? State(VisEquipment vis) {
      return vis == null ? null
        : new {
            Desired = DesiredOf(vis),
            Right = Rigs.TryGetValue(vis, out var r) && r != null ? r.Right.Describe() : null,
            Left = Rigs.TryGetValue(vis, out var l) && l != null ? l.Left.Describe() : null
          };
    }

    public static int MarkCount => Rigs.Values.Count(r => r != null && (r.Right.Mark != null || r.Left.Mark != null));

    // One per VisEquipment. It owns the effects built on its held instances.
    public class Rig : MonoBehaviour {
      public VisEquipment? Vis;
      void OnDestroy() {
        // Both maps are keyed by the VisEquipment and are emptied here, so destroyed players leave
        // no entries behind.
        if (Vis != null) { Rigs.Remove(Vis); Overrides.Remove(Vis); }
      }
      public readonly Hand Right = new Hand();
      public readonly Hand Left = new Hand();
    }

    public class Hand {
      string _code = "";
      GameObject? _instance;
      public FxMark? Mark;

      public void Update(GameObject? instance, string code) {
        // Skip only when nothing changed and the last attempt settled: a mark exists, or there is
        // nothing to draw. A non-empty code with no mark falls through and builds again.
        if (instance == _instance && code == _code && (Mark != null || code.Length == 0 || instance == null)) return;

        // A different instance or a changed code: the old effect goes.
        if (Mark != null) UnityEngine.Object.Destroy(Mark);
        Mark = null;
        _instance = instance;
        _code = code;
        if (instance == null || !TryParseCode(code, out var element, out var level, out var caster)) return;
        try {
          Mark = instance.AddComponent<FxMark>();
          Mark.Build(element, level, caster);
        } catch (Exception e) {
          Plugin.Log.LogWarning("Enchant fx: could not draw " + code + ": " + e.Message);
          // Clearing the code makes the next Update see a change, so a failed build is retried
          // instead of being taken as done.
          _code = ""; // leave it unset, so the next tick tries again
        }
      }

      public object Describe() {
        return new {
          Code = _code,
          Instance = _instance != null ? _instance.name : null,
          Active = Mark != null && Mark.Active,
          Element = Mark != null ? Mark.Element.ToString() : null,
          Level = Mark != null ? Mark.Level : 0,
          Caster = Mark != null && Mark.Caster,
          Systems = Mark != null ? Mark.SystemCount : 0,
          Particles = Mark != null ? Mark.ParticleCount : 0,
          TintedSlots = Mark != null ? Mark.TintedSlots : 0,
          Size = Mark != null ? Mark.Size : Vector3.zero
        };
      }
    }

    // The effect and the tint on one held instance. Built once per instance.
    //
    // The tint is an _EmissionColor override through a MaterialPropertyBlock, never
    // a sharedMaterial write. It raises emission onto the renderers' own base
    // colours.
    public class FxMark : MonoBehaviour {
      static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");

      public WandElement Element;
      public int Level;
      public bool Caster;
      public Vector3 Size;
      public int SystemCount;
      public int TintedSlots;

      GameObject? _root;
      ParticleSystem[]? _systems;
      Renderer[]? _tintRenderers;
      int[]? _tintSlots;
      Color[]? _tintBase;
      Color _tint;
      float _tintStrength;
      float _phase;
      float _tick;
      MaterialPropertyBlock? _block;
      public bool Active = true;

      public int ParticleCount => _systems == null ? 0 : _systems.Where(s => s != null).Sum(s => s.particleCount);

      // The instance's footprint in its own space. Sizes the box the particles come
      // out of and centres the effect on the instance.
      public void Build(WandElement e, int level, bool caster) {
        Element = e;
        Level = level;
        Caster = caster;
        // A random phase per instance keeps two pieces of the same element out of step.
        _phase = UnityEngine.Random.value * 10f;

        var renderers = new List<Renderer>();
        var bounds = new Bounds(Vector3.zero, Vector3.zero);
        bool have = false;
        // Only active renderers count. Particle, trail and line renderers are left out so effects
        // neither widen the box nor get tinted.
        foreach (var r in GetComponentsInChildren<Renderer>(false)) {
          if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) continue;
          renderers.Add(r);
          var wb = r.bounds;
          // The eight corners of the world box are taken into local space. For a rotated item the
          // local box ends up looser than the mesh.
          for (int i = 0; i < 8; i++) {
            var corner = wb.center + Vector3.Scale(wb.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
            var local = transform.InverseTransformPoint(corner);
            if (!have) { bounds = new Bounds(local, Vector3.zero); have = true; }
            else bounds.Encapsulate(local);
          }
        }
        // With no geometry nothing is tinted and no particles are made. Update then does nothing,
        // because the tint arrays stay null.
        if (!have) return; // a kit with no geometry of its own has nothing to show on
        Size = bounds.size;

        // The tint. A caster gets none.
        if (!caster) {
          var rs = new List<Renderer>();
          var slots = new List<int>();
          var bases = new List<Color>();
          foreach (var r in renderers) {
            var mats = r.sharedMaterials;
            for (int i = 0; i < mats.Length; i++) {
              // Only slots with an emission colour are tinted. Their shared colour is kept as the
              // base, so the glow adds onto the material's own emission.
              if (mats[i] == null || !mats[i].HasProperty(EmissionId)) continue;
              rs.Add(r);
              slots.Add(i);
              bases.Add(mats[i].GetColor(EmissionId));
            }
          }
          _tintRenderers = rs.ToArray();
          _tintSlots = slots.ToArray();
          _tintBase = bases.ToArray();
          TintedSlots = _tintRenderers.Length;
          _block = new MaterialPropertyBlock();
        }

        var palette = Fx.PaletteOf(e);
        _tint = palette.Glow;
        // E.g. GlowStrength 2 gives 1.2, 2 and 2.8 for levels 1, 2 and 3.
        _tintStrength = palette.GlowStrength * (level == 1 ? 0.6f : level == 2 ? 1f : 1.4f);

        var template = Fx.Template(e, level, caster);
        if (template == null) {
          // No particle template means tint only.
          ApplyTint(1f);
          return;
        }

        _root = UnityEngine.Object.Instantiate(template, transform, false);
        _root.name = KeyPublished;
        _root.transform.localPosition = bounds.center;
        _root.transform.localRotation = Quaternion.identity;
        // Largest side clamped to 0.5..1.5. A 0.3 dagger emits at half rate and a 2.4 greatsword
        // at 1.5 times.
        float scale = Mathf.Clamp(Mathf.Max(bounds.size.x, bounds.size.y, bounds.size.z), 0.5f, 1.5f);

        _systems = _root.GetComponentsInChildren<ParticleSystem>(true);
        SystemCount = _systems.Length;
        foreach (var ps in _systems) {
          var shape = ps.shape;
          shape.enabled = true;
          shape.shapeType = ParticleSystemShapeType.Box;
          // 80% of the footprint so particles start on the item. The 0.02 floor stops a flat axis
          // from giving a box with no volume.
          shape.scale = new Vector3(Mathf.Max(0.02f, bounds.size.x * 0.8f), Mathf.Max(0.02f, bounds.size.y * 0.8f), Mathf.Max(0.02f, bounds.size.z * 0.8f));
          var em = ps.emission;
          // This scales the instantiated copy, not the template.
          em.rateOverTimeMultiplier *= scale;
          ps.Play(true);
        }

        ApplyTint(1f);
      }

      void Update() {
        _tick -= Time.deltaTime;
        // Runs ten times a second rather than every frame.
        if (_tick > 0f) return;
        _tick = 0.1f;

        // Own the draw distance and switch the whole effect off out of range,
        // with a margin so it does not flicker at the edge.
        var cam = Utils.GetMainCamera();
        if (cam != null) {
          var d2 = (cam.transform.position - transform.position).sqrMagnitude;
          // Hysteresis: the effect goes off past 35 and comes back only within 30. Squared
          // distances avoid a square root.
          bool near = Active ? d2 < (FarOff * FarOff) : d2 < (FarOn * FarOn);
          if (near != Active) {
            Active = near;
            if (_root != null) _root.SetActive(near);
            // Out of range the tint falls back to the renderer's own emission.
            if (!near) ApplyTint(0f);
          }
        }
        if (Active) ApplyTint(Pulse());
      }

      float Pulse() {
        float t = Time.time + _phase;
        switch (Element) {
          // Fire flickers, lightning strobes, poison and spirit breathe, and frost has
          // a faint slow crawl - so no two pieces sit at the same brightness.
          case WandElement.Fire: return 0.7f + 0.3f * Mathf.PerlinNoise(t * 5f, _phase);
          // A fresh random each tick: about one tick in five spikes to 1.2, and the rest sit at
          // 0.3 to 0.5.
          case WandElement.Lightning: return UnityEngine.Random.value > 0.8f ? 1.2f : (0.3f + 0.2f * UnityEngine.Random.value);
          case WandElement.Poison: return 0.8f + 0.2f * Mathf.Sin(t * 1.1f);
          case WandElement.Spirit: return 0.7f + 0.3f * Mathf.Sin(t * 0.9f);
          default: return 0.85f + 0.15f * Mathf.Sin(t * 1.7f);
        }
      }

      // k is the glow level wanted now, on top of the renderer's own emission
      // scaled by the weapon glow factor.
      void ApplyTint(float k) {
        if (_tintRenderers == null) return;
        float factor = WeaponGlow.Factor;
        for (int i = 0; i < _tintRenderers.Length; i++) {
          var r = _tintRenderers[i];
          if (r == null) continue;
          r.GetPropertyBlock(_block!, _tintSlots![i]);
          // The override is cleared only when nothing would change. With a factor other than 1,
          // the scaled base must still be written.
          if (k <= 0f && Mathf.Approximately(factor, 1f)) _block!.Clear();
          else _block!.SetColor(EmissionId, _tintBase![i] * factor + _tint * (_tintStrength * k));
          r.SetPropertyBlock(_block, _tintSlots[i]);
        }
      }

      void OnDestroy() {
        if (_root != null) UnityEngine.Object.Destroy(_root);
        // At a factor other than 1, this leaves the base emission scaled by that factor.
        ApplyTint(0f); // leave the renderer clean
      }
    }
  }
}
