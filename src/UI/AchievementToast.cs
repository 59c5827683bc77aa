using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Progression;

namespace ValheimMMO.UI
{
    /// <summary>
    /// The achievement banner: earning one slides a compact toast in from the top of the screen,
    /// shows it for five seconds, and fades it out.
    /// </summary>
    public static class AchievementToast
    {
        public const float Width = 460f, Height = 90f;
        public const float TopOffset = 58f;
        public const float Hold = 5f, SlideIn = 0.35f, FadeOut = 0.5f;

        /// <summary>How long offers gather after the first one before they are released together.</summary>
        const float Window = 1f;
        /// <summary>Up to this many are queued as their own banners; past it they give way to one
        /// summary banner.</summary>
        const int BatchMax = 3;
        static ConfigEntry<bool> _on;
        static float _batchAt;
        static RectTransform _root;
        static CanvasGroup _group;
        static Text _name, _desc, _points;
        static Entry _current;
        static float _start;

        /// <summary>
        /// This counts as on until Bind has run.
        /// </summary>
        public static bool On => _on == null || _on.Value;

        public static void Toggle()
        {
            if (_on != null)
                _on.Value = !_on.Value;
        }

        public static void Bind(ConfigFile config)
        {
            _on = config.Bind("Hud", "AchievementBanner", true,
                "Show a banner at the top of the screen when you earn an achievement (it always appears in chat)");
        }

        static readonly List<Entry> Batch = new List<Entry>();

        /// <summary>A banner waiting its turn.</summary>
        sealed class Entry { public string Name, Description, Points; }

        static readonly Queue<Entry> Queue = new Queue<Entry>();
        static readonly HashSet<string> Shown = new HashSet<string>();

        public static bool Showing
        {
            get { return _current != null && _root != null && _root.gameObject.activeSelf; }
        }

        /// <summary>Where the banner's bottom edge sits, so the chat log can start just under it.</summary>
        public static float BottomY { get { return TopOffset + Height; } }

        public static void Offer(Achievements.Def a, Player p)
        {
            // When switched off, offers are dropped rather than held. Banners already batched or
            // queued still play, and Test skips this check.
            if (a == null || !On)
                return;
            // Account achievements get at most one banner per id. Shown is never cleared in this
            // class, so a repeat offer is dropped before it reaches the batch.
            if (a.account && !Shown.Add(a.id))
                return;
            Batch.Add(new Entry
            {
                Name = Achievements.ShownName(p, a),
                Description = a.description ?? "",
                Points = a.points.ToString(),
            });
            // The window is timed from the first offer only. Later offers do not extend it, so
            // everything gathered within one second goes out together.
            if (Batch.Count == 1)
                _batchAt = Time.unscaledTime;
        }

        /// <summary>
        /// Queues a banner for the given achievement (or a stand-in) on demand, for testing.
        /// </summary>
        public static void Test(string id)
        {
            var a = Achievements.Get(id) ?? (Achievements.All.Count > 0 ? Achievements.All[0] : null);
            Queue.Enqueue(a == null
                ? new Entry { Name = "Test achievement", Description = "Something worth a banner.", Points = "10" }
                : new Entry { Name = a.name, Description = a.description ?? "", Points = a.points.ToString() });
        }

        /// <summary>The current state, for the state dump: is one on screen, and what is queued.</summary>
        public static object State()
        {
            return new { on = On, showing = Showing, queued = Queue.Count, batched = Batch.Count, current = _current == null ? null : _current.Name };
        }

        static void Build()
        {
            _root = UiKit.Rect("ValheimMMO_AchievementToast", UiKit.Canvas,
                new Vector2(0.5f, 1f), new Vector2(0f, -TopOffset), new Vector2(Width, Height), new Vector2(0.5f, 1f));
            UiKit.Plate(_root, 0.97f, true);
            _group = _root.gameObject.AddComponent<CanvasGroup>();
            _group.blocksRaycasts = false;
            _group.interactable = false;
            // Starting transparent avoids a one-frame flash before Tick sets the alpha.
            _group.alpha = 0f;

            // The icon slot on the left, holding a gold star.
            var well = UiKit.Slot(_root, 64f, null);
            well.Root.anchorMin = well.Root.anchorMax = new Vector2(0f, 0.5f);
            well.Root.pivot = new Vector2(0f, 0.5f);
            well.Root.anchoredPosition = new Vector2(14f, 0);
            UiKit.SetRarity(well, Theme.Gold, 1);
            well.Icon.sprite = KitSprites.Star;
            well.Icon.color = Theme.GoldBright;
            well.Icon.enabled = true;

            var text = UiKit.Stretch("Text", _root, Height, 0f, 84f, 0f);
            const float tw = 280f;
            var tag = UiKit.Label(text, "ACHIEVEMENT EARNED", TextStyle.Caption, Theme.Gold, TextAnchor.MiddleLeft,
                new Vector2(0f, 1f), new Vector2(0f, -17f), new Vector2(tw, 18f));
            _name = UiKit.Label(text, "", TextStyle.Header, Theme.Text, TextAnchor.MiddleLeft,
                new Vector2(0f, 0.5f), new Vector2(0f, 3f), new Vector2(tw, 28f));
            _desc = UiKit.Label(text, "", TextStyle.Small, Theme.TextMuted, TextAnchor.MiddleLeft,
                new Vector2(0f, 0f), new Vector2(0f, 17f), new Vector2(tw, 20f));
            foreach (var l in new[] { tag, _name, _desc })
            {
                l.rectTransform.pivot = new Vector2(0f, 0.5f);
                // Changing the pivot moves the label, so only x is reset and the y offset is kept.
                l.rectTransform.anchoredPosition = new Vector2(0f, l.rectTransform.anchoredPosition.y);
                UiKit.OneLine(l, 4);
            }

            var badge = UiKit.Rect("Badge", _root, new Vector2(1f, 0.5f), new Vector2(-14f, 0f),
                new Vector2(56f, 56f), new Vector2(1f, 0.5f));
            UiKit.Img(badge, KitSprites.Circle, new Color(0.09f, 0.07f, 0.05f, 1f), false);
            UiKit.Img(UiKit.Stretch("Rim", badge, 0f), KitSprites.Ring, Theme.Gold, false);
            _points = UiKit.Fill(badge, "", TextStyle.Header, Theme.GoldBright, TextAnchor.MiddleCenter, 0f, 0f, 0f, 0f);
            _points.horizontalOverflow = HorizontalWrapMode.Overflow;

            // The banner must never catch clicks meant for the game underneath it.
            foreach (var graphic in _root.GetComponentsInChildren<Graphic>())
                graphic.raycastTarget = false;
            _root.gameObject.SetActive(false);
        }

        /// <summary>The achievement chime, played the one time a banner actually appears.</summary>
        static void Play()
        {
            // A failure here must not stop the banner from showing, so any exception is swallowed.
            try {
                // The prefab lookup runs once. If neither sound is found, every later banner stays
                // silent.
                if (!_sfxLooked)
                {
                    _sfxLooked = true;
                    _sfx = Jotunn.Managers.PrefabManager.Cache.GetPrefab<GameObject>("sfx_skill_up")
                        ?? Jotunn.Managers.PrefabManager.Cache.GetPrefab<GameObject>("sfx_gui_select");
                }
                if (_sfx != null)
                    UnityEngine.Object.Instantiate(_sfx);
            } catch {}
        }

        static GameObject _sfx;
        static bool _sfxLooked;

        public static void Tick()
        {
            // Without a canvas the batch is never released and keeps growing. It may become a
            // summary once the canvas exists.
            if (UiKit.Canvas == null)
                return;

            // Once the gathering window has passed, release the batch: as its own banners, or as one
            // summary when it is large.
            if (Batch.Count > 0 && Time.unscaledTime - _batchAt >= Window)
            {
                // A batch of exactly three still gives three banners. Only four or more collapse
                // into a summary.
                if (Batch.Count > BatchMax)
                {
                    int points = 0;
                    foreach (var e in Batch)
                    {
                        int p;
                        // If a value fails to parse, TryParse leaves p at 0, so that entry adds
                        // nothing to the total.
                        int.TryParse(e.Points, out p);
                        points += p;
                    }
                    Queue.Enqueue(new Entry
                    {
                        Name = Batch.Count + " achievements earned",
                        Description = "See them in the Achievements tab (K).",
                        Points = points.ToString(),
                    });
                }
                else
                {
                    foreach (var e in Batch)
                        Queue.Enqueue(e);
                }
                Batch.Clear();
            }

            // The banner is built lazily, and only once something is actually queued.
            if (_root == null)
            {
                if (Queue.Count == 0)
                    return;
                Build();
            }

            // While the player has hidden the HUD, queued banners wait until it is shown again.
            var hidden = Hud.instance != null && Hud.IsUserHidden();
            // A hidden HUD only stops a new banner from starting. It never pauses one already
            // under way.
            if (_current == null)
            {
                if (Queue.Count == 0 || hidden)
                    return;
                _current = Queue.Dequeue();
                _name.text = _current.Name;
                _desc.text = _current.Description;
                _points.text = _current.Points;
                _start = Time.unscaledTime;
                _root.gameObject.SetActive(true);
                // Drawn last, the banner sits above every other child of the canvas.
                _root.SetAsLastSibling();
                Play();
            }

            float age = Time.unscaledTime - _start;
            // A banner lives 5.85 seconds in all (0.35 in, 5 held, 0.5 out). After that the slot
            // is freed and the next queued banner can start on the following tick.
            if (age > Hold + SlideIn + FadeOut)
            {
                _current = null;
                _root.gameObject.SetActive(false);
                return;
            }

            float slid = Mathf.Clamp01(age / SlideIn);
            // Quadratic ease-out. Halfway through the slide (age 0.175), slid is 1 - 0.5 * 0.5 =
            // 0.75.
            slid = 1f - (1f - slid) * (1f - slid);
            // During the fade, at age 5.6 the alpha is 1 - (5.6 - 0.35 - 5) / 0.5 = 0.5.
            float alpha = age < SlideIn ? slid
                : age < SlideIn + Hold ? 1f
                : 1f - (age - SlideIn - Hold) / FadeOut;
            // A banner already up goes invisible while the HUD is hidden, but its time keeps running.
            _group.alpha = Mathf.Clamp01(alpha) * (hidden ? 0f : 1f);
            // The banner starts 24 units above its resting place and settles at -TopOffset once
            // slid reaches 1.
            _root.anchoredPosition = new Vector2(0f, -TopOffset + (1f - slid) * 24f);
        }
    }
}
