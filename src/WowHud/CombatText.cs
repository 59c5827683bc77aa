/*
 * Spawns floating text labels on the HUD canvas at world positions: damage numbers, misses, tags,
 * and XP and gold gains above the local player. Each Spawn makes a Text and an Entry that records
 * its world point, drift, birth time, lifetime and scale. Tick, run each frame, projects every
 * entry to the screen, lifts and fades it, and destroys it once its life is over. Create must run
 * to take the canvas; until then spawns are only recorded in Recent.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Currency;
using ValheimMMO.UI;
using Object = UnityEngine.Object;

namespace ValheimMMO.WowHud
{
    /// <summary>Floating hit values above the target, plus XP and gold popups above you.</summary>
    public static class CombatText
    {
        /// <summary>
        /// World is a fixed point in the scene, Drift a screen offset, Born a Time.time, Life
        /// seconds and Scale the resting size.
        /// </summary>
        private class Entry
        {
            public Text Text;
            public Vector3 World;
            public Vector2 Drift;
            public float Born, Life, Scale;
        }

        private static readonly List<Entry> Entries = new List<Entry>();
        /// <summary>The last floating values, for the diagnostic log.</summary>
        public static readonly List<string> Recent = new List<string>();
        private static Transform _canvas;

        public static void Create()
        {
            Entries.Clear();
            _canvas = UiKit.Canvas;
        }

        /// <summary>A critical hit: a bigger gold number.</summary>
        public static void Crit(Vector3 at, float damage)
        {
            Spawn(at + Vector3.up * 1.8f, $"{Mathf.RoundToInt(damage)}!", Theme.GoldBright, 34, 1.1f, 1.35f, big: true);
        }

        public static void Miss(Vector3 at) => Spawn(at + Vector3.up * 1.8f, "Miss", Theme.TextDim, 22, 0.9f, 1f);

        public static void Tag(Vector3 at, string text, Color color) =>
            Spawn(at + Vector3.up * 0.5f, text, color, 16, 0.9f, 1f, new Vector2(34, 0));

        public static void Xp(long amount)
        {
            var p = Player.m_localPlayer;
            if (p == null) return;
            Spawn(p.transform.position + Vector3.up * 2.1f, $"+{amount} XP", Color.Lerp(Theme.Xp, Color.white, 0.35f), 20, 1.4f, 1f, new Vector2(-30, 0));
        }

        public static void Gold(long amount)
        {
            var p = Player.m_localPlayer;
            if (p == null) return;
            Spawn(p.transform.position + Vector3.up * 2.1f, "+" + Economy.Format(amount), Theme.GoldBright, 18, 1.4f, 1f, new Vector2(40, -10));
        }

        private static void Spawn(Vector3 world, string text, Color color, int size, float life, float scale, Vector2? drift = null, bool big = false)
        {
            Recent.Add(text);
            // Keeps at most 64 texts, dropping the oldest.
            if (Recent.Count > 64) Recent.RemoveAt(0);
            // The text is recorded even when no label can be made.
            if (_canvas == null) return;
            var t = UiKit.Label(_canvas, text, big ? TextStyle.Combat : TextStyle.CombatSmall, color, TextAnchor.MiddleCenter,
                Vector2.zero, Vector2.zero, new Vector2(260, 48));
            t.fontSize = size;
            var shadow = t.GetComponent<Outline>();
            if (shadow != null) shadow.effectDistance = big ? new Vector2(2, -2) : new Vector2(1.5f, -1.5f);
            Entries.Add(new Entry
            {
                Text = t, World = world,
                Drift = (drift ?? Vector2.zero) + new Vector2(Random.Range(-20f, 20f), 0),
                Born = Time.time, Life = life, Scale = scale,
            });
        }

        public static void Tick()
        {
            if (Entries.Count == 0) return;
            var cam = GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : Camera.main;
            var canvas = _canvas as RectTransform;
            // Runs backwards so RemoveAt does not skip the next entry.
            for (int i = Entries.Count - 1; i >= 0; i--)
            {
                var e = Entries[i];
                float age = Time.time - e.Born;
                // Without a camera or canvas, every entry is destroyed at once rather than waiting
                // out its life.
                if (e.Text == null || age >= e.Life || cam == null || canvas == null)
                {
                    if (e.Text != null) Object.Destroy(e.Text.gameObject);
                    Entries.RemoveAt(i);
                    continue;
                }
                var sp = UiFit.FullScreen(cam, cam.WorldToScreenPoint(e.World));
                if (sp.z < 0) { e.Text.enabled = false; continue; } // behind the camera
                e.Text.enabled = true;
                RectTransformUtility.ScreenPointToLocalPointInRectangle(canvas, sp, null, out var local);
                // k runs from 0 at birth to 1 at the end of life.
                float k = age / e.Life;
                var grect = e.Text.rectTransform;
                // Subtracting canvas.rect.min measures from the canvas's lower-left corner, and
                // the label rises 60 units over its life.
                grect.anchoredPosition = local - canvas.rect.min + e.Drift + new Vector2(0, 60 * k);
                // a short pop at birth, shrinking back to the entry's own scale
                float punch = k < 0.12f ? Mathf.Lerp(1.6f, 1f, k / 0.12f) : 1f;
                // At k 0.06 the punch is 1.3, reaching 1 at k 0.12.
                grect.localScale = Vector3.one * e.Scale * punch;
                // Fully opaque for 70% of life, then fades: at k 0.85 alpha is 0.5.
                var c = e.Text.color; c.a = k < 0.7f ? 1f : Mathf.Lerp(1f, 0f, (k - 0.7f) / 0.3f);
                e.Text.color = c;
            }
        }
    }
}
