/*
 * Each Tick finds the open container and shows a pen icon only for containers that ChestNames
 * accepts. The pen mounts in ChestDock's title row when docked, or else on the vanilla container
 * panel, rescaled to fit. Clicking the pen opens a single input field prefilled with the known
 * name. End passes the text to ChestNames.Request only when Enter was pressed, and any returned
 * error goes to chat. Losing or changing the container closes an open field.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimMMO.UI
{
    // A pen beside the chest's title that opens a field to rename the chest.
    public static class ChestRename
    {
        private const float Size = 26f;
        private static RectTransform _pen;
        private static InputField _field;
        private static Container _for;
        private static Sprite _icon;
        private static readonly Vector3[] C = new Vector3[4];
        private static readonly AccessTools.FieldRef<InventoryGui, Container> CurrentOf =
            AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");

        public static void Tick()
        {
            InventoryGui gui = InventoryGui.instance;
            // The container counts only while its panel is active in the hierarchy.
            Container cont = gui != null && gui.m_container != null && gui.m_container.gameObject.activeInHierarchy ? CurrentOf(gui) : null;
            if (cont == null || !ValheimMMO.InventoryExt.ChestNames.Namable(cont) || UiKit.Canvas == null)
            {
                Hide();
                return;
            }
            // Switching container drops a field opened for the previous one.
            if (_for != cont)
            {
                CloseField();
                _for = cont;
            }
            Build();

            RectTransform row = ChestDock.TitleRow;
            bool docked = row != null;
            Transform mount = docked ? row : gui.m_container;
            // Passing true keeps the pen's world placement while it changes parent.
            if (_pen.parent != mount) _pen.SetParent(mount, true);

            if (docked) row.GetWorldCorners(C); else gui.m_container.GetWorldCorners(C);
            // Sizes are screen units scaled by the canvas. A collapsed canvas skips placement for
            // this call.
            float ps = UiKit.Canvas.lossyScale.x;
            if (ps <= 0.0001f) return;
            float hh = docked ? C[2].y - C[0].y : 30f * ps;
            // The pen is 85% of the row height, held between 14 and 26 canvas units. A 30-unit row
            // at scale 1 gives 25.5.
            float pen = Mathf.Clamp(hh * 0.85f, 14f * ps, Size * ps);
            // Dividing by Size times the parent's scale gives the localScale that draws the pen at
            // that screen size.
            float local = pen / (Size * _pen.parent.lossyScale.x);
            if (Mathf.Abs(_pen.localScale.x - local) > 0.001f) _pen.localScale = Vector3.one * local;
            // When docked, the pen is centred vertically on the row, inset from its right edge.
            // Otherwise it sits near the panel's top-right corner.
            Vector3 at = new Vector3(C[2].x - pen * 0.9f, C[2].y - (docked ? hh * 0.5f : pen * 0.9f), 0f);
            _pen.position = at;
            _pen.SetAsLastSibling();
            if (!_pen.gameObject.activeSelf) _pen.gameObject.SetActive(true);
            if (_field != null)
            {
                // The field follows each call, centred across the mount at the pen's height and at
                // the same scale.
                _field.transform.SetParent(mount, true);
                Transform field = (RectTransform)_field.transform;
                field.localScale = Vector3.one * local;
                field.position = new Vector3(C[0].x + (C[2].x - C[0].x) * 0.5f, at.y, 0f);
                field.SetAsLastSibling();
            }
        }

        // True while the pen sits in the docked title row, which then leaves room for it.
        public static bool InTitle { get { return _pen != null && _pen.gameObject.activeSelf
            && ChestDock.TitleRow != null && _pen.parent == ChestDock.TitleRow; } }

        private static void Hide()
        {
            _for = null;
            CloseField();
            if (_pen != null && _pen.gameObject.activeSelf) _pen.gameObject.SetActive(false);
        }

        private static void Build()
        {
            if (_pen != null) return;
            GameObject go = UiKit.IconButton(UiKit.Canvas, Icon(), Size, Begin).gameObject;
            go.name = "ValheimMMO_ChestRenamePen";
            _pen = (RectTransform)go.transform;
            HoverNote.Add(_pen, "Rename");
        }

        private static void Begin()
        {
            // Only one field opens at a time, and only while a container is current.
            if (_for == null || _field != null) return;
            string known = ValheimMMO.InventoryExt.ChestNames.Hover(_for) ?? "";
            _field = UiKit.Input(_pen.parent, "Chest name", known, new Vector2(0.5f, 0.5f), Vector2.zero,
                240f, InputField.ContentType.Standard, 24, 32f);
            _field.onEndEdit.AddListener(End);
            _field.ActivateInputField();
        }

        private static void End(string text)
        {
            // onEndEdit also fires when focus is lost. Only Enter pressed this frame counts as
            // submit, so clicking away discards the text.
            bool submit = Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter);
            Container cont = _for;
            CloseField();
            if (!submit || cont == null) return;
            string err = ValheimMMO.InventoryExt.ChestNames.Request(cont, text);
            // A refused name is shown in chat.
            if (err != null) ValheimMMO.Party.PartyChat.Show(null, err, "#e8b45a", "Chest");
        }

        private static void CloseField()
        {
            if (_field == null) return;
            // Listeners are removed before destroying, so End is not called again for this field.
            _field.onEndEdit.RemoveAllListeners();
            Object.Destroy(_field.gameObject);
            _field = null;
        }

        // A diagonal pen with a short line beneath it.
        private static Sprite Icon()
        {
            // Built once and reused for every pen.
            if (_icon != null) return _icon;
            Texture2D t = new Texture2D(32, 32, TextureFormat.ARGB32, false) { filterMode = FilterMode.Bilinear, name = "ValheimMMO_Pen" };
            Color[] p = new Color[32 * 32];
            for (int i = 0; i < p.Length; i++) p[i] = new Color(1f, 1f, 1f, 0f);
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    // d runs along the x=y diagonal and s is the distance across it. Pixels with d
                    // from 0 to 19 form the pen. Alpha is 0.9 minus s at the tip and rises to full
                    // from d=5 on, fading out 2.6 pixels from the diagonal.
                    float d = (x + y) * 0.5f - 6f;
                    float s = Mathf.Abs(x - y) * 0.7071f;
                    if (d < 0f || d > 19f) continue;
                    float a = Mathf.Clamp01((d < 5f ? 0.4f + d * 0.34f : 2.1f) + 0.5f - s);
                    if (a > 0f) p[y * 32 + x] = new Color(1f, 1f, 1f, a);
                }
            }
            // Rows 4 and 3 (offsets 128 and 96) hold the line under the pen, over columns 3 to 16.
            // The end pixels are at half alpha, and row 3 is at 60% of row 4.
            for (int i = 3; i < 17; i++)
            {
                float a = i < 4 || i > 15 ? 0.5f : 1f;
                p[128 + i] = new Color(1f, 1f, 1f, a);
                p[96 + i] = new Color(1f, 1f, 1f, a * 0.6f);
            }
            t.SetPixels(p); t.Apply();
            // 100 pixels per unit with a centred pivot.
            return _icon = Sprite.Create(t, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f), 100f);
        }
    }
}
