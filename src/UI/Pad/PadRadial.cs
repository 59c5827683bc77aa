/*
 * Replaces the hotbar group of the game's controller radial menu with wheel groups built from the
 * mod's action bars, windows, targets and tour, and provides controller rebinding, button capture
 * and a window for placing something on a bar slot. A Harmony prefix on
 * ValheimRadialConfig.AddHotbarGroup appends one group element per Group, and each Group calls its
 * Items delegate only when the wheel opens it, so entries reflect the bars at that moment.
 * PadRemap keeps one config entry per rebindable action and lays a gamepad path over ZInput's
 * first binding for it. PadCapture, polled by Tick after Begin, yields paths in the same
 * "<Gamepad>/..." form that PadRemap stores, joined with "+" for two buttons, which GlyphOfPath
 * splits again. PadSlotPicker writes a raw value to slot index bar * 10 + slot.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;
using Valheim.UI;
using ValheimMMO.Classes;
using ValheimMMO.WowHud;

namespace ValheimMMO.UI.Pad
{
    /// <summary>
    /// The radial menu with our groups instead of Valheim's hotbar group,
    /// while our HUD is on: one group per enabled bar, the windows, the
    /// targets and, during the first steps, the tour.
    ///
    /// A radial group is an object (IRadialConfig) whose InitRadialConfig
    /// fills the wheel with element objects. The groups are built in code,
    /// because their contents are taken from our bars; the elements are
    /// copies of Valheim's own emote wheel entry. The elements are read each
    /// time the group opens.
    /// </summary>
    [HarmonyPatch]
    public static class PadRadial
    {
        /// <summary>
        /// Both setters are found by reflection; if either lookup fails it is null, and Element
        /// then leaves that text as the copied template had it.
        /// </summary>
        private static readonly MethodInfo SetName = AccessTools.PropertySetter(typeof(RadialMenuElement), "Name");
        private static readonly MethodInfo SetDescription = AccessTools.PropertySetter(typeof(RadialMenuElement), "Description");

        /// <summary>
        /// One SlotLook is shared by BarIcon, Bar and Abilities. Each ActionBar.PadLook call
        /// refills it, so its fields describe only the slot last looked up and must be copied out
        /// before the next call.
        /// </summary>
        private static readonly ActionBar.SlotLook Look = new ActionBar.SlotLook();

        /// <summary>
        /// An entry in one of our wheels: its name, description, icon and
        /// what choosing it does.
        /// </summary>
        public sealed class Item
        {
            public string Name;
            public string Description;
            public Sprite Icon;
            /// <summary>
            /// Returns whether choosing the entry worked; Element treats a null Use as false.
            /// </summary>
            public Func<bool> Use;

            public Item(string name, string description, Sprite icon, Func<bool> use)
            {
                Name = name;
                Description = description;
                Icon = icon;
                Use = use;
            }
        }

        /// <summary>
        /// Copies the game's emote wheel element and makes it show this item; null names and
        /// descriptions become empty strings.
        /// </summary>
        private static RadialMenuElement Element(Item it)
        {
            RadialMenuElement e = UnityEngine.Object.Instantiate(RadialData.SO.EmoteElement);
            SetName?.Invoke(e, new object[] { it.Name ?? "" });
            SetDescription?.Invoke(e, new object[] { it.Description ?? "" });
            Func<bool> use = it.Use;
            // Use is read into a local first, so assigning it.Use afterwards does not change what
            // an already built element does.
            e.Interact = delegate { return use != null && use(); };
            // The wheel closes after every choice, whether Use returned true or false.
            e.CloseOnInteract = delegate { return true; };
            // An item without a sprite hides the icon object instead of showing an empty image.
            if (e.Icon != null)
            {
                e.Icon.gameObject.SetActive(it.Icon != null);
                e.Icon.sprite = it.Icon;
            }
            return e;
        }

        /// <summary>
        /// A wheel group is an IRadialConfig: Valheim reads its name, its
        /// icon and, when the wheel opens, the elements to put in it.
        /// </summary>
        public class Group : ScriptableObject, IRadialConfig
        {
            public string GroupName;
            public Sprite GroupIcon;
            public Func<List<Item>> Items;

            public string LocalizedName { get { return GroupName; } }
            public Sprite Sprite { get { return GroupIcon; } }

            public void InitRadialConfig(RadialBase radial)
            {
                List<RadialMenuElement> elements = new List<RadialMenuElement>();
                // Items is invoked each time the group opens, so the list is rebuilt from the
                // current bars, cooldowns and tour state; a null Items counts as an empty list.
                foreach (Item it in Items != null ? Items() : new List<Item>())
                {
                    elements.Add(Element(it));
                }
                // An empty group still gets one inert "Nothing here" entry whose Use returns
                // false, so ConstructRadial is not handed an empty list from here.
                if (elements.Count == 0)
                {
                    elements.Add(Element(new Item("Nothing here", "", null, delegate { return false; })));
                }
                radial.ConstructRadial(elements);
            }
        }

        private static Group Make(string name, Sprite icon, Func<List<Item>> items)
        {
            // Groups are ScriptableObjects, so they come from CreateInstance rather than a
            // constructor; Prefix and GroupFor make fresh ones on every call.
            Group g = ScriptableObject.CreateInstance<Group>();
            g.GroupName = name;
            g.GroupIcon = icon;
            g.Items = items;
            return g;
        }

        private static MethodBase TargetMethod()
        {
            // Harmony calls TargetMethod to find the method to patch; with null parameter types
            // the method is matched by its name, AddHotbarGroup, alone.
            return AccessTools.Method(typeof(ValheimRadialConfig), "AddHotbarGroup",
                null, null);
        }

        private static bool Prepare()
        {
            // When AddHotbarGroup is not found, Prepare returns false and Harmony skips this patch
            // class instead of failing to patch.
            return TargetMethod() != null;
        }

        /// <summary>
        /// Returning false skips the game's AddHotbarGroup, so these groups take the hotbar group's
        /// place; returning true lets the game's version run. That happens while the vanilla HUD
        /// hider is off and when building the groups throws.
        /// </summary>
        private static bool Prefix(ValheimRadialConfig __instance, RadialBase radial,
            List<RadialMenuElement> elements)
        {
            if (!WowHud.VanillaHudHider.Enabled)
            {
                return true;
            }
            try
            {
                List<Group> groups = new List<Group>();
                // Bars are indices 0 to 3 and are shown as "Bar 1" to "Bar 4"; a disabled bar gets
                // no group.
                for (int bar = 0; bar < 4; bar++)
                {
                    if (!ActionBar.BarEnabled(bar))
                    {
                        continue;
                    }
                    // The loop variable is shared by every iteration, so b keeps this iteration's
                    // bar for the delegate, which runs only when the group opens.
                    int b = bar;
                    groups.Add(Make("Bar " + (bar + 1), BarIcon(bar), delegate { return Bar(b); }));
                }
                groups.Add(Make("Windows", Icons.Get("map/pin_note"), Windows));
                groups.Add(Make("Targets", Icons.Get("map/ui_target"), Targets));
                if (Onboarding.FirstSteps.Active)
                {
                    groups.Add(Make("First steps", Icons.Get("map/pin_note"), Guide));
                }
                // Each group is wrapped in a copy of the game's group element, initialised with
                // the group, the calling config and the wheel, then appended to the caller's
                // elements list.
                foreach (Group g in groups)
                {
                    GroupElement el = UnityEngine.Object.Instantiate(RadialData.SO.GroupElement);
                    el.Init(g, __instance, radial);
                    elements.Add(el);
                }
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Controller: radial groups failed, Valheim's hotbar group instead: " + e.Message);
                return true;
            }
        }

        /// <summary>
        /// One of the groups as an IRadialConfig, by its name, or null for
        /// a name that is none of them.
        /// </summary>
        public static IRadialConfig GroupFor(string name)
        {
            // Names must match the ones Prefix gives exactly; "First steps" is built here even
            // when the tour is not active.
            if (name == "Windows")
            {
                return Make("Windows", Icons.Get("map/pin_note"), Windows);
            }
            if (name == "Targets")
            {
                return Make("Targets", Icons.Get("map/ui_target"), Targets);
            }
            if (name == "First steps")
            {
                return Make("First steps", Icons.Get("map/pin_note"), Guide);
            }
            int bar;
            // "Bar 3" parses to 3 and builds bar index 2; "Bar 0", "Bar 5" or "Bar x" fall through
            // to null. Any bar from 1 to 4 is built, whether enabled or not.
            if (name != null && name.StartsWith("Bar ") && int.TryParse(name.Substring(4), out bar)
                && bar >= 1 && bar <= 4)
            {
                // The delegate captures the parsed bar and reads the bar's slots only when the
                // group opens.
                return Make(name, BarIcon(bar - 1), delegate { return Bar(bar - 1); });
            }
            return null;
        }

        /// <summary>A bar's group's icon: the first assignment's, or none.</summary>
        private static Sprite BarIcon(int bar)
        {
            // Bar n covers slot indices n*10 to n*10+9, so bar index 2 scans 20 to 29 and returns
            // the icon of the first filled slot that has one.
            for (int i = bar * 10; i < (bar + 1) * 10; i++)
            {
                if (ActionBar.PadLook(i, Look) && Look.Filled && Look.Icon != null)
                {
                    return Look.Icon;
                }
            }
            return null;
        }

        /// <summary>
        /// A bar's ten assignments. An empty slot is an element too, said so.
        /// </summary>
        public static List<Item> Bar(int bar)
        {
            List<Item> items = new List<Item>();
            for (int s = 0; s < 10; s++)
            {
                // Bar index 0, slot 4 is index 3; bar index 2, slot 1 is index 20.
                int index = bar * 10 + s;
                ActionBar.PadLook(index, Look);
                // Empty slots stay in the list, so the wheel always holds ten entries in slot
                // order.
                if (!Look.Filled)
                {
                    items.Add(new Item("Slot " + (s + 1) + ": empty",
                        "Put something here in the Spellbook", null, delegate { return false; }));
                    continue;
                }
                // Only bar 1's descriptions name a key, taken from ActionBar.Bar1KeyText; the
                // other bars get none.
                string key = bar == 0 ? " (" + ActionBar.Bar1KeyText(s) + ")" : "";
                // The name, description and icon are copied from Look now, and only index is kept
                // for later. With a cooldown the description reads "Bar 2, slot 5, ready in "
                // followed by the cooldown text; choosing the entry calls PadActivate(index).
                items.Add(new Item(Pretty(Look.Id),
                    "Bar " + (bar + 1) + ", slot " + (s + 1) + key +
                    (string.IsNullOrEmpty(Look.Cooldown) ? "" : ", ready in " + Look.Cooldown),
                    Look.Icon, delegate { return ActionBar.PadActivate(index); }));
            }
            return items;
        }

        /// <summary>Every assignment on an enabled bar.</summary>
        public static List<Item> Abilities()
        {
            List<Item> items = new List<Item>();
            // Scans all 40 slots, four bars of ten, and skips any slot PadLook cannot describe,
            // that is empty, or whose bar is off. Index 27 is shown as "Bar 3, slot 8" (27 / 10 +
            // 1, 27 % 10 + 1), and a cooldown is added in parentheses.
            for (int i = 0; i < 40; i++)
            {
                if (!ActionBar.PadLook(i, Look) || !Look.Filled || !Look.BarOn)
                {
                    continue;
                }
                int index = i;
                string where = "Bar " + (i / 10 + 1) + ", slot " + (i % 10 + 1);
                items.Add(new Item(Pretty(Look.Id),
                    where + (string.IsNullOrEmpty(Look.Cooldown) ? "" : " (ready in " + Look.Cooldown + ")"),
                    Look.Icon, delegate { return ActionBar.PadActivate(index); }));
            }
            return items;
        }

        /// <summary>A Valheim item's name, or the id when there is no prefab.</summary>
        private static string Pretty(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return "";
            }
            // The id is looked up as an item prefab; without ObjectDB, a prefab or an ItemDrop the
            // id itself is shown, and a null or empty id gives "".
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(id) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            return drop != null ? Localization.instance.Localize(drop.m_itemData.m_shared.m_name) : id;
        }

        /// <summary>
        /// The windows Valheim's wheel has no entry for on a controller.
        /// </summary>
        public static List<Item> Windows()
        {
            // Every entry opens its panel and returns true. The icon helpers may return null,
            // which Element shows as no icon, and the list is rebuilt each time the group opens.
            return new List<Item>
            {
                new Item("Character", "Your gear, stats and reputation", ClassIcon(),
                    delegate { CharacterMenu.Open(); return true; }),
                new Item("Spellbook", "Your class's abilities", FirstAbility(),
                    delegate { SpellbookPanel.Open(); return true; }),
                new Item("Mastery", "Mastery trees", ClassNode(),
                    delegate { MasteryPanel.Open(); return true; }),
                new Item("Party", "Your party", PlayerPin(),
                    delegate { PartyPanel.Open(); return true; }),
                new Item("Guild", "Your guild", Piece("piece_banner01"),
                    delegate { GuildPanel.Open(); return true; }),
                new Item("Friends", "Friends and who is online", Icons.Get("map/waypoint"),
                    delegate { FriendsPanel.Open(); return true; }),
                new Item("Adventure guide", "Zones, dungeons, bosses and quests", Icons.Get("map/btn_bigmap"),
                    delegate { AdventureGuidePanel.Open(); return true; }),
                new Item("Calendar", "Festivals and events", UiKit.ItemIcon("Torch"),
                    delegate { CalendarPanel.Open(); return true; }),
                new Item("Achievements", "Your achievements", UiKit.ItemIcon("TrophyEikthyr"),
                    delegate { AchievementsPanel.Open(); return true; }),
                new Item("Battlegrounds", "Queue for a battleground", UiKit.ItemIcon("SwordIron"),
                    delegate { BattlegroundPanel.Open(false); return true; }),
                new Item("Controller buttons", "Change any controller button", Icons.Get("map/btn_filter"),
                    delegate { PadBindingsPanel.Open(); return true; })
            };
        }

        /// <summary>
        /// The guided first steps' wheel: the card for what you are being
        /// asked to do, and how to move on without doing it.
        /// </summary>
        public static List<Item> Guide()
        {
            List<Item> items = new List<Item>
            {
                new Item("Details", "This step's card: what to do and how it works",
                    Icons.Get("map/pin_note"), delegate { GuidanceHud.ShowDetails(); return true; })
            };
            // "Got it" is offered only once the current step reports Read; with no current step
            // the null-conditional yields false. Its result is whatever GuidanceHud.GotIt returns,
            // unlike the other entries, which return true.
            if (Onboarding.FirstSteps.Current?.Read ?? false)
            {
                items.Add(new Item("Got it", "On to the next step",
                    Icons.Get("map/waypoint"), delegate { return GuidanceHud.GotIt(); }));
            }
            items.Add(new Item("Skip this step", "It stays skipped and the tour goes on",
                Icons.Get("map/btn_filter"), delegate { Onboarding.FirstSteps.SkipCurrent(); return true; }));
            items.Add(new Item("Hide the tour", "For this character (/tour on brings it back)",
                Icons.Get("map/btn_destroy"), delegate { Onboarding.FirstSteps.Dismiss(); return true; }));
            return items;
        }

        /// <summary>
        /// Who things apply to: yourself, the next enemy or friendly, a
        /// party member, or no one.
        /// </summary>
        public static List<Item> Targets()
        {
            // The TargetTracker calls return an error string, or null on success; Say shows the
            // error and turns it into the entry's bool.
            List<Item> items = new List<Item>
            {
                new Item("Yourself", "Target yourself", ClassIcon(),
                    delegate { return Say(WowHud.TargetTracker.TargetSelf()); }),
                new Item("Next enemy", "The next enemy in front of you", Icons.Get("map/pin_danger"),
                    delegate { return Say(WowHud.TargetTracker.CycleEnemy()); }),
                new Item("Next friendly", "The next friendly player or party member", Icons.Get("map/waypoint"),
                    delegate { return Say(WowHud.TargetTracker.CycleFriendly()); })
            };
            // Five party entries, 1 to 5, are always listed whether or not those members exist; n
            // is copied so that each delegate targets its own number.
            for (int i = 1; i <= 5; i++)
            {
                int n = i;
                items.Add(new Item("Party member " + n, "", PlayerPin(),
                    delegate { return Say(WowHud.TargetTracker.TargetParty(n)); }));
            }
            items.Add(new Item("Clear target", "", Icons.Get("map/btn_destroy"), delegate
            {
                WowHud.TargetTracker.Clear();
                return true;
            }));
            return items;
        }

        private static Sprite ClassIcon()
        {
            return ValheimMMO.Classes.Icons.Class(ValheimMMO.Classes.ClassRegistry.Of(Player.m_localPlayer));
        }

        private static Sprite ClassNode()
        {
            Classes.ClassDef def = Classes.ClassRegistry.Of(Player.m_localPlayer);
            // Prefers the class's "node/<Id>" icon and falls back to its class icon; with no class
            // it returns null.
            return def != null ? Icons.Get("node/" + def.Id) ?? Icons.Class(def) : null;
        }

        private static Sprite FirstAbility()
        {
            Classes.ClassDef def = Classes.ClassRegistry.Of(Player.m_localPlayer);
            // The class's first ability stands for the spellbook; the result is null without a
            // class or without any abilities.
            return def != null && def.Abilities.Count > 0 ? Icons.Ability(def, def.Abilities[0]) : null;
        }

        /// <summary>The local player's own map pin, which is what a party member's is too.</summary>
        private static Sprite PlayerPin()
        {
            // Without a minimap there is no icon; otherwise the first icon entry whose pin type is
            // Player is returned.
            if (Minimap.instance == null)
            {
                return null;
            }
            foreach (Minimap.SpriteData data in Minimap.instance.m_icons)
            {
                if (data.m_name == Minimap.PinType.Player)
                {
                    return data.m_icon;
                }
            }
            return null;
        }

        /// <summary>A building piece's own icon, for a guild menu entry.</summary>
        private static Sprite Piece(string prefab)
        {
            // Reads the icon from the named prefab's Piece component; the result is null when
            // ZNetScene, the prefab or the component is missing.
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            Piece piece = go != null ? go.GetComponent<Piece>() : null;
            return piece != null ? piece.m_icon : null;
        }

        private static bool Say(string error)
        {
            // A null error means success: nothing is shown and true is returned. Otherwise the
            // text goes to the top-left message area if there is a local player, and false is
            // returned.
            if (error != null)
            {
                Player p = Player.m_localPlayer;
                if (p != null)
                {
                    p.Message(MessageHud.MessageType.TopLeft, error);
                }
            }
            return error == null;
        }
    }

    /// <summary>
    /// Controller buttons moved to other buttons: each action is a config
    /// entry holding an input path that overrides Valheim's binding, or
    /// empty for Valheim's own.
    /// </summary>
    public static class PadRemap
    {
        /// <summary>
        /// Name is the ZInput button name used for lookup and as the config key, Label is the text
        /// shown in the config description, and Group is a heading under which the array lists the
        /// actions.
        /// </summary>
        public sealed class Action
        {
            public readonly string Name;
            public readonly string Label;
            public readonly string Group;

            public Action(string name, string label, string group)
            {
                Name = name;
                Label = label;
                Group = group;
            }
        }

        // The actions that can be moved, by group.
        public static readonly Action[] Actions = new[]
        {
            new Action("JoyJump", "Jump", "Moving and fighting"),
            new Action("JoyDodge", "Dodge (with LT held)", "Moving and fighting"),
            new Action("JoyRun", "Run (tap: toggle)", "Moving and fighting"),
            new Action("JoyCrouch", "Crouch / sneak", "Moving and fighting"),
            new Action("JoyAttack", "Attack", "Moving and fighting"),
            new Action("JoySecondaryAttack", "Secondary attack", "Moving and fighting"),
            new Action("JoyBlock", "Block (also the alt modifier)", "Moving and fighting"),
            new Action("JoyUse", "Use / interact", "Moving and fighting"),
            new Action("JoyGP", "Forsaken power", "Moving and fighting"),
            new Action("JoyInventory", "Inventory", "Menus"),
            new Action("JoyRadial", "Radial menu (hold)", "Menus"),
            new Action("JoyMap", "Map", "Menus"),
            new Action("JoyMenu", "Game menu", "Menus"),
            new Action("JoyPlace", "Place piece", "Building"),
            new Action("JoyRemove", "Remove piece", "Building"),
            new Action("JoyRotate", "Rotate piece", "Building"),
            new Action("JoyAltPlace", "Alternative placement", "Building"),
            new Action("JoyBuildMenu", "Build menu", "Building")
        };

        /// <summary>
        /// Keyed by Action.Name and filled by Bind; before Bind runs, Override returns "" for every
        /// name and Set does nothing.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntry<string>> Entries =
            new Dictionary<string, ConfigEntry<string>>();
        /// <summary>
        /// Filled by Apply; before that, Default returns "" for every name.
        /// </summary>
        private static readonly Dictionary<string, string> Defaults =
            new Dictionary<string, string>();

        public static void Bind(ConfigFile cfg)
        {
            foreach (Action a in Actions)
            {
                // One entry per action under the GamepadRemap section, keyed by the action name.
                // Its default "" means the game's own binding.
                Entries[a.Name] = cfg.Bind(
                    "GamepadRemap",
                    a.Name,
                    "",
                    a.Label + ": a controller button that replaces Valheim's (an input path like " +
                    "<Gamepad>/buttonNorth), or empty for Valheim's own. Set in the game: Menu > Controller buttons.");
            }
        }

        /// <summary>The configured path for an action, "" for Valheim's own.</summary>
        public static string Override(string name)
        {
            ConfigEntry<string> e;
            // Unknown names give ""; a null value gives "", and surrounding whitespace is trimmed.
            return Entries.TryGetValue(name, out e) ? (e.Value ?? "").Trim() : "";
        }

        /// <summary>The button's own binding at the start, for "back to default".</summary>
        public static string Default(string name)
        {
            string path;
            return Defaults.TryGetValue(name, out path) ? path : "";
        }

        /// <summary>
        /// One action's new binding; the default or null hands it back to
        /// Valheim.
        /// </summary>
        public static void Set(string name, string path)
        {
            ConfigEntry<string> e;
            if (Entries.TryGetValue(name, out e))
            {
                // A path equal to the recorded default is stored as "", so the config stays empty
                // rather than repeating the game's binding. Null also becomes "", and unknown
                // names are ignored. Only the config changes here; the input binding itself
                // changes when Apply runs.
                e.Value = path == Default(name) ? "" : (path ?? "");
            }
        }

        /// <summary>
        /// Applied from ZInput.Awake: the binding it ships with is taken as
        /// that button's default, and a configured gamepad path goes over it.
        /// </summary>
        internal static void Apply(ZInput zi)
        {
            foreach (Action a in Actions)
            {
                ZInput.ButtonDef bd = zi.GetButtonDef(a.Name);
                // Buttons that ZInput does not know, or that have no bindings, are skipped and get
                // no default.
                if (bd == null || bd.ButtonAction.bindings.Count == 0)
                {
                    continue;
                }
                // The binding's path is its unoverridden path, so the recorded default stays the
                // game's own even if an override was applied to it earlier.
                Defaults[a.Name] = bd.ButtonAction.bindings[0].path;
                string path = Override(a.Name);
                // Only values starting with "<Gamepad>" are applied, so a value naming another
                // device is ignored. A two-button value such as
                // "<Gamepad>/leftShoulder+<Gamepad>/buttonSouth" also starts that way and is
                // passed on as it is. The override goes on binding 0 only.
                if (path.Length > 0 && path.StartsWith("<Gamepad>"))
                {
                    InputActionRebindingExtensions.ApplyBindingOverride(bd.ButtonAction, 0, path);
                }
            }
        }

        /// <summary>The button's own effective binding path, "" if unknown.</summary>
        public static string Current(string name)
        {
            // effectivePath includes any override, unlike the path Apply records as the default;
            // the result is "" when ZInput, the button or a binding is missing.
            ZInput.ButtonDef bd = ZInput.instance != null ? ZInput.instance.GetButtonDef(name) : null;
            return bd == null || bd.ButtonAction.bindings.Count == 0
                ? ""
                : bd.ButtonAction.bindings[0].effectivePath;
        }

        public static void Rebuild()
        {
            if (ZInput.instance != null)
            {
                // Passes ZInput's current InputLayout back to ChangeInputLayout; nothing happens
                // without a ZInput instance.
                ZInput.instance.ChangeInputLayout(ZInput.InputLayout);
            }
        }

        // The game's button name for a gamepad path, or null.
        internal static string GenericOf(string path)
        {
            string name;
            // The path is trimmed and looked up exactly, so "<Gamepad>/buttonSouth" gives
            // "JoyButtonA" and a two-button path gives null.
            return path != null && Generic.TryGetValue(path.Trim(), out name) ? name : null;
        }

        // A binding's parts one by one, joined with " + ": the known buttons
        // as their glyphs, the rest as the path without its device.
        public static string GlyphOfPath(string path)
        {
            // An empty or null path shows "-". "<Gamepad>/buttonSouth+<Gamepad>/leftStick" becomes
            // PadGlyphs.Of("JoyButtonA") + " + leftStick", because leftStick is not in Generic.
            if (string.IsNullOrEmpty(path))
            {
                return "-";
            }
            string[] parts = System.Linq.Enumerable.ToArray(
                System.Linq.Enumerable.Select(path.Split('+'), delegate(string p) { return p.Trim(); }));
            return string.Join(" + ", System.Linq.Enumerable.ToArray(
                System.Linq.Enumerable.Select(parts, delegate(string p)
                {
                    string name;
                    return Generic.TryGetValue(p, out name) ? PadGlyphs.Of(name) : p.Replace("<Gamepad>/", "");
                })));
        }

        /// <summary>
        /// Maps sixteen gamepad paths to the game's joystick button names. These are the same
        /// sixteen controls PadCapture listens to, so every captured single-button path has a
        /// glyph.
        /// </summary>
        private static readonly Dictionary<string, string> Generic = new Dictionary<string, string>
        {
            { "<Gamepad>/buttonSouth", "JoyButtonA" },
            { "<Gamepad>/buttonEast", "JoyButtonB" },
            { "<Gamepad>/buttonWest", "JoyButtonX" },
            { "<Gamepad>/buttonNorth", "JoyButtonY" },
            { "<Gamepad>/leftShoulder", "JoyLBumper" },
            { "<Gamepad>/rightShoulder", "JoyRBumper" },
            { "<Gamepad>/leftTrigger", "JoyLTrigger" },
            { "<Gamepad>/rightTrigger", "JoyRTrigger" },
            { "<Gamepad>/dpad/up", "JoyDPadUp" },
            { "<Gamepad>/dpad/down", "JoyDPadDown" },
            { "<Gamepad>/dpad/left", "JoyDPadLeft" },
            { "<Gamepad>/dpad/right", "JoyDPadRight" },
            { "<Gamepad>/leftStickPress", "JoyLStick" },
            { "<Gamepad>/rightStickPress", "JoyRStick" },
            { "<Gamepad>/select", "JoyBack" },
            { "<Gamepad>/start", "JoyStart" }
        };
    }

    /// <summary>
    /// Takes the next controller button pressed, or two pressed together:
    /// a window of eight seconds, polled each frame, Escape to give up.
    /// One at a time; the callback runs on the frame the capture ends.
    /// </summary>
    public static class PadCapture
    {
        /// <summary>
        /// The pending callback; a non-null value means a capture is running.
        /// </summary>
        private static Action<string> _done;
        /// <summary>
        /// The deadline is kept in unscaled time, so a changed game time scale does not stretch or
        /// shorten the window.
        /// </summary>
        private static float _until;
        /// <summary>
        /// The first button pressed, without its "&lt;Gamepad&gt;/" prefix, or null until one is.
        /// </summary>
        private static string _first;

        // The gamepad buttons a binding can be made of.
        private static readonly string[] Paths = new[]
        {
            "buttonSouth", "buttonEast", "buttonWest", "buttonNorth",
            "leftShoulder", "rightShoulder", "leftTrigger", "rightTrigger",
            "dpad/up", "dpad/down", "dpad/left", "dpad/right",
            "leftStickPress", "rightStickPress", "select", "start"
        };

        public static bool Active { get { return _done != null; } }

        /// <summary>The frame the capture ended, so an action that ends it
        /// too (Escape) can be told apart from one the same press starts.</summary>
        public static int EndedFrame { get; private set; } = -1;

        /// <summary>While a capture is live, or within the frame after it ended.</summary>
        public static bool Busy { get { return Active || Time.frameCount <= EndedFrame + 1; } }

        public static void Begin(Action<string> done)
        {
            // A new Begin replaces any pending callback without calling it, and the eight-second
            // window starts now.
            _done = done;
            _first = null;
            _until = Time.unscaledTime + 8f;
        }

        public static void Cancel()
        {
            // Ends the capture and calls the callback with null, as a timeout or Escape does.
            Finish(null);
        }

        /// <summary>
        /// Once per frame: the first button pressed starts it; another one
        /// pressed while that is held makes a combination, and letting go
        /// of the first alone makes it a single button.
        /// </summary>
        public static void Tick()
        {
            if (_done == null)
            {
                return;
            }
            // Timeout and Escape end the capture with null before the pad is read.
            if (Time.unscaledTime > _until || ZInput.GetKeyDown(KeyCode.Escape))
            {
                Finish(null);
                return;
            }
            Gamepad gp = Gamepad.current;
            // With no gamepad nothing is read, but the timeout check above still runs on each
            // Tick.
            if (gp == null)
            {
                return;
            }
            // Paths are checked in array order, so if two buttons go down on the same frame with
            // no first button yet, only the earlier one in the list is taken.
            foreach (string path in Paths)
            {
                ButtonControl b = gp[path] as ButtonControl;
                if (b == null || !b.wasPressedThisFrame)
                {
                    continue;
                }
                if (_first == null)
                {
                    _first = path;
                    // The first press restarts the eight seconds, and returning here means a
                    // second button on this same frame does not form a combination.
                    _until = Time.unscaledTime + 8f;
                    return;
                }
                // A different button pressed while the first is still held gives "first+second",
                // e.g. "<Gamepad>/leftShoulder+<Gamepad>/buttonSouth"; pressing the first button
                // again is ignored.
                if (path != _first && ((ButtonControl)gp[_first]).isPressed)
                {
                    Finish("<Gamepad>/" + _first + "+<Gamepad>/" + path);
                    return;
                }
            }
            // Releasing the first button before any second press ends the capture with that single
            // button.
            if (_first != null && !((ButtonControl)gp[_first]).isPressed)
            {
                Finish("<Gamepad>/" + _first);
            }
        }

        private static void Finish(string path)
        {
            // State is cleared before done runs, so done may call Begin again to start a new
            // capture.
            Action<string> done = _done;
            _done = null;
            _first = null;
            // A capture ending on frame 100 leaves Busy true on frames 100 and 101.
            EndedFrame = Time.frameCount;
            // ZInput's status for the four face buttons is reset as the capture ends, before the
            // callback runs.
            string[] doubled = { "JoyButtonA", "JoyButtonB", "JoyButtonX", "JoyButtonY" };
            foreach (string name in doubled)
            {
                ZInput.ResetButtonStatus(name);
            }
            if (done != null)
            {
                done(path);
            }
        }
    }

    /// <summary>
    /// Where something goes on the action bars: one slot on any enabled bar
    /// (bar 1 is the one reached by holding LB).
    /// </summary>
    public static class PadSlotPicker
    {
        /// <summary>
        /// Cell size and gap in UI units; the last of ten cells starts at 8 + 9 * 74 = 674 and ends
        /// at 738, inside the 936-wide window.
        /// </summary>
        private const float Cell = 64f;
        private const float Gap = 10f;

        /// <summary>
        /// The window is kept between openings and reused while its height still matches the number
        /// of enabled bars.
        /// </summary>
        private static UiWindow _win;
        /// <summary>
        /// _raw is the value written into the chosen slot; _label is shown in the title and in the
        /// confirmation message.
        /// </summary>
        private static string _raw;
        private static string _label;
        private static readonly ActionBar.SlotLook Look = new ActionBar.SlotLook();

        public static bool IsOpen { get { return _win != null && _win.IsOpen; } }

        // The panel's height follows the number of enabled bars; a panel
        // built for another count is rebuilt at the next opening.
        public static void Open(string raw, string label)
        {
            _raw = raw;
            _label = label;
            int enabled = 0;
            for (int bar = 0; bar < 4; bar++)
            {
                if (ActionBar.BarEnabled(bar))
                {
                    enabled++;
                }
            }
            // Each enabled bar after the first adds 108: one bar gives 360, four give 684.
            float height = 360f + (enabled - 1) * 108f;
            // A window that is gone, or whose height differs by more than one unit, is closed and
            // created again, with this class's Close as its close callback.
            if (_win == null || !_win.Alive || Mathf.Abs(_win.Height - height) > 1f)
            {
                if (_win != null && _win.Alive)
                {
                    _win.Close(false);
                }
                _win = UiWindow.Create("PadSlotPicker", 936f, height, Close);
            }
            // Content is rebuilt on every opening, so the cells show the slots as they are now.
            Build();
            _win.Open();
        }

        public static void Close()
        {
            if (_win != null && _win.IsOpen)
            {
                _win.Close(true);
            }
        }

        private static void Build()
        {
            _win.SetTitle("Put on the action bar", _label);
            RectTransform host = _win.NewContent();
            // y runs down the panel. Each bar adds a 26-unit header, a 64-unit row and 18 of
            // spacing (108 in all), and bar 1 adds 22 more for its glyph line, which matches the
            // height rule in Open.
            float y = 4f;
            for (int bar = 0; bar < 4; bar++)
            {
                if (!ActionBar.BarEnabled(bar))
                {
                    continue;
                }
                UiKit.Note(host, y, bar == 0 ? "Bar 1 (hold LB and press the button)" : "Bar " + (bar + 1) + " (radial menu)",
                    22f, TextAnchor.MiddleLeft, Theme.GoldBright, 8f);
                y += 26f;
                for (int i = 0; i < 10; i++)
                {
                    int index = bar * 10 + i;
                    ActionBar.PadLook(index, Look);
                    // Bar 1 cells are 22 units taller so the button glyph fits under the slot.
                    RectTransform cell = UiKit.Rect("Slot_" + index, host, new Vector2(0f, 1f), Vector2.zero,
                        new Vector2(Cell, Cell + (bar == 0 ? 22f : 0f)), new Vector2(0f, 1f));
                    UiKit.PlaceBox(cell, 8f + i * (Cell + Gap), y, Cell, Cell + (bar == 0 ? 22f : 0f));
                    UiKit.SlotView slot = UiKit.Slot(cell, Cell, Look.Filled ? Look.Icon : null);
                    UiKit.Place(slot.Root, new Vector2(0.5f, 1f), Vector2.zero, new Vector2(Cell, Cell),
                        new Vector2(0.5f, 1f));
                    if (slot.Key != null)
                    {
                        // Bar 1 slots show no number because their glyph line names the button;
                        // the other bars show 1 to 10.
                        slot.Key.text = bar == 0 ? "" : (i + 1).ToString();
                    }
                    Button button = cell.gameObject.AddComponent<Button>();
                    // Automatic navigation and the colour transition are turned off; the hover
                    // highlight comes from HoverFx on the slot's Glow.
                    UnityEngine.UI.Navigation nav = button.navigation;
                    nav.mode = UnityEngine.UI.Navigation.Mode.None;
                    button.navigation = nav;
                    button.transition = Selectable.Transition.None;
                    button.targetGraphic = slot.Background;
                    // index is copied per iteration so each button puts the value into its own
                    // slot.
                    int n = index;
                    button.onClick.AddListener(delegate { Put(n); });
                    cell.gameObject.AddComponent<HoverFx>().Highlight = slot.Glow;
                    if (bar == 0)
                    {
                        TextMeshProUGUI keyGlyph = PadGlyphs.Make(cell, "Glyph", 18f, TextAlignmentOptions.Center);
                        RectTransform kr = keyGlyph.transform as RectTransform;
                        kr.anchorMin = kr.anchorMax = new Vector2(0.5f, 0f);
                        kr.pivot = new Vector2(0.5f, 0f);
                        kr.anchoredPosition = Vector2.zero;
                        kr.sizeDelta = new Vector2(74f, 22f);
                        // Two glyphs, MmoLayer followed by MmoBar1Slot1 to MmoBar1Slot10, matching
                        // the "hold LB and press the button" heading.
                        keyGlyph.text = PadGlyphs.Of("MmoLayer") + PadGlyphs.Of("MmoBar1Slot" + (i + 1));
                    }
                }
                y += Cell + (bar == 0 ? 22f : 0f) + 18f;
            }
            _win.NewFooter();
            _win.FooterButton("Cancel", ButtonKind.Secondary, Close);
        }

        private static void Put(int index)
        {
            Player p = Player.m_localPlayer;
            // Without a local player or a raw value nothing is written, and the window stays open.
            if (p == null || string.IsNullOrEmpty(_raw))
            {
                return;
            }
            ActionBar.SetSlotRaw(p, index, _raw);
            // Index 13 is reported as "bar 2, slot 4" (13 / 10 + 1, 13 % 10 + 1).
            p.Message(MessageHud.MessageType.TopLeft, _label + ": bar " + (index / 10 + 1) + ", slot " + (index % 10 + 1));
            Close();
        }
    }

}
