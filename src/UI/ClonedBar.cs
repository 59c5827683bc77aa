/*
 * Copies an existing HUD bar under the same parent and then drives the copy. From clones the
 * source and caches its GuiBar children, its text and its animator, and it can pin the text to a
 * fixed style. SetVisible, SetLength and SetValue then act only on those cached components. Each
 * setter first checks Alive, so once the cloned root is destroyed the calls do nothing instead of
 * touching destroyed objects.
 */
using TMPro;
using UnityEngine;

namespace ValheimMMO.UI;

internal sealed class ClonedBar
        {
            public GameObject Root;
            public RectTransform Rect;
            /// <summary>
            /// Every GuiBar under the clone, inactive ones included. SetLength and SetValue update
            /// all of them, and index 0 is the only one drawn in the full colour.
            /// </summary>
            public GuiBar[] Bars;
            public TMP_Text Text;
            public Animator Animator;

            /// <summary>
            /// Uses Unity's overloaded null check, so this turns false once the cloned GameObject
            /// is destroyed, and not only when Root was never set.
            /// </summary>
            public bool Alive => Root != null;

            public static ClonedBar From(RectTransform source, string name, bool fixedText)
            {
                if (source == null)
                {
                    // A missing source yields null, so callers must check the result.
                    return null;
                }

                // Instantiating under the source's parent keeps the copy in the same canvas and
                // layout as the original.
                GameObject root = UnityEngine.Object.Instantiate(source.gameObject, source.parent);
                root.name = name;
                var bar = new ClonedBar
                {
                    Root = root,
                    Rect = root.GetComponent<RectTransform>(),
                    Bars = root.GetComponentsInChildren<GuiBar>(true),
                    Text = root.GetComponentInChildren<TMP_Text>(true),
                    Animator = root.GetComponent<Animator>() ?? root.GetComponentInChildren<Animator>(true),
                };

                // The cloned texts carry the text animation: when they fire—for example on ambient mana
                // regen—the string disappears and reappears (blinking). With fixed text the string gets a
                // fixed size, alignment and color instead.
                if (bar.Text != null && fixedText)
                {
                    TMP_Text text = bar.Text;
                    text.enableAutoSizing = false;
                    text.fontSize = 15f;
                    text.textWrappingMode = TextWrappingModes.NoWrap;
                    text.overflowMode = TextOverflowModes.Overflow;
                    text.alignment = TextAlignmentOptions.Center;
                    text.color = Color.white;
                    text.fontStyle |= FontStyles.Bold;
                    RectTransform rectangle = text.rectTransform;
                    rectangle.anchorMin = Vector2.zero;
                    rectangle.anchorMax = Vector2.one;
                    rectangle.offsetMin = new Vector2(8f, 0f);
                    rectangle.offsetMax = new Vector2(-8f, 0f);
                }

                // Activated explicitly because the clone copies the source's active state, which
                // may be off.
                root.SetActive(true);
                return bar;
            }

            public void SetVisible(bool visible)
            {
                if (!Alive)
                {
                    return;
                }

                if (Root.activeSelf != visible)
                {
                    Root.SetActive(visible);
                }

                // Once the bar is shown again, the animator's "Visible" state is set.
                if (visible && Animator != null)
                {
                    Animator.SetBool("Visible", true);
                }
            }

            public void SetLength(float size, float borderBuffer)
            {
                if (!Alive)
                {
                    return;
                }

                // Rounding up keeps widths whole: a size of 99.2 gives bars 100 wide and a
                // container of 100 plus borderBuffer.
                size = Mathf.Ceil(size);
                Rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, size + borderBuffer);

                // The health/stamina container works like this: GuiBar.SetWidth is applied to the bars themselves rather
                // than the container.
                foreach (GuiBar bar in Bars)
                {
                    bar.SetWidth(size);
                }
            }

            public void SetValue(float value, float max, Color color)
            {
                if (!Alive)
                {
                    return;
                }

                for (int i = 0; i < Bars.Length; i++)
                {
                    Bars[i].SetMaxValue(max);
                    // Clamped into the bar's range, so 120 of max 100 shows a full bar and a
                    // negative value shows an empty one. The darker tint below scales only RGB, so
                    // (1, 0.5, 0) becomes (0.55, 0.275, 0) with alpha unchanged.
                    Bars[i].SetValue(Mathf.Clamp(value, 0f, max));

                    // Bars after the first are drawn in a darker tint.
                    Bars[i].SetColor(i == 0 ? color : color * new Color(0.55f, 0.55f, 0.55f, 1f));
                }
            }
        }
