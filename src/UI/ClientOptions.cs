/*
 * Builds one list of Option records, each pairing a group, label and tip with delegates that read
 * and write a live client setting, and caches it until the SeneaL install state changes. Plain
 * bool config entries go through Entry; settings stored as numbers, enums or behind other classes'
 * methods go through Of, with their own translation to and from on/off. Find, Signature and State
 * all read through All, so any of them builds the list on first use. Signature writes one
 * character per option in insertion order, so its positions move when the SeneaL option appears or
 * the filterable categories change.
 */
using System.Collections.Generic;
using System.Linq;

namespace ValheimMMO.UI
{
    // One catalogue of every client-side on/off setting, so an options window can list them all.
    // Values are the mods' own config entries read here; the toggles write back to the same ConfigEntry.
    public static class ClientOptions
    {
        /// <summary>
        /// Holds no value of its own; the current state is always fetched through Get, so it
        /// reflects changes made anywhere else, such as in the config file.
        /// </summary>
        public sealed class Option
        {
            /// <summary>
            /// Key matched by Find without regard to case; where two ids matched, Find would return
            /// the earlier one in the list.
            /// </summary>
            public string Id;
            /// <summary>
            /// Heading the option is listed under; the list uses "Map and minimap", "Interface",
            /// "Chat" and "Privacy", added in that order.
            /// </summary>
            public string Group;
            public string Label;
            /// <summary>
            /// Longer help text; several tips name the config key that allows values the toggle
            /// cannot set.
            /// </summary>
            public string Tip;
            /// <summary>
            /// Called on every Signature, State or caller read, never cached.
            /// </summary>
            public System.Func<bool> Get;
            /// <summary>
            /// Translates the bool into whatever the underlying setting stores, for example an
            /// opacity or a field of view.
            /// </summary>
            public System.Action<bool> Set;
        }
        /// <summary>
        /// The cached list and the SenealInstalled value it was built under; the flag starts false,
        /// and the list starts null, so the first read always builds.
        /// </summary>
        static List<Option> _all; static bool _allWithSeneal;

        // Wrap a config entry.
        static Option Entry(string id, string group, string label, string tip, BepInEx.Configuration.ConfigEntry<bool> e)
            => new Option { Id=id, Group=group, Label=label, Tip=tip,
                            Get = () => e == null || e.Value,                       // a missing entry reads as on
                            Set = v => { if (e != null) e.Value = v; } };

        /// <summary>
        /// Stores the delegates exactly as given, without the null handling Entry adds, so each
        /// getter and setter passed in checks its own config entry.
        /// </summary>
        static Option Of(string id, string group, string label, string tip, System.Func<bool> get, System.Action<bool> set)
            => new Option { Id=id, Group=group, Label=label, Tip=tip, Get=get, Set=set };

        /// <summary>
        /// Rebuilds are rare, but each one makes a fresh list, so a list a caller kept from before
        /// stays as it was.
        /// </summary>
        public static IList<Option> All
        {
            get
            {
                // Reused only while the install state matches: built with SeneaL absent, then read
                // with it present, the list is rebuilt so the SeneaL option appears.
                if (_all != null && _allWithSeneal == UI.UiMode.SenealInstalled) return _all;
                // Recorded before building because the SeneaL check further down reads this field
                // rather than asking UiMode again.
                _allWithSeneal = UI.UiMode.SenealInstalled;
                _all = new List<Option>();

                // Map and minimap
                _all.Add(Entry("RoundMinimap", "Map and minimap", "Round minimap",
                    "A round minimap with buttons around it, a zone banner and coordinates. Off: Valheim's square minimap.",
                    Map.MapPrefs.Round));
                // Named as turning the round minimap; it is a separate entry from RoundMinimap and
                // can be on while that one is off.
                _all.Add(Entry("RotateMinimap", "Map and minimap", "Minimap turns with you",
                    "The round minimap turns with you, so what you face is up. Off: north is up.",
                    Map.MapPrefs.Rotate));
                _all.Add(Entry("Coordinates", "Map and minimap", "Coordinates",
                    "Your position under the minimap and the cursor's position on the big map.",
                    Map.MapPrefs.Coords));
                // Wraps a field of MapOverlayClient directly rather than a MapPrefs entry.
                _all.Add(Entry("MapAllies", "Map and minimap", "Party and guild on the map",
                    "Party and guild members on the minimap and the big map.",
                    Map.MapOverlayClient._allies));
                _all.Add(Entry("MapOwned", "Map and minimap", "Your things on the map",
                    "Your own wards, portals, ships and carts on the minimap and the big map.",
                    Map.MapOverlayClient._owned));
                _all.Add(Entry("CampAutoZoom", "Map and minimap", "Zoom in at camps",
                    "The round minimap zooms in by itself when you enter a camp, so the service icons stand apart, and back out when you leave.",
                    Map.MapPrefs.CampAutoZoom));
                _all.Add(Entry("Compass", "Map and minimap", "Compass",
                    "A compass strip at the top of the screen with the direction you face and the things to steer by.",
                    Map.MapPrefs.CompassOn));
                // Any opacity under 0.9 reads as on, so a custom 0.7 from the config shows as
                // faint; toggling writes exactly 0.5 or 1 and replaces that custom value. With no
                // opacity entry it reads off, unlike Entry-based options, which read on.
                _all.Add(Of("CompassFaint", "Map and minimap", "Faint compass",
                    "Draw the compass at half strength. ([Map] CompassOpacity in the config file sets any value.)",
                    () => Map.MapPrefs.CompassOpacity != null && Map.MapPrefs.CompassOpacity.Value < 0.9f,
                    v => { if (Map.MapPrefs.CompassOpacity != null) Map.MapPrefs.CompassOpacity.Value = v ? 0.5f : 1f; }));
                // CompassPins, CompassParty and CompassCamps each toggle one kind of compass
                // marker, separately from the Compass entry.
                _all.Add(Entry("CompassPins", "Map and minimap", "Compass: your pins",
                    "Your pins marked \"Show on the compass\" appear on the compass.",
                    Map.MapPrefs.CompassPins));
                _all.Add(Entry("CompassParty", "Map and minimap", "Compass: party and guild",
                    "Party and guild members appear on the compass.",
                    Map.MapPrefs.CompassParty));
                _all.Add(Entry("CompassCamps", "Map and minimap", "Compass: nearest camp",
                    "The nearest camp you have found appears on the compass.",
                    Map.MapPrefs.CompassCamps));
                // Only Always counts as on, so Hover and None both read off; switching off writes
                // Hover, never None. MapFilter.Changed is called only after a write succeeds, and
                // a missing entry reads off and ignores writes.
                _all.Add(Of("PinLabels", "Map and minimap", "Always show pin names",
                    "Names under camp service, gathering and your-things pins. Off: icons only, the name shows when you hover on the big map. ([Map] PinLabels in the config file also has None.)",
                    () => Map.MapPrefs.Labels != null && Map.MapPrefs.Labels.Value == Map.PinLabelMode.Always,
                    v => { if (Map.MapPrefs.Labels != null) { Map.MapPrefs.Labels.Value = v ? Map.PinLabelMode.Always : Map.PinLabelMode.Hover; Map.MapFilter.Changed(); } }));
                _all.Add(Entry("BigMapLayout", "Map and minimap", "Big map layout",
                    "The big map's own layout: info and filter chips, the pin toolbar, key hints, the zoom panel and the scale bar. Off: Valheim's own map controls.",
                    Map.MapPrefs.Layout));
                // Stored as whether the chip panel is open, so folding the panel on the map
                // changes what this option reads.
                _all.Add(Entry("FilterPanel", "Map and minimap", "Map filter chips",
                    "The filter chips along the top of the big map. Off: folded away (click the World map chip to show them).",
                    Map.MapPrefs.PanelOpen));
                _all.Add(Entry("PinList", "Map and minimap", "Pin list open",
                    "The list of your pins on the big map's left side.",
                    Map.MapPrefs.PinList));
                _all.Add(Entry("ZoneNavigation", "Map and minimap", "Zone names on the big map",
                    "Zoomed out, the big map names each zone you have explored and lights it up under the mouse.",
                    Map.MapPrefs.ZoneNav));
                // Wraps a DeathPins entry, not a MapPrefs one, though it sits in the map group.
                _all.Add(Entry("AutoRemoveDeathPins", "Map and minimap", "Clear death markers on recovery",
                    "Remove a death marker from the map when you recover your tombstone there.",
                    Map.DeathPins.AutoRemove));
                // Adds one option per filterable category, after the fixed map options and before
                // the Interface group, so their positions depend on how many categories MapPrefs
                // lists.
                foreach (var c in Map.MapPrefs.Filterable)
                {
                    // The getter and setter capture this copy, so each option reads and writes its
                    // own category.
                    var cat = c;
                    // Id is "Show" plus the category's string form, so Find("showX") reaches it
                    // without regard to case; reads and writes go through MapPrefs.Shown and
                    // SetShown instead of a config entry.
                    _all.Add(Of("Show" + c, "Map and minimap", "Show: " + Map.MapPrefs.NameOf(c).ToLowerInvariant(),
                        "Show " + Map.MapPrefs.NameOf(c).ToLowerInvariant() + " on the minimap and the big map.",
                        () => Map.MapPrefs.Shown(cat), v => Map.MapPrefs.SetShown(cat, v)));
                }

                // Interface
                _all.Add(Entry("NewGameMenu", "Interface", "New game menu",
                    "The ValheimMMO Esc menu: big text entries over a dimmed world. Off: Valheim's own menu.",
                    GameMenu.Cfg));
                // The Interface options are all Entry wrappers except the SeneaL choice, the
                // field-of-view toggle and the chest dock.
                _all.Add(Entry("SortButton", "Interface", "Sort button on the bags",
                    "A Sort button above the bags: merges stacks, then orders by type, rarity, item level and name.",
                    QuickWins.BagSort.ShowButtonCfg));
                _all.Add(Entry("CraftingFilter", "Interface", "Crafting window search",
                    "A search box and an Available only toggle along the top of the crafting window's recipe list. Steps aside when the SeneaL UI mode is on.",
                    Professions.CraftingFilter.Cfg));
                _all.Add(Entry("FurnaceWindow", "Interface", "Furnace window",
                    "Left Shift + use on a smelter, furnace, kiln or other processing station opens a window with an on/off toggle per material you have found, Add allowed and Take output.",
                    QuickWins.FurnaceWindow.Cfg));
                // Present only when SeneaL was installed at build time; on reads whether the
                // chosen mode is SeneaL, and writing picks SeneaL or MMO through SetChosen.
                if (_allWithSeneal)
                    _all.Add(Of("UseSenealUi", "Interface", "Use SeneaL UI where it overlaps",
                        "Minimap, map filters, game menu, nameplates, bag layout and crafting extras come from SeneaL UI instead of ValheimMMO ([UI] Mode). Action bar, unit frames, quests, loot and the other windows stay ValheimMMO's. Applies after a restart.",
                        () => UI.UiMode.Chosen == UI.UiMode.Kind.SeneaL, v => UI.UiMode.SetChosen(v ? UI.UiMode.Kind.SeneaL : UI.UiMode.Kind.MMO)));
                _all.Add(Entry("InventoryMouse", "Interface", "Inventory mouse tweaks",
                    "Right-click puts one item down, Shift + right-click takes half a stack, double-click gathers matching items into the stack you hold, Ctrl + drag moves items to the open chest.",
                    InventoryExt.InventoryMouse.On));
                _all.Add(Entry("ChestPeek", "Interface", "Show chest contents on hover",
                    "Hovering a chest you could open lists what is in it.",
                    InventoryExt.ChestPeek.On));
                // A field of view of 85 or more reads as on, so 88 from the config shows as wide;
                // toggling writes exactly 90 or 80. With no FOV entry it reads off.
                _all.Add(Of("FirstPersonWide", "Interface", "Wide first-person view",
                    "A wider field of view in first person (90 instead of 80). [FirstPerson] FieldOfView in the config file sets any value; the key is under Keybinds.",
                    () => QuickWins.FirstPerson.Fov != null && QuickWins.FirstPerson.Fov.Value >= 85f,
                    v => { if (QuickWins.FirstPerson.Fov != null) QuickWins.FirstPerson.Fov.Value = v ? 90f : 80f; }));
                _all.Add(Entry("MuteInBackground", "Interface", "Mute in the background",
                    "No sound while the game window is not in front.",
                    QuickWins.ClientQol.MuteInBackground));
                _all.Add(Entry("SkipTutorials", "Interface", "Skip tutorial pop-ups",
                    "Hugin's raven does not come with tutorial tips.",
                    QuickWins.ClientQol.SkipTutorials));
                _all.Add(Entry("NoArrivalShout", "Interface", "No \"I have arrived!\" shout",
                    "Joining the world does not shout \"I have arrived!\" to everyone.",
                    QuickWins.ClientQol.NoArrivalShout));
                _all.Add(Entry("NoCreatureDust", "Interface", "No creature dust",
                    "No dust puff when a dead creature's body disappears. The body goes at the same time and the loot is the same.",
                    QuickWins.ClientQol.NoCreatureDust));
                // Wraps the entry FishingGame exposes as UseConfig.
                _all.Add(Entry("FishingGame", "Interface", "Fishing bar game",
                    "Play a hooked fish on a bar: hold Block to raise the green bar and keep the fish inside it. Off: Valheim's own reeling.",
                    Professions.FishingGame.UseConfig));
                // Shares the Entry rule that a null entry reads on and ignores writes.
                _all.Add(Entry("SlotLocks", "Interface", "Slot locks",
                    "Shift+Alt+click an item in your bags to lock it: sort, quick stack, sell junk, put/take similar, place/take all and trades leave it alone.",
                    QuickWins.SlotLocks.Cfg));
                _all.Add(Entry("HoverTimers", "Interface", "Timers on plants and beehives",
                    "Look at a plant or beehive to see the time left in its hover text.",
                    QuickWins.HoverInfo.TimersCfg));
                _all.Add(Entry("ChestSimilarButtons", "Interface", "Put/Take similar in chests",
                    "Two buttons under Place stacks and Take all in the chest window: Put similar moves bag items whose type is in the chest, Take similar takes chest items whose type you carry.",
                    QuickWins.ChestSimilar.Cfg));
                _all.Add(Entry("NpcsAlive", "Interface", "Lively camp NPCs",
                    "Camp NPCs wave, emote, look at you and walk a little near their post. Off: they stand still.",
                    Npcs.NpcLife.Alive));
                _all.Add(Entry("SeasonalVisuals", "Interface", "Seasonal visuals",
                    "Seasonal colours on grass, bushes and trees, and light snow in winter in the Meadows and the Black Forest. Looks only; changes nothing in play.",
                    Events.Seasons.Visuals));
                // Written with Of but behaves like Entry: a missing ChestDock entry reads as on
                // and writes are dropped.
                _all.Add(Of("ChestDock", "Interface", "Chest beside the bags",
                    "A chest, cart, ship hold or pack opens docked beside the bags as one window, with its buttons in the header. Off: it opens in the upper left. Needs the bag layout.",
                    () => ChestDock.Cfg == null || ChestDock.Cfg.Value,
                    v => { if (ChestDock.Cfg != null) ChestDock.Cfg.Value = v; }));
                // Wraps AwayCard.Cfg like any other Entry option.
                _all.Add(Entry("AwayCard", "Interface", "While you were away card",
                    "After a long break, one card at login lists what happened: letters waiting, sales, rested experience, guild news and updates. (Only when the realm has it switched on.)",
                    AwayCard.Cfg));
                _all.Add(Entry("FirstSteps", "Interface", "First steps and tips",
                    "The First steps tracker and cards that walk a new character through the camp, and the one-time tip cards for later (first death, level sync, rested XP...). Off hides them all; the Adventure Guide's How it works tab keeps every card.",
                    Onboarding.FirstSteps.Cfg));
                _all.Add(Entry("NewBadges", "Interface", "New badges",
                    "A small badge on food you have never eaten, build pieces you have never placed and recipes you have never crafted.",
                    Progression.NewBadges.Cfg));

                // Chat
                _all.Add(Entry("Timestamps", "Chat", "Chat timestamps",
                    "Show the time before every chat line.",
                    UI.ChatWindow._timestamps));
                // Reads on when no Discord link view is loaded or ChatName gives null; writing
                // goes through DiscordLinkClient.Set with the "chatname" key instead of a config
                // entry.
                _all.Add(Of("DiscordNameInChat", "Chat", "Show my Discord name in chat",
                    "Your linked Discord name stands after your character's name in chat, in Discord's color: Name(Discord): text. Needs a linked Discord account (website, Account page). Never shown for GM characters or in streamer mode. Kept with your account.",
                    () => Social.DiscordLinkClient.View?.ChatName ?? true,
                    v => Social.DiscordLinkClient.Set("chatname", v)));

                // Privacy
                _all.Add(Of("SendErrorReports", "Privacy", "Send error reports",
                    "When the game hits an error in ValheimMMO, send the error text, the game and mod versions and your system type to the developers. No account, no names, no positions.",
                    () => Server.ClientErrors.SendOn, Server.ClientErrors.SetSend));

                // The Privacy option is always the last one added, so it takes the final character
                // of Signature.
                return _all;
            }
        }

        /// <summary>
        /// Builds the list if needed; returns null when no id matches.
        /// </summary>
        public static Option Find(string id) => All.FirstOrDefault(o => string.Equals(o.Id, id, System.StringComparison.OrdinalIgnoreCase));

        // The current on/off values as a string.
        public static string Signature() => string.Concat(All.Select(o => o.Get() ? "1" : "0").ToArray());

        // The current state as a list.
        public static object State() => All.Select(o => new  { id = o.Id, group = o.Group, label = o.Label, on = o.Get() }).ToList();
    }
}
