using System.Text;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.World;
using KeyBind = ValheimMMO.WowHud.ActionBar.KeyBind;

namespace ValheimMMO.UI
{
    // A debugging overlay, toggled by a key: what is under the crosshair (prefab, ZDO, owner,
    // position, and for a creature its health, level and rank) and where the player stands
    // (position, biome, zone level band). Read-only; it changes nothing in the world.
    public static class DebugInspector
    {
        private static ConfigEntry<string> _key;
        private static RectTransform _root;
        private static Text _text;
        private static bool _on;
        private static float _next;

        public static bool On => _on;

        public static void Bind(ConfigFile config)
        {
            _key = config.Bind("Keys", "DebugInspector", "Ctrl+F11",
                "Toggle the debug inspector: what is under the crosshair and where you stand; empty = none");
        }

        public static void Tick()
        {
            var me = Player.m_localPlayer;
            if (me == null)
            {
                if (_on) Show(false);
                return;
            }
            if (_key != null && KeyBind.Parse(_key.Value).Down()) Show(!_on);
            if (!_on || Time.time < _next) return;
            _next = Time.time + 0.25f;
            if (_text != null) _text.text = Describe(me);
        }

        private static void Show(bool on)
        {
            _on = on;
            _next = 0f;
            if (on && _root == null) Build();
            if (_root != null && _root.gameObject.activeSelf != on) _root.gameObject.SetActive(on);
        }

        private static void Build()
        {
            var canvas = UiKit.Canvas;
            if (canvas == null) return;
            _root = UiKit.Rect("ValheimMMO_DebugInspector", canvas, new Vector2(1, 1), new Vector2(-20, -260), new Vector2(360, 230), new Vector2(1, 1));
            UiKit.Plate(_root, 0.85f);
            var group = _root.gameObject.AddComponent<CanvasGroup>();
            group.blocksRaycasts = false;
            group.interactable = false;
            _text = UiKit.Fill(_root, "", TextStyle.Small, Theme.Text, TextAnchor.UpperLeft, 10f, 8f, 10f, 8f);
            _text.horizontalOverflow = HorizontalWrapMode.Wrap;
            _text.verticalOverflow = VerticalWrapMode.Truncate;
        }

        /// <summary>The lines the overlay shows.</summary>
        public static string Describe(Player me)
        {
            var sb = new StringBuilder();
            Vector3 at = me.transform.position;
            sb.Append("<b>You</b> ").Append(at.x.ToString("0.0")).Append(", ").Append(at.y.ToString("0.0")).Append(", ").Append(at.z.ToString("0.0")).Append('\n');
            if (WorldGenerator.instance != null)
            {
                var biome = WorldGenerator.instance.GetBiome(at);
                var zone = Zones.All.Length > 0 ? System.Array.Find(Zones.All, z => z.Biome == biome) : null;
                sb.Append("Biome ").Append(biome);
                if (zone != null) sb.Append("  levels ").Append(zone.Min).Append('-').Append(zone.Max);
                sb.Append('\n');
            }
            GameObject hover = me.GetHoverObject();
            if (hover == null) { sb.Append("<color=#9d9d9d>Nothing under the crosshair</color>"); return sb.ToString(); }
            var view = hover.GetComponentInParent<ZNetView>();
            GameObject root = view != null ? view.gameObject : hover;
            sb.Append("<b>").Append(Utils.GetPrefabName(root)).Append("</b>");
            if (hover != root) sb.Append("  (").Append(hover.name).Append(')');
            sb.Append('\n');
            Vector3 p = root.transform.position;
            sb.Append("at ").Append(p.x.ToString("0.0")).Append(", ").Append(p.y.ToString("0.0")).Append(", ").Append(p.z.ToString("0.0"))
              .Append("  ").Append(Vector3.Distance(at, p).ToString("0.0")).Append(" m\n");
            if (view != null && view.IsValid())
            {
                ZDO zdo = view.GetZDO();
                sb.Append("ZDO ").Append(zdo.m_uid.ToString()).Append("  owner ").Append(zdo.GetOwner()).Append('\n');
            }
            var c = root.GetComponent<Character>();
            if (c != null)
            {
                sb.Append("Health ").Append(c.GetHealth().ToString("0")).Append(" / ").Append(c.GetMaxHealth().ToString("0"));
                if (!(c is Player)) sb.Append("  level ").Append(MobLevels.EffectiveLevel(c)).Append("  ").Append(MobLevels.GetRank(c));
                sb.Append('\n');
            }
            return sb.ToString();
        }
    }
}
