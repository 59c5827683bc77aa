/*
 * Converts between world positions and minimap coordinates, closes the large map on a key press,
 * and filters, relabels and owns clicks on Valheim's minimap pins. It also places gathering-mode
 * pins for the tracked profession's resources near the local player. MapFilter works through
 * Harmony patches on Minimap.UpdatePins. A prefix pulls hidden pins out of the game's pin list,
 * the game draws what is left, and a finalizer puts the hidden pins back and then adjusts labels.
 * MapGather.Tick is driven from elsewhere. It rescans on a timer, adds and removes pins through
 * the Minimap, and tags each pin with MapCat.Gathering so that MapFilter sorts it into that
 * category.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ValheimMMO.Map
{
    /// <summary>
    /// World-to-map math. Valheim's minimap is a square texture:
    /// (0,0) is the texture centre and m_pixelSize is metres per pixel.
    /// </summary>
    public static class MapMath
    {
        /// <summary>Map-normalised (0-1, origin bottom-left) to a ground-level world point.</summary>
        public static Vector3 MapToWorld(float mx, float my, int textureSize, float pixelSize)
        {
            // Half the texture size in pixels is the offset from the bottom-left corner to the
            // centre. For example, a 2048 texture at 12 m per pixel gives mx 0.5 → x 0 and mx 1 →
            // (2048 − 1024) × 12 = 12288 m.
            float half = textureSize / 2;
            return new Vector3((mx * textureSize - half) * pixelSize,
                0f,
                (my * textureSize - half) * pixelSize);
        }

        /// <summary>World point to map-normalised (0-1). Inverse of MapToWorld.</summary>
        public static void WorldToMap(Vector3 w, int textureSize, float pixelSize, out float mx, out float my)
        {
            float half = textureSize / 2;
            // This undoes MapToWorld step by step: metres to pixels, shift to the corner origin,
            // then divide by the size. With 2048 and 12, world x 12288 → (1024 + 1024) / 2048 = 1.
            // The world y is ignored.
            mx = (w.x / pixelSize + half) / textureSize;
            my = (w.z / pixelSize + half) / textureSize;
        }
    }

    /// <summary>
    /// Escape and M close the big map too, unless something in front of the map
    /// has the keyboard.
    /// </summary>
    [HarmonyPatch]
    public static class MapClose
    {
        // Frames since the map opened.
        private static int _openFrames;

        /// <summary>
        /// True when chat, console, text input, menus, inventory, our own windows or
        /// the map's name box are taking the keys.
        /// </summary>
        public static bool KeysTaken()
        {
            // Chat is tested apart from the rest because it needs a null instance check before
            // HasFocus can be called.
            if (Chat.instance != null && Chat.instance.HasFocus()) return true;
            return Console.IsVisible() || TextInput.IsVisible() || Menu.IsActive()
                || InventoryGui.IsVisible() || UI.UiKit.Typing || MapPinUi.Captures
                || (Minimap.instance != null && Minimap.instance.m_nameInput != null
                    && Minimap.instance.m_nameInput.gameObject.activeSelf);
        }

        /// <summary>
        /// A postfix, so the game's own Update for the frame has already run, including any mode
        /// change it made, before the close rule looks at m_mode.
        /// </summary>
        [HarmonyPatch(typeof(Minimap), "Update")]
        [HarmonyPostfix]
        private static void Minimap_Update(Minimap __instance)
        {
            // Any mode other than Large resets the counter, so each opening of the big map counts
            // its frames from zero.
            if (__instance.m_mode != Minimap.MapMode.Large)
            {
                _openFrames = 0;
                return;
            }
            // The frame count goes to ShouldCloseMap, together with the key state and KeysTaken,
            // so the rule can tell apart the press that opened the map and a later press that
            // should close it.
            _openFrames++;
            var keyUp = ZInput.GetButtonDown("Map") || ZInput.GetKeyDown(KeyCode.Escape, false);
            // The map closes by switching to Small mode rather than being hidden.
            if (UI.HotkeyRules.ShouldCloseMap(_openFrames, keyUp, KeysTaken()))
            {
                __instance.SetMapMode(Minimap.MapMode.Small);
            }
        }
    }

    /// <summary>
    /// Hides minimap pins by category, handles their labels, and leaves modified
    /// left clicks on the map to our own handlers.
    /// </summary>
    [HarmonyPatch]
    public static class MapFilter
    {
        /// <summary>
        /// Explicit tags the code makes when it adds pins itself.
        /// </summary>
        private static readonly Dictionary<Minimap.PinData, MapCat> Tags = new Dictionary<Minimap.PinData, MapCat>();

        /// <summary>
        /// Tagging overrides every other rule in Classify. It returns the same pin so it can wrap
        /// an AddPin call. A null pin is passed through without being tagged, and tagging a pin
        /// again replaces its category.
        /// </summary>
        public static Minimap.PinData Tag(Minimap.PinData pin, MapCat cat)
        {
            if (pin != null) Tags[pin] = cat;
            return pin;
        }

        public static System.Collections.Generic.List<Minimap.PinData> Pins(Minimap mm)
        {
            if (mm == null) return null;
            // The list is cached per Minimap instance. A new Minimap, such as one created on
            // loading a world, is noticed because it differs from _pinsOf, and the list is read
            // again.
            if (_pinsOf == mm && _pins != null) return _pins;
            // m_pins is reached through reflection, and the FieldInfo is looked up only once. If
            // the field is not found, Pins returns null and every caller treats that as "nothing
            // to filter".
            if (_pinsField == null) _pinsField = AccessTools.Field(typeof(Minimap), "m_pins");
            _pins = _pinsField != null ? _pinsField.GetValue(mm) as System.Collections.Generic.List<Minimap.PinData> : null;
            _pinsOf = mm;
            return _pins;
        }
        /// <summary>
        /// Shared with UpdatePins_Done and HideLabels, which use _pins directly. They therefore
        /// depend on UpdatePins_Pre or another caller having run Pins for the current map first.
        /// </summary>
        private static FieldInfo _pinsField;
        private static System.Collections.Generic.List<Minimap.PinData> _pins;
        private static Minimap _pinsOf;

        /// <summary>
        /// Something changed outside UpdatePins and wants a redraw: flag the map's
        /// pin update.
        /// </summary>
        public static void Changed()
        {
            var mm = Minimap.instance;
            if (mm == null) return;
            if (_requiredField == null)
                _requiredField = AccessTools.Field(typeof(Minimap), "m_pinUpdateRequired");
            // If the field is not found, the null-conditional makes this a no-op rather than an
            // exception.
            _requiredField?.SetValue(mm, true);
        }
        private static FieldInfo _requiredField;

        /// <summary>
        /// Every categorised sprite is one of ours: its texture name starts with "MMO_".
        /// The rule is by prefix, so a new sprite of a known kind needs no registration.
        /// </summary>
        public static SpriteInfo InfoOf(Sprite s)
        {
            if (s == null) return null;
            // Results are cached per sprite, including null for sprites that are not ours, so the
            // name test runs once per sprite.
            if (Sprites.TryGetValue(s, out var cached)) return cached;

            // A sprite with no texture gets an empty name, fails the prefix test and is cached as
            // null.
            string n = s.texture != null ? s.texture.name : "";
            SpriteInfo info = null;
            // Any MMO_ name starts as Always, which means it is never filtered. Only the branches
            // below move it into a category. Waypoint and Ping stay Always and only gain an arrow.
            if (n.StartsWith("MMO_"))
            {
                info = new SpriteInfo { Cat = MapCat.Always };
                // The quest test runs first and uses a prefix, so any MMO_Quest* name lands here.
                // Only giver icons, the goal and the area also get an arrow. The arrow colour
                // comes from the quest marker colour and falls back to the Quests preference
                // colour when there is none.
                if (n.StartsWith("MMO_Quest"))
                {
                    info.Cat = MapCat.Quests;
                    info.Arrow = UI.QuestMarkers.IsGiverIcon(n)
                        || n == "MMO_QuestGoal" || n == "MMO_QuestArea";
                    info.ArrowColor = UI.QuestMarkers.ColorOf(s) ?? MapPrefs.ColorOf(MapCat.Quests);
                }
                else if (n == "MMO_MapParty")
                {
                    info.Cat = MapCat.Allies;
                    info.Arrow = true;
                    info.ArrowColor = MapPrefs.ColorOf(MapCat.Allies);
                }
                else if (n.StartsWith("MMO_MapGuild"))
                {
                    info.Cat = MapCat.Allies;
                }
                else if (n == "MMO_MapWard" || n == "MMO_MapWardArea" || n == "MMO_MapPortal"
                    || n == "MMO_MapShip" || n == "MMO_MapCart")
                {
                    info.Cat = MapCat.Yours;
                }
                else if (n == "MMO_DungeonEntrance" || n.StartsWith("MMO_Raid"))
                {
                    info.Cat = MapCat.Dungeons;
                }
                else if (n.StartsWith("MMO_Svc"))
                {
                    info.Cat = MapCat.Services;
                    info.Detail = true;
                }
                else if (n.StartsWith("MMO_Gather"))
                {
                    info.Cat = MapCat.Gathering;
                }
                else if (n == "MMO_Waypoint")
                {
                    info.Arrow = true;
                    info.ArrowColor = new Color(0.3f, 0.85f, 0.95f);
                }
                else if (n == "MMO_Ping")
                {
                    info.Arrow = true;
                    info.ArrowColor = new Color(1f, 0.55f, 0.2f);
                }
            }
            // A stored SpriteInfo is shared by every pin using that sprite, so changing its fields
            // affects all of them.
            Sprites[s] = info;
            return info;
        }
        private static readonly Dictionary<Sprite, SpriteInfo> Sprites = new Dictionary<Sprite, SpriteInfo>();

        /// <summary>
        /// Cat is the filter category. Arrow asks for an edge arrow in ArrowColor. Detail marks
        /// service pins that Visible hides on the zoomed-out large map.
        /// </summary>
        public sealed class SpriteInfo
        {
            public MapCat Cat;
            public bool Arrow;
            public bool Detail;
            public Color ArrowColor = Color.white;
        }

        /// <summary>
        /// These five types are the icons a player places by hand. Classify treats saved pins of
        /// these types as the player's own pins or as shared ones.
        /// </summary>
        private static bool IsUserType(Minimap.PinType t)
        {
            return t == Minimap.PinType.Icon0 || t == Minimap.PinType.Icon1 || t == Minimap.PinType.Icon2
                || t == Minimap.PinType.Icon3 || t == Minimap.PinType.Icon4;
        }

        /// <summary>
        /// A vanilla pin's category. Precedence:
        ///   explicit tag &gt; saved pin's type &gt; our sprite &gt; event type.
        /// </summary>
        public static MapCat Classify(Minimap.PinData p)
        {
            // The order of these tests is the precedence in the summary. The first rule that
            // matches returns, so for example a tagged gathering pin never reaches the sprite
            // lookup.
            if (Tags.TryGetValue(p, out var tag)) return tag;
            if (p.m_save)
            {
                // An owner ID of 0 means the pin counts as the player's own (Pins). Any other
                // owner makes it Shared. Both are then filtered further by kind in Visible.
                if (IsUserType(p.m_type)) return p.m_ownerID == 0 ? MapCat.Pins : MapCat.Shared;
                if (p.m_type == Minimap.PinType.Death) return MapCat.Deaths;
                if (p.m_type == Minimap.PinType.Boss) return MapCat.Bosses;
                return MapCat.Always;
            }
            // Unsaved pins are classified by their icon. An Always result from the sprite falls
            // through to the event-type check, so a plain MMO_ sprite on an event pin still counts
            // as Events.
            var info = InfoOf(p.m_icon);
            if (info != null && info.Cat != MapCat.Always) return info.Cat;
            if (p.m_type == Minimap.PinType.RandomEvent || p.m_type == Minimap.PinType.EventArea)
                return MapCat.Events;
            return MapCat.Always;
        }

        public static bool Visible(Minimap mm, Minimap.PinData p)
        {
            // When the filter feature is not owned, or the input is null, every pin is shown, so
            // this patch changes nothing.
            if (mm == null || p == null || !UI.UiMode.Owns(UI.Feature.MapPinFilter)) return true;
            var cat = Classify(p);
            if (cat == MapCat.Always) return true;
            if (!MapPrefs.Shown(cat)) return false;
            if (cat == MapCat.Pins || cat == MapCat.Shared)
            {
                if (!MapPrefs.KindShown(MapPins.KindOf(p))) return false;
            }
            // Service detail pins hide on the large map when zoomed out.
            if (cat == MapCat.Services && mm.m_mode == Minimap.MapMode.Large
                && mm.LargeZoom > ServiceDetailZoom)
            {
                // Only service sprites marked Detail hide when zoomed out past ServiceDetailZoom.
                // Other service pins stay visible at every zoom.
                var si = InfoOf(p.m_icon);
                if (si != null && si.Detail) return false;
            }
            return true;
        }
        /// <summary>
        /// Compared with Minimap.LargeZoom. Values above it count as zoomed out for hiding service
        /// detail pins.
        /// </summary>
        public const float ServiceDetailZoom = 0.3f;

        // Pins taken out of the list for one UpdatePins pass.
        private static readonly List<Minimap.PinData> Stash = new List<Minimap.PinData>();
        /// <summary>
        /// The number of pins held back in the last UpdatePins pass. It is reset to 0 at the start
        /// of every pass, even when filtering is off.
        /// </summary>
        public static int Hidden { get; private set; }

        /// <summary>
        /// Forget tags whose pin the game dropped, so the table stays bounded.
        /// Throttled to every 30 seconds.
        /// </summary>
        public static void Prune(Minimap mm)
        {
            // Uses unscaled time so the 30 s throttle still runs while the game's time scale is
            // changed.
            if (Time.unscaledTime < _nextPrune) return;
            _nextPrune = Time.unscaledTime + 30f;
            var live = Pins(mm);
            if (live == null || Tags.Count == 0) return;
            // Dead keys are collected first because removing from Tags while enumerating its keys
            // would throw. Contains is a linear search of the live list for each tag.
            var dead = new List<Minimap.PinData>();
            foreach (var pd in Tags.Keys) if (!live.Contains(pd)) dead.Add(pd);
            foreach (var pd in dead) Tags.Remove(pd);
        }
        private static float _nextPrune;

        /// <summary>
        /// The prefix runs before the game rebuilds its pin visuals, so pins removed here are not
        /// drawn in this pass.
        /// </summary>
        [HarmonyPatch(typeof(Minimap), "UpdatePins")]
        [HarmonyPrefix]
        private static void UpdatePins_Pre(Minimap __instance)
        {
            Stash.Clear();
            Hidden = 0;
            if (__instance == null || !UI.UiMode.Owns(UI.Feature.MapPinFilter)) return;
            var pins = Pins(__instance);
            if (pins == null) return;
            // The loop walks backwards so RemoveAt does not shift pins that have not been checked
            // yet.
            for (int i = pins.Count - 1; i >= 0; i--)
            {
                var pd = pins[i];
                if (Visible(__instance, pd)) continue;
                Stash.Add(pd);
                pins.RemoveAt(i);
                // Drop the hidden pin's icon and label objects.
                if (pd.m_uiElement != null)
                {
                    // The hidden pin's icon object is destroyed and its reference cleared. The
                    // label object is destroyed as well, so nothing of the pin stays on screen
                    // while it is out of the list.
                    Object.Destroy(pd.m_uiElement.gameObject);
                    pd.m_uiElement = null;
                }
                var go = pd.m_NamePinData != null ? pd.m_NamePinData.PinNameGameObject : null;
                if (go != null) Object.Destroy(go);
            }
            // Stash keeps the pins in reverse list order, and that is the order they are appended
            // back in.
            Hidden = Stash.Count;
        }

        /// <summary>
        /// Harmony runs a finalizer after the original method whether or not it threw, so hidden
        /// pins are always returned to m_pins. Returning __exception passes on any error unchanged.
        /// </summary>
        [HarmonyPatch(typeof(Minimap), "UpdatePins")]
        [HarmonyFinalizer]
        private static Exception UpdatePins_Done(Exception __exception)
        {
            // The pins go back at the end of the list, so a pin that was hidden changes its
            // position in m_pins.
            if (Stash.Count > 0 && _pins != null)
            {
                _pins.AddRange(Stash);
                Stash.Clear();
            }
            // Labels are handled after the re-add and after the game's own pass, so every rule has
            // already been applied.
            HideLabels();
            return __exception;
        }

        /// <summary>
        /// Whether a pin's label is hidden under the current label setting.
        /// </summary>
        public static bool LabelHidden(Minimap.PinData p)
        {
            // Labels stay on when there is no setting, when the mode is Always, or when the filter
            // feature is not owned. Otherwise only Services, Gathering and Yours pins lose their
            // labels, whatever the mode value.
            if (MapPrefs.Labels == null || MapPrefs.Labels.Value == PinLabelMode.Always
                || !UI.UiMode.Owns(UI.Feature.MapPinFilter)) return false;
            switch (Classify(p))
            {
                case MapCat.Services:
                case MapCat.Gathering:
                case MapCat.Yours: return true;
            }
            return false;
        }

        /// <summary>
        /// Label handling in one place, after every rule has applied: hide labels and
        /// scale the rest on the large map.
        /// </summary>
        private static void HideLabels()
        {
            // Labels scale to MapPrefs.NameScale only on the large map and go back to 1 otherwise.
            float target = Minimap.instance != null && Minimap.instance.m_mode == Minimap.MapMode.Large
                ? MapPrefs.NameScale : 1f;
            var pins = _pins;
            if (pins == null) return;
            for (int i = 0; i < pins.Count; i++)
            {
            var pd = pins[i];
            var name = pd.m_NamePinData != null ? pd.m_NamePinData.PinNameGameObject : null;
            if (name == null || !name.activeSelf) continue;
            // Labels already inactive are skipped, so a label hidden here stays hidden until
            // something else turns it back on.
            if (LabelHidden(pd)) { name.SetActive(false); continue; }
            // Only on change, so the transform is not written every frame.
            var t = name.transform;
            // A 0.001 tolerance avoids rewriting the transform because of float noise. Only x is
            // compared, since x and y are always set together.
            if (Mathf.Abs(t.localScale.x - target) > 0.001f)
                t.localScale = new Vector3(target, target, 1f);
            }
        }

        #region click ownership

        /// <summary>
        /// Ctrl+click and Alt+click on the map are ours; unmodified clicks stay vanilla.
        /// </summary>
        [HarmonyPatch(typeof(Minimap), "OnMapLeftClick")]
        [HarmonyPrefix]
        private static bool LeftClick()
        {
            // Returning false from a Harmony prefix skips the game's OnMapLeftClick, so a click
            // with Ctrl or Alt held never reaches the game's own click handling.
            return !MapFilter.ModifierHeld();
        }

        public static bool ModifierHeld()
        {
            return MapClicks.CtrlHeld() || MapClicks.AltHeld();
        }

        #endregion
    }

    /// <summary>
    /// Gather mode: the map marks the tracked profession's resources within a
    /// skill-based radius around the player, rescanned on a timer.
    /// </summary>
    public static class MapGather
    {
        /// <summary>
        /// Keyed by the prefab's stable name hash, which is the same key zdo.GetPrefab() returns in
        /// Tick. Filled by Build.
        /// </summary>
        private static readonly Dictionary<int, Target> Targets = new Dictionary<int, Target>();
        /// <summary>
        /// Cache for HasHide, keyed by prefab name. It holds negative results too.
        /// </summary>
        private static readonly Dictionary<string, bool> Hides = new Dictionary<string, bool>();
        private static bool _built;
        /// <summary>
        /// The scene the table was built for. A different ZNetScene instance triggers a rebuild in
        /// Tick.
        /// </summary>
        private static ZNetScene _builtFor;

        private sealed class Target
        {
            public Professions.GatherProfession Prof;
            public string Label;
        }

        // Pins keyed by the resource's ZDOID.
        private static readonly Dictionary<ZDOID, Minimap.PinData> Pins = new Dictionary<ZDOID, Minimap.PinData>();
        // Ring pins drawn for beasts flagged by the scan.
        private static readonly Dictionary<ZDOID, Minimap.PinData> RingPins = new Dictionary<ZDOID, Minimap.PinData>();
        public const float MinRange = 25f;
        public const float MaxRange = 45f;
        public const int MaxPins = 40;

        /// <summary>
        /// The current scan interval. Tick switches it to 0.5 s while Skinning is tracked.
        /// </summary>
        private static float _every = ScanEvery;
        private static float _next;
        private static FieldInfo _instancesField;

        public const float ScanEvery = 1.5f;
        /// <summary>Skill at which the ring opens at all.</summary>
        public const float UnlockSkill = 60f;

        /// <summary>
        /// Matched as substrings of the lower-cased prefab name in Build.
        /// </summary>
        private static readonly string[] Ores = new string[]
        {
            "rock4_copper", "minerock_copper", "silvervein", "minerock_obsidian",
            "flametal", "mudpile", "minerock_tin", "minerock_iron"
        };
        /// <summary>
        /// Checked before Ores. For example "mudpile_beacon" contains "mudpile" and would otherwise
        /// be listed as a scrap pile.
        /// </summary>
        private static readonly string[] OreSkip = new string[] { "_frac", "mudpile_beacon" };
        private static readonly string[] SpecialTrees = new string[] { "swamptree1", "yggashoot", "oak1", "pinetree_01" };

        /// <summary>
        /// What the ring reaches for one profession, at this character's skill. Skinners
        /// get 10 m more at beast stage 3 and above.
        /// </summary>
        public static float RangeFor(Player p, Professions.GatherProfession g)
        {
            // Returns 0, meaning unavailable, for no player, an unknown profession or skill below
            // UnlockSkill.
            if (p == null || !Professions.Gathering.Knows(p, g)) return 0f;
            var s = Professions.Gathering.Skill(p, g);
            if (s < UnlockSkill) return 0f;
            // Reach grows linearly with skill: UnlockSkill gives 25 m, MaxSkill gives 45 m and
            // halfway between gives 35 m. Skill above the cap is clamped to 45 m.
            float reach = Mathf.Lerp(MinRange, MaxRange,
                Mathf.Clamp01((s - UnlockSkill) / (Professions.ProfessionData.MaxSkill - UnlockSkill)));
            // The 10 m bonus is added after the lerp, so a skinner at stage 3 or above can reach
            // up to 55 m.
            if (g == Professions.GatherProfession.Skinning && MapBeasts.Stage(p) >= 3) reach += 10f;
            return reach;
        }

        /// <summary>The current target's reach, or 0.</summary>
        public static float Range
        {
            get
            {
                var p = Player.m_localPlayer;
                return Current == null ? 0f : RangeFor(p, Current.Value);
            }
        }

        /// <summary>
        /// The learned professions the ring can reach for.
        /// </summary>
        public static List<Professions.GatherProfession> Trackable(Player p)
        {
            var list = new List<Professions.GatherProfession>();
            if (p == null) return list;
            foreach (var g in Professions.Gathering.Learned(p))
                if (RangeFor(p, g) > 0f) list.Add(g);
            return list;
        }

        public static int PinCount { get { return Pins.Count; } }
        public static int RingCount { get { return RingPins.Count; } }
        internal static bool HasPin(ZDOID id) { return Pins.ContainsKey(id); }
        public static int TargetKinds { get { return Targets.Count; } }

        /// <summary>
        /// The tracked profession, or null when the toggle is off or there is no valid
        /// target.
        /// </summary>
        public static Professions.GatherProfession? Current
        {
            get
            {
                var p = Player.m_localPlayer;
                if (p == null || MapPrefs.Track == null || MapPrefs.GatherOn == null
                    || !MapPrefs.GatherOn.Value) return null;
                // Track is stored as text and parsed case-insensitively. Any value that does not
                // parse as a profession means no target.
                if (!Enum.TryParse(MapPrefs.Track.Value, true, out Professions.GatherProfession g)) return null;
                if (RangeFor(p, g) <= 0f) return null;
                return g;
            }
        }

        /// <summary>
        /// Whether the menu should offer the ring at all right now: the checkbox, and
        /// at least one trackable profession.
        /// </summary>
        public static bool CanTrack
        {
            get
            {
                var p = Player.m_localPlayer;
                return p != null && MapPrefs.GatherOn != null && MapPrefs.GatherOn.Value
                    && Trackable(p).Count > 0;
            }
        }

        /// <summary>One profession to the next, then Off.</summary>
        public static string Cycle()
        {
            var p = Player.m_localPlayer;
            if (p == null || MapPrefs.Track == null) return "Off";
            var list = Trackable(p);
            var cur = Current;
            string next = "Off";
            if (list.Count > 0)
            {
                // From no target, the cycle starts at the first trackable profession. It goes
                // through the list in order, and after the last entry it goes to Off.
                if (cur == null) next = list[0].ToString();
                else
                {
                    int i = list.IndexOf(cur.Value);
                    // If the current profession has dropped out of the list (IndexOf −1), the
                    // cycle goes to Off as well.
                    next = i >= 0 && i + 1 < list.Count ? list[i + 1].ToString() : "Off";
                }
            }
            MapPrefs.Track.Value = next;
            // Setting _next to 0 makes the next Tick scan at once instead of waiting out the
            // interval.
            _next = 0f; // re-scan on the next tick
            return next;
        }

        /// <summary>Label for a (possibly null) target: "Off" or its profession name.</summary>
        public static string Label(Professions.GatherProfession? g) { return g == null ? "Off" : g.ToString(); }

        /// <summary>
        /// Ore label from a lower-case prefab name.
        /// </summary>
        private static string OreLabel(string lower)
        {
            // The tests run in this order and the first substring found wins. Anything not
            // matched, such as minerock_iron, falls through to iron.
            if (lower.Contains("copper")) return "Copper deposit";
            if (lower.Contains("silvervein")) return "Silver vein";
            if (lower.Contains("obsidian")) return "Obsidian";
            if (lower.Contains("flametal")) return "Flametal vein";
            if (lower.Contains("mudpile")) return "Scrap pile";
            if (lower.Contains("tin")) return "Tin deposit";
            return "Iron deposit";
        }

        /// <summary>
        /// The item's localized shared name, else the object's name.
        /// </summary>
        private static string ItemName(GameObject item)
        {
            var drop = item != null ? item.GetComponent<ItemDrop>() : null;
            var key = drop != null ? drop.m_itemData.m_shared.m_name : null;
            if (key == null) return item != null ? item.name : "Resource";
            // Without a Localization instance, the raw shared-name key is returned as it is.
            return Localization.instance == null ? key : Localization.instance.Localize(key);
        }

        /// <summary>
        /// Target table from the scene's prefab list, keyed by prefab hash:
        /// pickables, ore rocks and special trees.
        /// </summary>
        private static void Build(ZNetScene scene)
        {
            Targets.Clear();
            foreach (var prefab in scene.m_prefabs)
            {
                if (prefab == null) continue;
                string lower = prefab.name.ToLowerInvariant();
                var pickable = prefab.GetComponent<Pickable>();
                // Pickables are kept only for Herbalism or Other. The continue means a pickable
                // prefab is never also checked as a rock or a tree.
                if (pickable != null)
                {
                    if (pickable.m_itemPrefab != null
                        && Professions.Gathering.IsGatherable(pickable.m_itemPrefab.name, out var g)
                        && (g == Professions.GatherProfession.Herbalism || g == Professions.GatherProfession.Other))
                        Targets[prefab.name.GetStableHashCode()] = new Target
                            { Prof = g, Label = ItemName(pickable.m_itemPrefab) };
                    continue;
                }
                if (prefab.GetComponent<MineRock5>() != null || prefab.GetComponent<MineRock>() != null
                    || prefab.GetComponent<Destructible>() != null)
                {
                    bool skip = false;
                    // Any skip substring excludes the prefab before the ore list is looked at.
                    foreach (string s in OreSkip) if (lower.Contains(s)) { skip = true; break; }
                    // The first ore substring found decides the entry. OreLabel then picks the
                    // label by its own order.
                    if (!skip) foreach (string ore in Ores)
                        if (lower.Contains(ore))
                        {
                            Targets[prefab.name.GetStableHashCode()] = new Target
                                { Prof = Professions.GatherProfession.Mining, Label = OreLabel(lower) };
                            break;
                        }
                    continue;
                }
                if (prefab.GetComponent<TreeBase>() != null)
                {
                    // Trees match by name prefix. The label follows the prefix: swamptree gives
                    // Ancient tree, ygga gives Yggdrasil shoot, pinetree gives Core-wood tree, and
                    // the rest (oak1) give Fine-wood tree.
                    foreach (string s in SpecialTrees)
                        if (lower.StartsWith(s))
                        {
                            Targets[prefab.name.GetStableHashCode()] = new Target
                            {
                                Prof = Professions.GatherProfession.Logging,
                                Label = lower.StartsWith("swamptree") ? "Ancient tree"
                                    : lower.StartsWith("ygga") ? "Yggdrasil shoot"
                                    : lower.StartsWith("pinetree") ? "Core-wood tree" : "Fine-wood tree"
                            };
                            break;
                        }
                }
            }
            // Build clears and rebuilds the whole table, so prefabs added to the scene later show
            // up only after the next rebuild.
            _built = true;
            _builtFor = scene;
        }

        /// <summary>
        /// Whether this character's kind drops a skinning resource; cached by prefab name.
        /// </summary>
        internal static bool HasHide(Character c)
        {
            string key = Utils.GetPrefabName(c.gameObject);
            // Prefab names are the cache key, so clones of one creature share a single lookup of
            // their drop table.
            if (Hides.TryGetValue(key, out var has)) return has;
            var drops = c.GetComponent<CharacterDrop>();
            has = false;
            if (drops != null)
            {
                foreach (var drop in drops.m_drops)
                {
                    if (drop.m_prefab != null
                        && Professions.Gathering.IsGatherable(drop.m_prefab.name, out var g)
                        && g == Professions.GatherProfession.Skinning)
                    {
                        has = true;
                        break;
                    }
                }
            }
            Hides[key] = has;
            return has;
        }

        /// <summary>
        /// One scan hit. D2 is the squared horizontal distance used for sorting. Icon overrides the
        /// profession icon when set, and Ring asks for a ring pin as well. ZDO hits leave both
        /// unset, so rings come only from the beast scan.
        /// </summary>
        internal struct Cand
        {
            public ZDOID Id;
            public Vector3 Pos;
            public string Label;
            public float D2;
            public Sprite Icon;
            public bool Ring;
        }
        private static readonly List<Cand> Found = new List<Cand>();
        private static readonly HashSet<ZDOID> Keep = new HashSet<ZDOID>();
        private static readonly HashSet<ZDOID> KeepRings = new HashSet<ZDOID>();
        private static readonly List<ZDOID> Stale = new List<ZDOID>();
        /// <summary>
        /// Orders candidates from nearest to farthest by squared distance, which sorts the same as
        /// true distance.
        /// </summary>
        private static readonly Comparison<Cand> Nearest = (a, b) => a.D2.CompareTo(b.D2);

        public static void Tick()
        {
            // The throttle uses scaled Time.time, unlike Prune.
            if (Time.time < _next) return;
            _next = Time.time + _every;

            var p = Player.m_localPlayer;
            var mm = Minimap.instance;
            var track = Current;
            if (p == null || mm == null || track == null || ZNetScene.instance == null)
            {
                MapBeasts.Reset();
                Clear(mm);
                return;
            }
            // The new interval applies from the next tick, because _next was already set with the
            // old one.
            _every = track.Value == Professions.GatherProfession.Skinning ? 0.5f : ScanEvery;

            // Any missing state above removes every gather and ring pin and resets the beast scan.
            // Once past that check, the target table is built lazily and again after a scene
            // change.
            if (!_built || _builtFor != ZNetScene.instance) Build(ZNetScene.instance);

            var pos = p.transform.position;
            float range = RangeFor(p, track.Value);
            // Distances are compared squared to avoid a square root. A 40 m reach gives r2 = 1600.
            float r2 = range * range;

            Found.Clear();
            // Skinning scans beasts; everything else scans the loaded ZDOs.
            if (track.Value == Professions.GatherProfession.Skinning)
                MapBeasts.Scan(p, pos, r2, Found);
            else MapBeasts.Reset();

            // The scene's instance table is read through reflection, and only for professions
            // other than Skinning. Skinning therefore never walks the ZDOs.
            if (track.Value != Professions.GatherProfession.Skinning && _instancesField == null) _instancesField = AccessTools.Field(typeof(ZNetScene), "m_instances");
            var instances = track.Value != Professions.GatherProfession.Skinning && _instancesField != null
                ? _instancesField.GetValue(ZNetScene.instance) as Dictionary<ZDO, ZNetView> : null;
            if (instances != null) foreach (var zdo in instances.Keys)
            {
                // Only ZDOs whose prefab hash is in Targets and whose profession is the tracked
                // one are considered.
                if (zdo == null || !Targets.TryGetValue(zdo.GetPrefab(), out var tg) || tg.Prof != track.Value) continue;
                var at = zdo.GetPosition();
                // Distance is measured in the XZ plane, so height differences do not count toward
                // range.
                float d2 = (at.x - pos.x) * (at.x - pos.x) + (at.z - pos.z) * (at.z - pos.z);
                // Resources flagged as picked are skipped, so harvested plants stop showing even
                // while they are still loaded.
                if (d2 > r2 || zdo.GetBool(ZDOVars.s_picked, false)) continue; // harvested
                Found.Add(new Cand { Id = zdo.m_uid, Pos = at, Label = tg.Label, D2 = d2 });
            }

            // Over the cap: keep the nearest.
            if (Found.Count > MaxPins)
            {
                // The list is sorted only when it is over the cap. With 55 hits, the 40 nearest
                // stay and the other 15 are dropped.
                Found.Sort(Nearest);
                Found.RemoveRange(MaxPins, Found.Count - MaxPins);
            }
            Keep.Clear(); KeepRings.Clear();
            var gatherIcon = MapIcons.Gather(track.Value);
            for (int i = 0; i < Found.Count; i++)
            {
                var r = Found[i];
                Keep.Add(r.Id);
                // Existing pins are updated in place by resource ID, so a moving beast's pin
                // follows it without being recreated.
                var icon = r.Icon != null ? r.Icon : gatherIcon;
                if (Pins.TryGetValue(r.Id, out var marker))
                {
                    marker.m_pos = r.Pos; marker.m_icon = icon; marker.m_name = r.Label;
                }
                else
                {
                    // New pins are tagged Gathering so that Classify files them under that
                    // category ahead of any rule based on type or sprite.
                    marker = mm.AddPin(r.Pos, Minimap.PinType.Icon3, r.Label, false, false, 0L, default(Splatform.PlatformUserID));
                    marker.m_icon = icon;
                    MapFilter.Tag(marker, MapCat.Gathering);
                    Pins[r.Id] = marker;
                }
                // Ring pins are tracked apart from the main pins and share the same ZDOID keys, so
                // a beast can have both an icon and an animated ring.
                if (r.Ring)
                {
                    KeepRings.Add(r.Id);
                    if (RingPins.TryGetValue(r.Id, out var ring))
                    {
                        ring.m_pos = r.Pos;
                    }
                    else
                    {
                        ring = mm.AddPin(r.Pos, Minimap.PinType.Icon3, "", false, false, 0L, default(Splatform.PlatformUserID));
                        ring.m_icon = MapIcons.BeastRing();
                        ring.m_animate = true;
                        MapFilter.Tag(ring, MapCat.Gathering);
                        RingPins[r.Id] = ring;
                    }
                }
            }
            // Stale IDs are gathered before removal because Pins cannot be changed while its keys
            // are being enumerated. Their tags in MapFilter are dropped only later, by Prune.
            Stale.Clear();
            foreach (var id in Pins.Keys) if (!Keep.Contains(id)) Stale.Add(id);
            for (int i = 0; i < Stale.Count; i++) { mm.RemovePin(Pins[Stale[i]]); Pins.Remove(Stale[i]); }
            Stale.Clear();
            // Ring pins are pruned against KeepRings on their own, so a beast still in range but
            // no longer flagged loses its ring and keeps its icon.
            foreach (var id in RingPins.Keys) if (!KeepRings.Contains(id)) Stale.Add(id);
            for (int i = 0; i < Stale.Count; i++) { mm.RemovePin(RingPins[Stale[i]]); RingPins.Remove(Stale[i]); }
        }

        private static void Clear(Minimap mm)
        {
            // When both tables are already empty this returns early, which keeps the call cheap on
            // every tick while tracking is off.
            if (Pins.Count == 0 && RingPins.Count == 0) return;
            // With no Minimap, the tables are still emptied without removing any pins.
            if (mm != null) foreach (var p in Pins.Values) mm.RemovePin(p);
            if (mm != null) foreach (var p in RingPins.Values) mm.RemovePin(p);
            Pins.Clear();
            RingPins.Clear();
        }
    }
}
