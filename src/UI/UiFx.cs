using System;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimMMO.UI
{
    // Run-time polish for windows: plain Unity Images and a sweeping light band under a
    // RectMask2D.
    public static class UiFx
    {
        // A glint sweeping left-to-right across the target's rect, masked to its bounds
        public static void AddShimmer(GameObject target, float intensity = .35f, float period = 3.5f)
        {
            // Idempotent: a target that already has a child named Shimmer is left alone.
            if (target.transform.Find("Shimmer") != null) return;
            var mask = new GameObject("Shimmer", typeof(RectTransform));
            var rt = (RectTransform) mask.transform;
            rt.SetParent(target.transform, false);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            mask.AddComponent<RectMask2D>();

            var band = new GameObject("Band", typeof(RectTransform));
            var brt = (RectTransform) band.transform;
            brt.SetParent(rt, false);
            // The band is anchored to the left edge and is twice the mask's height, so the band
            // tilted by 20 degrees still covers the corners.
            brt.anchorMin = new Vector2(0f, -.5f);
            brt.anchorMax = new Vector2(0f, 1.5f);
            brt.pivot = new Vector2(.5f, .5f);
            brt.localRotation = Quaternion.Euler(0f, 0f, -20f);
            var img = band.AddComponent<Image>();
            img.sprite = KitSprites.Band;
            img.color = new Color(1f, 1f, 1f, intensity);
            img.raycastTarget = false;
            var sweep = band.AddComponent<ShimmerSweep>();
            sweep.Period = period;
            // A random phase keeps several shimmers from sweeping in step.
            sweep.Offset = UnityEngine.Random.value * period;
        }
    }

    // Slides the light band from fully left of the mask to fully right beyond it, then idles
    // until the next period
    public class ShimmerSweep : MonoBehaviour
    {
        public float Period = 3.5f;
        public float Offset;
        const float SweepFraction = .35f;

        void Update()
        {
            var rt = (RectTransform) transform;
            float w = ((RectTransform) rt.parent).rect.width;
            // At least 18 units wide, or 45% of the mask width on wide targets.
            float band = Mathf.Max(18f, w * .45f);
            rt.sizeDelta = new Vector2(band, 0f);
            // The sweep takes the first 35% of each period; for the rest, p clamps to 1 and the
            // band waits past the right edge. With period 3.5: a 1.225 s sweep, then 2.275 s idle.
            // Unscaled time keeps it moving while the game is paused.
            float t = (Time.unscaledTime + Offset) % Period / Period / SweepFraction;
            float p = Mathf.Clamp01(t);
            // With a centered pivot, positions -band and w+band leave the band entirely outside
            // the mask at both ends.
            rt.anchoredPosition = new Vector2(Mathf.Lerp(-band, w + band, p), 0f);
        }
    }
}
