/*
 * Keeps extra details for the player's own map pins (a kind, a colour, a note and a compass flag)
 * and shows them as the pin's icon, while the pin's vanilla type is set from the kind. The details
 * live in two maps. ByKey is keyed by rounded x,z plus name and saved to the local player's custom
 * data as tab-separated lines. OfPin caches the same Meta objects by live PinData. EnsureLoaded
 * must run before either map is read, and it reloads everything when the local player changes.
 * Create, Edit and Remember write both maps and save at once, while Harmony patches on Minimap
 * drop stale entries, route double- and right-clicks to the pin UI, and hold back map input while
 * that UI has the pointer or keys.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Splatform;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimMMO.Map
{
    /// <summary>
    /// Pin meaning lives on the pin; an icon is what the same pin shows as.
    /// Readers of type, sliders and sorting keep seeing what they always saw.
    /// </summary>
    [HarmonyPatch]
    public static class MapPins
    {
        /// <summary>
        /// Details of one pin. Stored is true only for details read from the blob or written by
        /// Remember. A Meta built from the vanilla type alone has Stored false, so IconOf leaves
        /// its icon alone, and it is never in ByKey, so Save never writes it.
        /// </summary>
        public sealed class Meta
        {
            public PinKind Kind;
            public int Color;
            public bool Compass;
            public bool Stored;
            public string Note = "";
        }

        /// <summary>
        /// Saved details keyed by KeyOf, so a pin finds its entry after a reload only if its
        /// rounded position and exact name are unchanged; a later blob line with the same key
        /// overwrites an earlier one.
        /// </summary>
        static readonly Dictionary<string, Meta> ByKey = new Dictionary<string, Meta>();
        /// <summary>
        /// Cache from live pin objects to their Meta, holding the same instance as ByKey for stored
        /// pins. Entries go stale when vanilla rebuilds its pins, hence the clears in Cleared,
        /// Removed and Tick.
        /// </summary>
        static readonly Dictionary<Minimap.PinData, Meta> OfPin = new Dictionary<Minimap.PinData, Meta>();
        /// <summary>
        /// Owner ID to player name, filled only by SharedBy.
        /// </summary>
        static readonly Dictionary<long, string> Names = new Dictionary<long, string>();
        /// <summary>
        /// The local player whose data ByKey holds; any other reference, including null, triggers a
        /// reload.
        /// </summary>
        static Player _loadedFor;
        /// <summary>
        /// Unscaled time before which an unforced Tick does nothing.
        /// </summary>
        static float _nextSync;
        static int _lastCount = -1;

        // Player custom data key holding the stored pin details.
        public const string Key = "ValheimMMO.MapPins";
        /// <summary>Long enough for a tower quest, short enough to stay a journal note.</summary>
        public const int MaxNote = 160;
        /// <summary>Longest pin name kept.</summary>
        public const int MaxName = 40;
        /// <summary>Keeps the saved custom data within bounds.</summary>
        public const int MaxStored = 1000;
        /// <summary>
        /// Running count of icons Tick has actually replaced.
        /// </summary>
        public static int Synced;

        /// <summary>
        /// Reference to Minimap's private selected pin type, read by PlaceKind and DoubleClick and
        /// written by SelectVanilla.
        /// </summary>
        static readonly AccessTools.FieldRef<Minimap, Minimap.PinType> SelectedType =
            AccessTools.FieldRefAccess<Minimap, Minimap.PinType>("m_selectedType");

        /// <summary>
        /// Only saved pins of the five Icon types count; ping, boss, death and other types never
        /// get stored details.
        /// </summary>
        public static bool IsUser(Minimap.PinData p)
        {
            return p != null && p.m_save &&
                   (p.m_type == Minimap.PinType.Icon0 || p.m_type == Minimap.PinType.Icon1 ||
                    p.m_type == Minimap.PinType.Icon2 || p.m_type == Minimap.PinType.Icon3 ||
                    p.m_type == Minimap.PinType.Icon4);
        }

        /// <summary>
        /// Shared means another owner's ID is set; Edit resets it to 0.
        /// </summary>
        public static bool IsShared(Minimap.PinData p) => IsUser(p) && p.m_ownerID != 0;

        static string KeyOf(Vector3 pos, string name)
        {
            // Height is ignored and x and z round to whole metres, e.g. (12.6, 30, -3.4) named
            // Cave gives "13,-3", a tab, then "Cave"; the tab makes this key the first two fields
            // of a saved line.
            return Mathf.RoundToInt(pos.x) + "," + Mathf.RoundToInt(pos.z) + "\t" + name;
        }

        /// <summary>
        /// No tabs or line breaks inside the blob, and no longer than <paramref name="max"/>.
        /// </summary>
        static string Clean(string s, int max)
        {
            // Null and empty both come back as an empty string.
            if (string.IsNullOrEmpty(s))
            {
                return "";
            }

            // Tabs and line breaks are the blob's field and line separators, so they become
            // spaces. Truncation follows trimming, e.g. a 200-character note keeps its first 160.
            s = s.Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ').Trim();
            return s.Length <= max ? s : s.Substring(0, max);
        }

        /// <summary>
        /// Names also lose $, &lt; and &gt;; the 40-character cut happens before these one-for-one
        /// replacements, so the length still holds.
        /// </summary>
        public static string CleanName(string s) => Clean(s, MaxName)
            .Replace('$', ' ').Replace('<', ' ').Replace('>', ' ');

        static void EnsureLoaded()
        {
            var p = Player.m_localPlayer;
            if (p == _loadedFor)
            {
                return;
            }

            _loadedFor = p;
            // Both maps are dropped together so no Meta cached for the previous player survives.
            ByKey.Clear();
            OfPin.Clear();
            _lastCount = -1;
            string blob;
            // No player, no key or an empty blob leaves the maps empty but still marks this player
            // loaded, so the check isn't repeated on every call.
            if (p == null || !p.m_customData.TryGetValue(Key, out blob) || string.IsNullOrEmpty(blob))
            {
                return;
            }

            // Each line holds key position, name, kind, colour, compass and note. The tab inside
            // the key splits it into f[0] and f[1], which are rejoined below into ByKey's key.
            foreach (var line in blob.Split('\n'))
            {
                var f = line.Split('\t');
                // Lines with fewer than six fields are skipped; fields past the sixth are ignored.
                if (f.Length < 6)
                {
                    continue;
                }

                var m = new Meta
                {
                    Stored = true, Note = f[5] ?? "",
                    Compass = f[4] == "1",
                };
                // Kind is saved by its enum name, so only an exact name match parses; any other
                // text falls back to Other.
                m.Kind = Enum.IsDefined(typeof(PinKind), f[2])
                    ? (PinKind)Enum.Parse(typeof(PinKind), f[2]) : PinKind.Other;
                // An unparsable colour leaves 0, which ClampColor then brings into range.
                int.TryParse(f[3], out m.Color);
                m.Color = PinKinds.ClampColor(m.Color);
                ByKey[f[0] + "\t" + f[1]] = m;
            }
        }

        static void Save()
        {
            var p = Player.m_localPlayer;
            if (p == null)
            {
                return;
            }

            // Capacity is only an estimate of about one name length per entry.
            var sb = new System.Text.StringBuilder(ByKey.Count * MaxName);
            var n = 0;
            foreach (var kv in ByKey)
            {
                // Only the first MaxStored entries in dictionary order are written; the rest stay
                // in ByKey this session but are gone after the next load.
                if (++n > MaxStored)
                {
                    break;
                }

                if (sb.Length > 0)
                {
                    sb.Append('\n');
                }

                sb.Append(kv.Key).Append('\t')
                    .Append(kv.Value.Kind).Append('\t')
                    .Append(kv.Value.Color).Append('\t')
                    .Append(kv.Value.Compass ? '1' : '0').Append('\t')
                    .Append(kv.Value.Note);
            }

            // With nothing to write, the key is removed rather than left holding an empty string.
            if (sb.Length == 0)
            {
                p.m_customData.Remove(Key);
            }
            else
            {
                p.m_customData[Key] = sb.ToString();
            }
        }

        /// <summary>
        /// Returns the cached Meta, else the stored one found by key, else a fresh unstored one
        /// typed from the vanilla pin. Every result is cached, so renaming or moving the pin
        /// doesn't change its Meta until the cache is cleared.
        /// </summary>
        public static Meta MetaOf(Minimap.PinData p)
        {
            if (p == null)
            {
                return null;
            }

            EnsureLoaded();
            Meta m;
            if (OfPin.TryGetValue(p, out m))
            {
                return m;
            }

            if (!ByKey.TryGetValue(KeyOf(p.m_pos, p.m_name), out m))
            {
                m = new Meta { Kind = PinKinds.FromVanilla(p.m_type) };
            }

            OfPin[p] = m;
            return m;
        }

        /// <summary>
        /// Unlike MetaOf, this neither loads nor fills the cache, so an uncached pin reads as its
        /// vanilla type even if stored details exist.
        /// </summary>
        public static PinKind KindOf(Minimap.PinData p)
        {
            Meta m;
            return OfPin.TryGetValue(p, out m) ? m.Kind : PinKinds.FromVanilla(p.m_type);
        }

        public static Sprite IconOf(Minimap.PinData p)
        {
            // Null for unstored pins, so Tick leaves their vanilla icon in place.
            var m = MetaOf(p);
            // Vanilla pins keep what they always had on the map.
            return m == null || !m.Stored ? null : PinKinds.Sprite(m.Kind, m.Color);
        }

        /// <summary>
        /// Every half second, or when forced, puts the stored icon on each user pin that
        /// doesn't show it yet.
        /// </summary>
        public static void Tick(bool force = false)
        {
            if (!force && Time.unscaledTime < _nextSync)
            {
                return;
            }

            // The next slot is set before the null checks, so a pass with no map or player still
            // waits half a second.
            _nextSync = Time.unscaledTime + 0.5f;
            var pins = MapFilter.Pins(Minimap.instance);
            if (pins == null || Player.m_localPlayer == null)
            {
                return;
            }

            EnsureLoaded();
            var users = 0;
            for (var i = 0; i < pins.Count; i++)
            {
                var p = pins[i];
                if (!IsUser(p))
                {
                    continue;
                }

                users++;
                var icon = IconOf(p);
                // Pins with no stored icon or already showing it are skipped, so Synced counts
                // only real swaps.
                if (icon == null || p.m_icon == icon)
                {
                    continue;
                }

                p.m_icon = icon;
                // Without a drawn UI image, m_icon alone carries the sprite until the pin is
                // drawn.
                if (p.m_iconElement != null)
                {
                    p.m_iconElement.sprite = icon;
                }

                Synced++;
            }

            // OfPin also gathers non-user pins through MetaOf and pins dropped without the Removed
            // patch. Past 64 spare entries, e.g. 75 cached for 10 user pins, it is cleared and
            // rebuilt lazily from ByKey.
            if (OfPin.Count > users + 64)
            {
                OfPin.Clear();
            }
        }

        public static Minimap.PinData Create(Vector3 pos, string name, PinKind kind, int color, string note,
            bool compass)
        {
            var mm = Minimap.instance;
            if (mm == null)
            {
                return null;
            }

            EnsureLoaded();
            // Height is zeroed, as pins here are handled on the flat map plane.
            pos.y = 0;
            name = CleanName(name);
            // Added as a saved, unchecked pin with owner 0, so it never reads as shared.
            var pin = mm.AddPin(pos, PinKinds.Vanilla(kind), name, true, false, 0L, new PlatformUserID());
            Remember(pin, kind, color, note, compass);
            MapFilter.Changed();
            // Forcing the sweep applies icons at once instead of within half a second.
            Tick(true);
            return pin;
        }

        /// <summary>
        /// Editing a pin you shared makes it yours.
        /// </summary>
        public static void Edit(Minimap.PinData p, string name, PinKind kind, int color, string note, bool compass)
        {
            if (Minimap.instance == null || p == null)
            {
                return;
            }

            EnsureLoaded();
            // The old key must go before Rename changes m_name; otherwise the old entry would be
            // saved beside the new one.
            ByKey.Remove(KeyOf(p.m_pos, p.m_name));
            name = CleanName(name);
            if (name != p.m_name)
            {
                Rename(p, name);
            }

            p.m_type = PinKinds.Vanilla(kind);
            p.m_ownerID = 0;
            Remember(p, kind, color, note, compass);
            MapFilter.Changed();
            Tick(true);
        }

        static void Remember(Minimap.PinData p, PinKind kind, int color, string note, bool compass)
        {
            // Each call builds a new Meta rather than updating the old one and puts the same
            // object in both maps.
            var m = new Meta
            {
                Kind = kind, Color = PinKinds.ClampColor(color), Note = Clean(note, MaxNote),
                Compass = compass,
                Stored = true,
            };
            ByKey[KeyOf(p.m_pos, p.m_name)] = m;
            OfPin[p] = m;
            // The icon is set here directly, so the pin shows its kind even before the next Tick.
            p.m_icon = PinKinds.Sprite(kind, m.Color);
            if (p.m_iconElement != null)
            {
                p.m_iconElement.sprite = p.m_icon;
            }

            // Every create and edit rewrites the whole blob.
            Save();
        }

        static void Rename(Minimap.PinData p, string name)
        {
            p.m_name = name;
            var named = p.m_NamePinData?.PinNameGameObject;
            // An empty name removes the label object and its name data entirely.
            if (string.IsNullOrEmpty(name))
            {
                if (named != null)
                {
                    UnityEngine.Object.Destroy(named);
                }

                p.m_NamePinData = null;
                return;
            }

            // A new PinNameData is built from the pin, which already carries the new name; an
            // existing one only gets its text replaced.
            if (p.m_NamePinData == null)
            {
                p.m_NamePinData = new Minimap.PinNameData(p);
            }
            else if (p.m_NamePinData.PinNameText != null)
            {
                p.m_NamePinData.PinNameText.text = name;
            }
        }

        public static void Delete(Minimap.PinData p)
        {
            if (p == null || Minimap.instance == null)
            {
                return;
            }

            // RemovePin runs the Removed postfix below, which drops stored details and saves.
            Minimap.instance.RemovePin(p);
            MapFilter.Changed();
        }

        // Vanilla drops every pin at once; the handles cached here are stale after that.
        [HarmonyPatch(typeof(Minimap), nameof(Minimap.ClearPins))]
        [HarmonyPostfix]
        static void Cleared()
        {
            // ByKey is kept, so rebuilt pins with the same rounded position and name find their
            // details again through MetaOf.
            OfPin.Clear();
            _lastCount = -1;
        }

        [HarmonyPatch(typeof(Minimap), nameof(Minimap.RemovePin), typeof(Minimap.PinData))]
        [HarmonyPostfix]
        static void Removed(Minimap.PinData pin)
        {
            // Non-user pins never have stored entries.
            if (pin == null || !IsUser(pin))
            {
                return;
            }

            EnsureLoaded();
            OfPin.Remove(pin);
            // Saves only when an entry existed under the pin's current position and name.
            if (ByKey.Remove(KeyOf(pin.m_pos, pin.m_name)))
            {
                Save();
            }
        }

        public static string SharedBy(Minimap.PinData p)
        {
            if (p == null || p.m_ownerID == 0)
            {
                return null;
            }

            string n;
            if (!Names.TryGetValue(p.m_ownerID, out n))
            {
                // Only players the game currently knows are searched; the first matching player ID
                // wins.
                foreach (var other in Player.GetAllPlayers())
                {
                    if (other != null && other.GetPlayerID() == p.m_ownerID)
                    {
                        n = other.GetPlayerName();
                        break;
                    }
                }

                // Cached only on a hit: a sharer who walks off mid-session would
                // otherwise read "another player" for the rest of it.
                if (n != null)
                {
                    Names[p.m_ownerID] = n;
                }
            }

            return "Shared by " + (n ?? "another player");
        }

        /// <summary>
        /// User pins flagged for the compass.
        /// </summary>
        public static void CompassPins(List<Minimap.PinData> into)
        {
            // The list is emptied first, so it ends empty when there is no map.
            into.Clear();
            var pins = MapFilter.Pins(Minimap.instance);
            if (pins == null)
            {
                return;
            }

            for (var i = 0; i < pins.Count; i++)
            {
                var p = pins[i];
                if (!IsUser(p))
                {
                    continue;
                }

                // MetaOf loads details if needed and caches each pin it sees.
                var m = MetaOf(p);
                if (m != null && m.Compass)
                {
                    into.Add(p);
                }
            }
        }

        /// <summary>
        /// The closest user pin within reach, optionally only among those shown on the map.
        /// </summary>
        public static Minimap.PinData Near(Vector3 world, float reach, bool mustBeShown)
        {
            var pins = MapFilter.Pins(Minimap.instance);
            if (pins == null)
            {
                return null;
            }

            Minimap.PinData best = null;
            // Only strictly closer pins win, so a pin exactly at reach is missed and the first of
            // equally close pins is kept; e.g. reach 20 with pins at 12 and 5 returns the one at
            // 5.
            var dist = reach;
            for (var i = 0; i < pins.Count; i++)
            {
                var p = pins[i];
                // The shown test applies only when mustBeShown is set, since && binds tighter than
                // ||; pins without a UI element or with an inactive one are then skipped.
                if (!IsUser(p) || mustBeShown && (p.m_uiElement == null || !p.m_uiElement.gameObject.activeInHierarchy))
                {
                    continue;
                }

                var d = Utils.DistanceXZ(p.m_pos, world);
                if (d < dist)
                {
                    best = p;
                    dist = d;
                }
            }

            return best;
        }

        /// <summary>
        /// With the layout on, the kind comes from preferences; otherwise it is derived from
        /// vanilla's selected pin type.
        /// </summary>
        public static PinKind PlaceKind(Minimap mm) =>
            MapPrefs.LayoutOn ? MapPrefs.SelectedKind : PinKinds.FromVanilla(SelectedType(mm));

        public static void SelectVanilla(Minimap mm, PinKind k)
        {
            if (mm != null)
            {
                SelectedType(mm) = PinKinds.Vanilla(k);
            }
        }

        /// <summary>
        /// True only for mouse play, with no touch or exclusive gamepad, while the UI mode owns the
        /// map filter panel.
        /// </summary>
        static bool MouseMap() => !ZInput.IsTouchActive() && !ZInput.IsExclusiveGamepadActive() &&
                                  UI.UiMode.Owns(UI.Feature.MapFilterPanel);

        // Returning false skips vanilla's own double-click pin placement.
        [HarmonyPatch(typeof(Minimap), nameof(Minimap.OnMapDblClick))]
        [HarmonyPrefix]
        static bool DoubleClick(Minimap __instance)
        {
            // A held modifier suppresses vanilla placement without opening the pin UI.
            if (MapFilter.ModifierHeld())
            {
                return false;
            }

            if (!MouseMap())
            {
                return true;
            }

            var t = SelectedType(__instance);
            // Without the layout, ping, boss and death selections keep vanilla's double-click.
            if (!MapPrefs.LayoutOn && (t == Minimap.PinType.Ping || t == Minimap.PinType.Boss ||
                                       t == Minimap.PinType.Death))
            {
                return true;
            }

            Vector3 world;
            float scale;
            // If the pointer can't be mapped to a world point, vanilla handles the click.
            if (!MapBig.PointerWorld(__instance, out world, out scale))
            {
                return true;
            }

            // The new-pin UI gets both the world point and the screen pointer position.
            MapPinUi.OpenNew(world, ZInput.pointerPosition);
            return false;
        }

        // Instead of removing a pin, open the menu for the shown user pin within twenty pixels.
        [HarmonyPatch(typeof(Minimap), nameof(Minimap.RemovePinUnderPointer))]
        [HarmonyPrefix]
        static bool RightClick(Minimap __instance)
        {
            Vector3 world;
            float scale;
            if (!MouseMap() || !MapBig.PointerWorld(__instance, out world, out scale))
            {
                return true;
            }

            // The search radius is 20 times the scale PointerWorld reports, and only pins
            // currently shown count.
            var p = Near(world, 20f * scale, true);
            if (p == null)
            {
                // With no pin in reach, vanilla's removal runs as usual.
                return true;
            }

            MapPinUi.OpenMenu(p, ZInput.pointerPosition);
            return false;
        }

        // Report text input while our own fields capture keys on the large map.

        [HarmonyPatch(typeof(Minimap), nameof(Minimap.InTextInput))]
        [HarmonyPostfix]
        static void InText(ref bool __result)
        {
            // Only turns false into true, while the large map is open and the pin UI captures
            // keys; a true from vanilla is never changed.
            if (!__result && Minimap.instance != null && Minimap.instance.m_mode == Minimap.MapMode.Large &&
                MapPinUi.Captures)
            {
                __result = true;
            }
        }

        [HarmonyPatch(typeof(Minimap), nameof(Minimap.UpdateMap))]
        [HarmonyPrefix]
        static void MapInput(ref bool takeInput)
        {
            // While the pointer is over this mod's map UI, vanilla's map update runs with
            // takeInput false.
            if (takeInput && MapBig.PointerOverOurs())
            {
                takeInput = false;
            }
        }

        public static object Describe(Minimap.PinData p, Vector3 from)
        {
            // Builds an anonymous record: x and z rounded to one decimal, distance to whole metres
            // on the XZ plane, icon as its texture name or null.
            var m = MetaOf(p);
            return new
            {
                name = p.m_name,
                x = Math.Round(p.m_pos.x, 1),
                z = Math.Round(p.m_pos.z, 1),
                type = p.m_type.ToString(),
                kind = m.Kind.ToString(),
                color = m.Color,
                colorName = PinKinds.ColorName(m.Color),
                note = m.Note,
                compass = m.Compass,
                stored = m.Stored,
                shared = IsShared(p),
                sharedBy = SharedBy(p),
                @checked = p.m_checked,
                distance = Math.Round(Utils.DistanceXZ(p.m_pos, from)),
                icon = p.m_icon != null && p.m_icon.texture != null ? p.m_icon.texture.name : null,
                mine = PinKinds.IsOurs(p.m_icon),
                visible = MapFilter.Visible(Minimap.instance, p),
            };
        }

        public static string StoreText()
        {
            string blob;
            // Reads the saved blob directly, so it reflects the last Save and omits entries beyond
            // MaxStored.
            return Player.m_localPlayer != null && Player.m_localPlayer.m_customData.TryGetValue(Key, out blob)
                ? blob
                : "";
        }

        public static int StoredCount
        {
            get
            {
                // Counts everything in ByKey, which can exceed MaxStored until the next reload.
                EnsureLoaded();
                return ByKey.Count;
            }
        }
    }
}
