using System;
using BepInEx.Configuration;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.UI;

namespace ValheimMMO.Map
{
    // The maps' settings: most are each player's own choice for their screen, those bound through
    // ServerConfig are the server's.
    public static class MapPrefs
    {
        // Round, or Valheim's own square frame: off gives back the game's minimap.
        public static ConfigEntry<bool> Round;
        // Your position under the round minimap and the cursor's on the big map.
        public static ConfigEntry<bool> Coords;
        // The round minimap turns with you instead of keeping north up.
        public static ConfigEntry<bool> Rotate;
        // Whether the filter chips along the top of the big map are shown.
        public static ConfigEntry<bool> PanelOpen;
        /// <summary>
        /// Bound through ServerConfig: the server decides whether gathering tracking is available.
        /// </summary>
        public static ConfigEntry<bool> GatherOn;
        /// <summary>
        /// Zone names and highlight on the zoomed-out big map.
        /// </summary>
        public static ConfigEntry<bool> ZoneNav;
        /// <summary>
        /// Bound through ServerConfig. Off limits Skinning to skinnable animals.
        /// </summary>
        public static ConfigEntry<bool> TrackBeasts;
        // The minimap's zoom, remembered between sessions (-1: Valheim's own).
        public static ConfigEntry<float> Zoom;
        /// <summary>
        /// The zoom used inside a camp, kept apart from Zoom (-1: the camp fills the minimap).
        /// </summary>
        public static ConfigEntry<float> CampZoom;
        // Inside a camp the round minimap zooms in by itself so the service icons stand apart, and
        // back out on leaving. Off: the minimap keeps your own zoom everywhere.
        public static ConfigEntry<bool> CampAutoZoom;
        // Inside caves, crypts, dungeons, raids and arenas the round minimap turns into the floor's own
        // rooms, walls and a red arrow, instead of the world far below. Off: Valheim's outside map.
        public static ConfigEntry<bool> Interior;
        // The compass strip at the top of the screen and what it carries: your pins marked to be
        // shown, the party, quest markers and the nearest camp you have found.
        public static ConfigEntry<bool> CompassOn;
        public static ConfigEntry<bool> CompassPins;
        public static ConfigEntry<bool> CompassParty;
        public static ConfigEntry<bool> CompassQuests;
        // The nearest camp you have found, on the compass.
        public static ConfigEntry<bool> CompassCamps;
        /// <summary>
        /// Bind holds it between 0.2 and 1 through its AcceptableValueRange.
        /// </summary>
        public static ConfigEntry<float> CompassOpacity;
        // Server admin: off hides the compass from every player.
        public static ConfigEntry<bool> CompassServer;

        // Whether the maps' camp icons carry their names: none, on hover (the default), or always.
        public static ConfigEntry<PinLabelMode> Labels;
        // How the round minimap draws its terrain. Auto: a mesh, falling back to the mask renderer
        // if the mesh's check fails. Mesh: always. Mask: always.
        public static ConfigEntry<MinimapRenderer> Renderer;
        // The gathering profession shown on the minimap: Off, Mining, Herbalism, Logging or
        // Skinning.
        public static ConfigEntry<string> Track;
        // Whether the big map uses its own layout (info and filter chips, pin toolbar, key hints, zoom
        // panel, scale bar); off gives back Valheim's own controls.
        public static ConfigEntry<bool> Layout;
        // Whether the list of your pins on the big map is open.
        public static ConfigEntry<bool> PinList;

        // Whether the key card in the bottom left of the big map is unfolded; the - / + button on its
        // title folds it to one line.
        public static ConfigEntry<bool> KeysOpen;

        // Which pin type a double-click on the big map places, as a PinKind name so the choice
        // survives a restart.
        public static ConfigEntry<string> PinType;
        // The colour index a new pin starts with (0-9, Theme.PinColors); editing a pin keeps its own.
        public static ConfigEntry<int> PinColor;
        // The pin types hidden on the maps, as a comma list of PinKind names: right-click a type in
        // the pin toolbar to hide or show it, and its pins leave or rejoin every map.
        public static ConfigEntry<string> HiddenPinTypes;
        // Pin icon and name sizes on the big map, in percent.
        public static ConfigEntry<float> PinSize;
        /// <summary>
        /// Bind sets no range; NameScale clamps it to 50-200.
        /// </summary>
        public static ConfigEntry<float> NameSize;

        // The short name on a filter chip ("Services" is the camp and service pins, so the title is
        // "Camps" there).
        public static string ChipName(MapCat c)
        {
            // Only these five get a short name. Every other category uses its full NameOf text.
            switch (c)
            {
                case MapCat.Services: return "Camps";
                case MapCat.Dungeons: return "Dungeons";
                case MapCat.Events: return "Events";
                case MapCat.Allies: return "Party";
                case MapCat.Pvp: return "PvP";
            }
            return NameOf(c);
        }

        /// <summary>
        /// This text also goes into each "Show..." setting's description written by Bind.
        /// </summary>
        public static string NameOf(MapCat c)
        {
            switch (c)
            {
                case MapCat.Quests: return "Quests";
                case MapCat.Services: return "Camps and services";
                case MapCat.Dungeons: return "Dungeons and raids";
                case MapCat.Events: return "World events";
                case MapCat.Allies: return "Party and guild";
                case MapCat.Yours: return "Your things";
                case MapCat.Pvp: return "PvP zones";
                case MapCat.Gathering: return "Gathering";
                case MapCat.Pins: return "Your pins";
                case MapCat.Shared: return "Shared pins";
                case MapCat.Bosses: return "Bosses";
                case MapCat.Deaths: return "Deaths";
            }
            // Unlisted categories get an empty name.
            return "";
        }

        // The chip's own colour on the map, so what a chip turns off is findable by colour as well
        // as by name.
        public static Color ColorOf(MapCat c)
        {
            // Pins and any unlisted category fall through to white.
            switch (c)
            {
                case MapCat.Quests: return new Color(1f, 0.82f, 0.25f);
                case MapCat.Services: return new Color(0.95f, 0.75f, 0.35f);
                case MapCat.Dungeons: return new Color(0.66f, 0.36f, 1f);
                case MapCat.Events: return new Color(1f, 0.5f, 0.3f);
                case MapCat.Allies: return new Color(0.3f, 0.7f, 1f);
                case MapCat.Yours: return new Color(0.65f, 0.45f, 0.25f);
                case MapCat.Pvp: return new Color(0.9f, 0.25f, 0.2f);
                case MapCat.Gathering: return new Color(0.4f, 0.9f, 0.35f);
                case MapCat.Shared: return new Color(0.7f, 0.7f, 0.7f);
                case MapCat.Bosses: return new Color(0.75f, 0.45f, 1f);
                case MapCat.Deaths: return new Color(0.9f, 0.3f, 0.25f);
            }
            return Color.white;
        }

        /// <summary>
        /// Until this runs every entry is null, and each getter below falls back to its default.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            Renderer = config.Bind("Map", "RoundMinimapRenderer", MinimapRenderer.Auto,
                "How the round minimap draws the map. Auto: a mesh, and the mask renderer if the mesh fails a check. " +
                "Mesh: always the mesh. Mask: Valheim's own map image under a round mask");
            Round = config.Bind("Hud", "RoundMinimap", true, "A round minimap with buttons around it, a zone banner and coordinates. Off: Valheim's square minimap");
            Coords = config.Bind("Map", "Coordinates", true, "Your position under the minimap and the cursor's position on the big map");
            Rotate = config.Bind("Map", "RotateMinimap", false, "The round minimap turns with you (what you face is up). Off: north is up");
            // -1 means Valheim's own zoom.
            Zoom = config.Bind("Map", "MinimapZoom", -1f, "The minimap's zoom, remembered between sessions (-1: Valheim's own)");
            CampZoom = config.Bind("Map", "CampZoomLevel", -1f,
                "The minimap's zoom inside a camp, remembered separately from your own (-1: close enough that the camp fills the minimap; zoom by hand in a camp to set your own). Replaces CampZoom");
            CampAutoZoom = config.Bind("Map", "CampAutoZoom", true,
                "The round minimap zooms in by itself when you enter a camp, so the service icons stand apart, and back out when you leave");
            CompassServer = ServerConfig.Bind(config, "Map", "CompassEnabled", true, "Players get the compass strip at the top of the screen");
            CompassOn = config.Bind("Map", "Compass", true,
                "A compass strip at the top of the screen: the direction you face, your pins marked \"Show on the compass\", the waypoint, party members, quest markers and the nearest camp you have found");
            CompassOpacity = config.Bind("Map", "CompassOpacity", 1f, new ConfigDescription("How solid the compass is (0.2 to 1)", new AcceptableValueRange<float>(0.2f, 1f)));
            CompassPins = config.Bind("Map", "CompassPins", true, "Your pins marked \"Show on the compass\" appear on the compass");
            CompassParty = config.Bind("Map", "CompassParty", true, "Party and guild members appear on the compass");
            CompassQuests = config.Bind("Map", "CompassQuests", true, "Quest markers (givers, hand-ins, areas) appear on the compass");
            CompassCamps = config.Bind("Map", "CompassCamps", true, "The nearest camp you have found appears on the compass");
            Interior = ServerConfig.Bind(config, "Map", "InteriorMap", true,
                "Inside caves, crypts, dungeons, raids and battleground arenas the minimap and the big map show the layout of the floor you are on (off: Valheim's map of the ground far below)");
            Labels = config.Bind("Map", "PinLabels", PinLabelMode.Hover,
                "Names under camp service, gathering and your-things pins. None: icons only. Hover: the name shows in the big map's tooltip. Always: Valheim's own labels");
            PanelOpen = config.Bind("Map", "FilterPanel", true,
                "The filter chips along the top of the big map are shown (off: folded away; the title chip opens them again)");
            Layout = config.Bind("Map", "BigMapLayout", true,
                "The big map's own layout: info and filter chips, the pin toolbar, key hints, the zoom panel and the scale bar, in place of Valheim's controls. Off: Valheim's own controls");
            PinList = config.Bind("Map", "PinList", false, "The list of your pins on the big map is open");
            KeysOpen = config.Bind("Map", "KeysCard", true,
                "The key card in the bottom left corner of the big map is unfolded (the - / + button on its title folds it to one line)");
            // Stored as the PinKind name, not the enum, and parsed in SelectedKind.
            PinType = config.Bind("Map", "PinType", PinKind.Generic.ToString(), "The pin type a double-click on the big map places (the pin toolbar on the right): Generic, Home, Portal, Mine, Boss, Danger, Loot, Dungeon, Ship or Quest");
            // No range here; SelectedColor clamps it to the palette.
            PinColor = config.Bind("Map", "PinColor", 0, "The colour a new pin starts with (0-9, the colour dots of the pin dialog)");
            // Empty means no type is hidden.
            HiddenPinTypes = config.Bind("Map", "HiddenPinTypes", "", "Your pin types hidden on the maps (comma list, e.g. Mine,Loot); right-click a type in the pin toolbar to hide or show it");
            // The 50-200 range is only text; PinScale clamps the value.
            PinSize = config.Bind("Map", "PinSize", 100f, "Pin size on the big map in percent (50-200)");
            NameSize = config.Bind("Map", "NameSize", 100f, "Size of the pin names on the big map in percent (50-200)");
            GatherOn = ServerConfig.Bind(config, "Map", "GatheringTracking", true, "Gathering professions can show nearby resources on the minimap");
            ZoneNav = config.Bind("Map", "ZoneNavigation", true, "Zone names on the big map: zoomed out, each explored zone is named and lit up under the mouse");
            Track = config.Bind("Map", "Track", "Off", "The gathering type shown on the minimap: Off, Mining, Herbalism, Logging or Skinning");
            TrackBeasts = ServerConfig.Bind(config, "Map", "TrackBeasts", true,
                "Track Beasts: Skinning skill 40 shows every wild creature in range on the map, skill 70 adds bosses and some range. Off: Skinning tracks skinnable animals only");
            // One "Show<enum name>" entry per category, e.g. "ShowServices". Renaming a MapCat
            // member orphans the saved choice.
            foreach (var c in Filterable)
            {
                // Indexed by the enum value, so every filterable MapCat must be below 16.
                Show[(int)c] = config.Bind("Map", "Show" + c, true, "Show " + NameOf(c).ToLowerInvariant() + " on the minimap and the big map");
            }
        }

        // The per-category switches: the client's own choice of which pin kinds its maps carry.
        private static readonly ConfigEntry<bool>[] Show = new ConfigEntry<bool>[16];

        // The categories the player can hide; quests always show.
        public static readonly MapCat[] Filterable =
        {
            MapCat.Services, MapCat.Dungeons, MapCat.Events,
            MapCat.Allies, MapCat.Yours, MapCat.Pvp, MapCat.Gathering, MapCat.Pins, MapCat.Shared, MapCat.Bosses, MapCat.Deaths
        };

        /// <summary>
        /// Before Bind, or for a category without a switch, the answer is shown.
        /// </summary>
        public static bool Shown(MapCat c)
        {
            if (c == MapCat.Quests) return true;
            var e = Show[(int)c];
            return e == null || e.Value;
        }

        // A chip's own click, so the choice is written where the config lives.
        public static void SetShown(MapCat c, bool on)
        {
            // Out of range for a MapCat of 16 or above.
            var e = Show[(int)c];
            // Does nothing before Bind or when unchanged, so MapFilter is not told of non-changes.
            if (e == null || e.Value == on) return;
            e.Value = on;
            // Lets the maps re-apply the filters at once.
            MapFilter.Changed();
        }

        // Whether the layout replaces the map chrome: needs the setting and the feature (the master
        // switch on the Features page also turns it off).
        public static bool LayoutOn => UiMode.Owns(Feature.MapFilterPanel) && (Layout == null || Layout.Value);

        /// <summary>
        /// Before Bind the chips count as open.
        /// </summary>
        public static bool FiltersOpen => PanelOpen == null || PanelOpen.Value;

        // Pin icon scale, clamped so a bad type-in cannot blow pins across the whole map.
        public static float PinScale => PinSize != null ? Mathf.Clamp(PinSize.Value, 50f, 200f) / 100f : 1f;

        // Pin name scale, clamped the same way.
        public static float NameScale => NameSize != null ? Mathf.Clamp(NameSize.Value, 50f, 200f) / 100f : 1f;

        // The pin type the pin toolbar has selected, read from config so the choice survives a restart
        // and an unknown name (a config edited by hand) falls back to Generic rather than throwing.
        // Cached on the config text: no per-frame Enum.IsDefined / Enum.Parse.
        static string _kindParsed;
        /// <summary>
        /// The kind parsed from _kindParsed.
        /// </summary>
        static PinKind _kind;

        public static PinKind SelectedKind
        {
            get
            {
                string now = PinType == null ? null : PinType.Value;
                // Before Bind, both strings are null, so this returns default(PinKind), the member
                // with value 0, without parsing.
                if (now == _kindParsed) return _kind;
                _kindParsed = now;
                // The name match is case-sensitive and numbers are not names: "generic" or "3"
                // both give Generic.
                _kind = now != null && Enum.IsDefined(typeof(PinKind), now)
                    ? (PinKind)Enum.Parse(typeof(PinKind), now)
                    : PinKind.Generic;
                return _kind;
            }
            // The next read sees new text and reparses.
            set { if (PinType != null) PinType.Value = value.ToString(); }
        }

        // The selected colour, clamped to the toolbar's palette, so a mistyped value cannot reach past
        // the swatch row.
        public static int SelectedColor => PinColor == null ? 0 : Mathf.Clamp(PinColor.Value, 0, Theme.PinColors.Length - 1);

        // Which pin types are hidden, parsed from HiddenPinTypes and reparsed only when the text changes.
        static readonly bool[] KindHidden = new bool[16];
        /// <summary>
        /// Starts null, and raw is never null, so the first call always parses.
        /// </summary>
        static string _kindsParsed;

        // The hidden-type list in, parsed once on change; names outside the PinKind enum are ignored
        // rather than thrown over.
        public static bool KindShown(PinKind k)
        {
            string raw = HiddenPinTypes == null ? "" : HiddenPinTypes.Value ?? "";
            if (raw != _kindsParsed)
            {
                _kindsParsed = raw;
                // Cleared first so that types removed from the text show again.
                for (int i = 0; i < KindHidden.Length; i++) KindHidden[i] = false;
                // Trim lets "Mine, Loot" work. An empty text splits into one empty part, which
                // matches no name.
                foreach (string part in raw.Split(','))
                {
                    // Unknown or wrongly cased names are skipped, not thrown over.
                    if (Enum.IsDefined(typeof(PinKind), part.Trim()))
                        KindHidden[(int)(PinKind)Enum.Parse(typeof(PinKind), part.Trim())] = true;
                }
            }
            // k must be below 16, the size of KindHidden.
            return !KindHidden[(int)k];
        }

        // Hides or shows a pin type and writes the hidden list back to the config.
        public static void SetKindShown(PinKind k, bool on)
        {
            // Calling KindShown first brings KindHidden up to date with the current text before it
            // is edited.
            if (HiddenPinTypes == null || KindShown(k) == on) return;
            KindHidden[(int)k] = !on;
            var sb = new System.Text.StringBuilder();
            // Rebuilt in PinKinds.All order, so the stored text holds only valid names in that
            // order.
            foreach (PinKind x in PinKinds.All)
            {
                if (!KindHidden[(int)x]) continue;
                if (sb.Length > 0) sb.Append(',');
                sb.Append(x);
            }
            HiddenPinTypes.Value = sb.ToString();
            // Marks the written text as parsed, so the next KindShown does not parse it again.
            _kindsParsed = HiddenPinTypes.Value;
            // Lets every map drop or restore the pins of this type.
            MapFilter.Changed();
        }

        // On the shared Feature switch, so the master toggle turns this off too.
        public static bool RoundOn => UiMode.Owns(Feature.RoundMinimap) && (Round == null || Round.Value);

        /// <summary>
        /// Before Bind the interior map counts as on.
        /// </summary>
        public static bool InteriorOn => Interior == null || Interior.Value;

        /// <summary>
        /// Before Bind zone navigation counts as on.
        /// </summary>
        public static bool ZoneNavOn => ZoneNav == null || ZoneNav.Value;

        // On the shared Feature switch, like the round minimap.
        public static bool CoordsOn => UiMode.Owns(Feature.Coordinates) && (Coords == null || Coords.Value);
    }
}
