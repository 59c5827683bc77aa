/*
 * Builds and restyles a layered rarity frame inside an item slot. Apply reuses the slot's child
 * named Name or builds it with Background, Glow and Outline layers, then sets glow and rim alpha
 * from the rarity level. It also switches the shimmer sweep, the glow pulse and the border
 * sparkles to match. BorderSparkles and GlowPulse then animate every frame on unscaled time, so
 * they keep moving when the time scale is zero.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ValheimMMO.UI
{
    // One crafted panel treatment shared by every item card: a subtle slot fill, a rarity-colored
    // inner glow + rim, and animated effects (glow pulse, shimmer, border sparkles) that scale
    // with the rarity level (0 common .. 5 legendary).
    public static class SlotFrame
    {
        public const string Name = "ValheimMMO_SlotFrame";

        public static GameObject Apply(GameObject slot, Color color, int rarityLevel = 0, bool withBackground = true)
        {
            Transform existing = slot.transform.Find(Name);
            // Reusing the frame keeps repeated Apply calls from stacking layers; withBackground
            // only matters when the frame is first built.
            GameObject frame = existing != null ? existing.gameObject : Build(slot, withBackground);
            // As the first sibling, the frame draws behind the rest of the slot's content.
            frame.transform.SetAsFirstSibling();

            Color innerSoft = color;
            // Rarity 1 gives .38 and rarity 5 gives .7, while common hides the glow entirely.
            innerSoft.a = rarityLevel > 0 ? .3f + .08f * rarityLevel : 0f;
            Color rim = color;
            rim.a = rarityLevel > 0 ? .85f : .35f;

            var inner = frame.transform.Find("Glow").GetComponent<Image>();
            inner.color = innerSoft;
            frame.transform.Find("Outline").GetComponent<Image>().color = rim;

            // A light sweep above common, brighter with each rarity level
            Transform shimmer = frame.transform.Find("Shimmer");
            // Intensity is fixed when the shimmer is first created (rarity 2 gives .12). Later
            // calls only switch it on or off below, so a changed rarity keeps the original
            // intensity.
            if (rarityLevel > 0 && shimmer == null)
                UiFx.AddShimmer(frame, .06f + .03f * rarityLevel, 4.5f);
            if (shimmer != null) shimmer.gameObject.SetActive(rarityLevel > 0);

            // A faster sweep for the top tiers
            var sweep = frame.GetComponentInChildren<ShimmerSweep>(true);
            // The true argument finds the sweep even while the shimmer object is inactive.
            if (sweep != null) sweep.Period = rarityLevel >= 4 ? 2.4f : 4.5f;

            // A steady breath on the inner glow for the top tiers only
            var pulse = frame.GetComponent<GlowPulse>();
            if (rarityLevel >= 4)
            {
                if (pulse == null) pulse = frame.AddComponent<GlowPulse>();
                pulse.Glow = inner;
                // The pulse oscillates around this rarity-derived color, so it must be refreshed
                // on every Apply.
                pulse.Base = innerSoft;
                pulse.enabled = true;
            }
            else if (pulse != null) pulse.enabled = false;

            // Border sparkles, one fewer than the rarity level, tinted toward white
            var sparkles = frame.GetComponent<BorderSparkles>() ?? frame.AddComponent<BorderSparkles>();
            sparkles.Star = KitSprites.Star;
            // Rarity 0 and 1 give no sparkles and legendary gives four.
            sparkles.Count = Mathf.Max(0, rarityLevel - 1);
            sparkles.Tint = Color.Lerp(color, Color.white, .7f);
            return frame;
        }

        /// <summary>
        /// The frame stretches over the whole slot. Layers are created in draw order, so the
        /// outline renders above the glow and the glow above the background.
        /// </summary>
        static GameObject Build(GameObject slot, bool withBackground)
        {
            var frame = new GameObject(Name, typeof(RectTransform));
            var rt = (RectTransform) frame.transform;
            rt.SetParent(slot.transform, false);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;

            if (withBackground) Style(Layer(rt, "Background", 0f), KitSprites.Slot, Theme.SlotTint);

            // Adjusted at apply time
            Style(Layer(rt, "Glow", 1f), KitSprites.InnerGlow, Color.clear);
            Style(Layer(rt, "Outline", 0f), KitSprites.Outline, Color.clear);

            return frame;
        }

        static void Style(Image img, Sprite sprite, Color color)
        {
            img.sprite = sprite;
            img.type = Image.Type.Sliced;
            img.color = color;
            UiKit.FixDensity(img);
        }

        static Image Layer(RectTransform parent, string name, float inset)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rt = (RectTransform) go.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(inset, inset);
            rt.offsetMax = new Vector2(-inset, -inset);
            var img = go.AddComponent<Image>();
            img.raycastTarget = false;
            return img;
        }
    }

    // Rarity sparkles along a crafted frame's border: small stars fade in and out at random
    // points around the perimeter, turning as they fade.
    public class BorderSparkles : MonoBehaviour
    {
        public Sprite Star;
        public int Count;
        public Color Tint = Color.white;
        readonly System.Collections.Generic.List<Image> _stars = new System.Collections.Generic.List<Image>();
        readonly System.Collections.Generic.List<float> _born =
            new System.Collections.Generic.List<float>();
        const float Life = .9f;

        /// <summary>
        /// Stars are spawned lazily up to Count and never destroyed. When Count drops, the extra
        /// stars are only deactivated, and they are reused if it rises again.
        /// </summary>
        void Update()
        {
            while (_stars.Count < Count) Spawn();
            for (var i = 0; i < _stars.Count; i++)
            {
                bool live = i < Count;
                if (_stars[i].gameObject.activeSelf != live) _stars[i].gameObject.SetActive(live);
                if (!live) continue;
                float age = Time.unscaledTime - _born[i];
                // The random extra is re-rolled every frame, so the idle gap after a fade varies.
                // Place can set the birth time up to 0.6 s ahead, which makes age negative and
                // keeps the star invisible until then.
                if (age > Life + UnityEngine.Random.Range(0.2f, 1.2f)) { Place(i); age = 0f; }
                float p = Mathf.Clamp01(age / Life);
                // Over one life the alpha rises from 0 to 0.75 and back to 0, and the scale
                // follows it between 0.5 and 0.95.
                float a = Mathf.Sin(p * Mathf.PI) * 0.75f;
                var c = Tint; c.a = a;
                _stars[i].color = c;
                _stars[i].rectTransform.localScale = Vector3.one * (.5f + .6f * a);
                _stars[i].rectTransform.localRotation = Quaternion.Euler(0f, 0f, p * 90f);
            }
        }

        void Spawn()
        {
            var go = new GameObject("Sparkle", typeof(RectTransform));
            go.transform.SetParent(transform, false);
            var img = go.AddComponent<Image>();
            img.sprite = Star;
            img.raycastTarget = false;
            img.rectTransform.sizeDelta = new Vector2(9f, 9f);
            _stars.Add(img);
            _born.Add(0f);
            Place(_stars.Count - 1);
        }

        void Place(int i)
        {
            Rect r = ((RectTransform) transform).rect;
            float w = r.width, h = r.height;
            // t picks a point along the perimeter, measured counter-clockwise from the bottom-left
            // corner. With w=100 and h=40, t=150 falls in the third branch and gives (10, 40) on
            // the top edge.
            float t = UnityEngine.Random.value * (2f * (w + h));
            Vector2 p = t < w ? new Vector2(t, 0f)
                : t < w + h ? new Vector2(w, t - w)
                : t < 2f * w + h ? new Vector2(t - w - h, h)
                : new Vector2(0f, t - 2f * w - h);
            RectTransform rt = _stars[i].rectTransform;
            rt.anchorMin = rt.anchorMax = Vector2.zero;
            rt.anchoredPosition = p;
            // Moving the star to the last sibling draws it above the others.
            _stars[i].transform.SetAsLastSibling();
            _born[i] = Time.unscaledTime + UnityEngine.Random.Range(0f, 0.6f);
        }
    }

    // The frame's inner glow breathes gently at higher rarity:
    // alpha oscillates around the rarity's base.
    public class GlowPulse : MonoBehaviour
    {
        public Image Glow;
        public Color Base;

        void Update()
        {
            if (Glow == null) return;
            // t cycles between 0 and 1, so the alpha varies between 0.6 and 1.3 times the base. A
            // base of .7 therefore swings from .42 to .91.
            float t = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 2.6f);
            Glow.color = new Color(Base.r, Base.g, Base.b,
                Mathf.Clamp01(Base.a * (0.6f + 0.7f * t)));
        }
    }
}
