using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Core;
using ValheimMMO.Progression;
using ValheimMMO.QuickUi;
using ValheimMMO.UI;

namespace ValheimMMO.QuickWins
{
    // A proper window for a smelter, a furnace, a blast furnace or a kiln, opened with
    // Left Shift + use.
    //
    // The game's own request is a prompt, one material at a time - useless against a pile of
    // mixed ore. This window shows every material the station takes that you have found
    // (ValheimMMO.Progression), with a counter of how many you are carrying, an on/off button per
    // material (the station remembers the choice, for everyone using it), a button that loads
    // everything allowed and a button that takes anything that is ready.
    //
    // The game keeps cooking with nobody watching - it runs off the station's own network object -
    // so the window reads state rather than owning it. The lists only rebuild when something
    // visible changes, so a button being held is not torn away.
    [HarmonyPatch]
    public static class FurnaceWindow
    {
        public static ConfigEntry<bool> Cfg;
        public static ConfigEntry<bool> ServerOn;

        // Which materials may be added is a property of that station, so it is stored on the
        // station and read by everyone who opens it.
        private const string ZdoKey = "mmo_furnace_off";
        /// <summary>
        /// Stands for the station's fuel in the same off-list as the material prefab names.
        /// </summary>
        private const string FuelId = "@fuel";

        private const float Width = 540f;
        private const float Height = 500f;
        private const float RowH = 54f;

        private static UiWindow _win;
        private static Smelter _station;
        /// <summary>
        /// Signature of what the window currently shows. int.MinValue forces a rebuild at the next
        /// check.
        /// </summary>
        private static int _built;
        private static float _nextCheck;

        public static string LastAdd;

        private static readonly AccessTools.FieldRef<Smelter, ZNetView> View =
            AccessTools.FieldRefAccess<Smelter, ZNetView>("m_nview");

        private static readonly System.Reflection.MethodInfo OnAddOre =
            AccessTools.Method(typeof(Smelter), "OnAddOre");
        private static readonly System.Reflection.MethodInfo OnAddFuel =
            AccessTools.Method(typeof(Smelter), "OnAddFuel");
        private static readonly System.Reflection.MethodInfo OnEmpty =
            AccessTools.Method(typeof(Smelter), "OnEmpty");

        public static void Bind(ConfigFile config)
        {
            ServerOn = ServerConfig.Bind(config, "QuickWins", "FurnaceWindowEnabled", true,
                "Players may open the furnace window (Left Shift + use on a smelter, furnace or kiln)");
            Cfg = config.Bind("QuickWins", "FurnaceWindow", true,
                "Alt use (Left Shift + E) on a smelter, furnace, kiln or other processing station opens a " +
                "window: what it takes (only materials you have found), what you carry, an on/off toggle per " +
                "material (shared by everyone at that station), Add allowed and Take output");
        }

        /// <summary>
        /// Both the realm and the player must allow the window; an entry that is not yet bound
        /// counts as allowed.
        /// </summary>
        public static bool On { get { return (ServerOn == null || ServerOn.Value) && (Cfg == null || Cfg.Value); } }
        public static bool IsOpen { get { return _win != null && _win.IsOpen; } }
        /// <summary>
        /// Null whenever the window is closed, even if a station was last shown.
        /// </summary>
        public static Smelter Station { get { return IsOpen ? _station : null; } }

        // ------------------------------------------------------------------ station state (ZDO)

        private static ZDO Zdo(Smelter s)
        {
            ZNetView nview = s != null ? View(s) : null;
            return nview != null && nview.IsValid() ? nview.GetZDO() : null;
        }

        /// <summary>
        /// Without a network object everything counts as allowed. Matching with a bar on both sides
        /// keeps "Iron" from matching inside a longer id that starts with it.
        /// </summary>
        public static bool Allowed(Smelter s, string id)
        {
            ZDO z = Zdo(s);
            if (z == null)
            {
                return true;
            }
            string off = z.GetString(ZdoKey, "");
            return off.Length == 0 || off.IndexOf("|" + id + "|", System.StringComparison.Ordinal) < 0;
        }

        public static void SetAllowed(Smelter s, string id, bool allowed)
        {
            ZDO z = Zdo(s);
            if (z == null)
            {
                return;
            }
            ZNetView nview = View(s);
            string off = z.GetString(ZdoKey, "");
            string tag = "|" + id + "|";
            bool isOff = off.IndexOf(tag, System.StringComparison.Ordinal) >= 0;
            // When the station is already in the wanted state, nothing is written and ownership is
            // not claimed.
            if (isOff == !allowed)
            {
                return;
            }
            // For example, turning off Copper on "" gives "|Copper|", and turning off Tin then
            // gives "|Copper|Tin|". Turning Copper back on gives "|Tin|", and turning Tin on
            // leaves "|", which becomes "" below.
            off = allowed ? off.Replace(tag, "|") : off.Length == 0 ? tag : off + id + "|";
            if (off == "|")
            {
                off = "";
            }
            // Ownership is taken before the write, so this client's value is the one held on the
            // network object.
            if (!nview.IsOwner())
            {
                nview.ClaimOwnership();
            }
            z.Set(ZdoKey, off);
        }

        // ------------------------------------------------------------------ opening / closing

        // What stops this station being used from the window, or null.
        public static string Block(Smelter s, Player p)
        {
            // Returns short codes; callers compare against "ward" to pick the message.
            if (s == null || p == null)
            {
                return "no station";
            }
            if (Zdo(s) == null)
            {
                return "not ready";
            }
            if (!PrivateArea.CheckAccess(s.transform.position))
            {
                return "ward";
            }
            return null;
        }

        // Opens the window for a station. Returns false when it cannot open.
        public static bool Open(Smelter s)
        {
            if (Block(s, Player.m_localPlayer) != null)
            {
                return false;
            }
            if (_win == null || !_win.Alive)
            {
                _win = UiWindow.Create("FurnaceWindow", Width, Height, Close);
            }
            _station = s;
            _built = int.MinValue;
            _win.Open();
            Rebuild();
            return true;
        }

        public static void Close()
        {
            if (IsOpen)
            {
                _win.Close(true);
                _station = null;
            }
        }

        // Left Shift + use: take the station's own prompt away and open ours.
        [HarmonyPatch(typeof(Switch), nameof(Switch.Interact))]
        [HarmonyPrefix]
        private static bool Switch_Interact(Switch __instance, bool hold, bool alt)
        {
            // Only a plain alt press is taken while the feature is on. Held presses, normal use
            // and the other cases go to the game's handler.
            if (!alt || hold || !On)
            {
                return true;
            }
            Smelter s = __instance.GetComponentInParent<Smelter>();
            if (s == null)
            {
                return true;
            }
            if (!Open(s))
            {
                Toast.Show(Block(s, Player.m_localPlayer) == "ward"
                    ? "This station is in someone else's ward."
                    : "Not ready yet.", Theme.Bad, 3f);
            }
            // The game's prompt is skipped even when the window could not open; the toast above
            // replaces it.
            return false;
        }

        [HarmonyPatch(typeof(Switch), nameof(Switch.GetHoverText))]
        [HarmonyPostfix]
        private static void Switch_GetHoverText(Switch __instance, ref string __result)
        {
            if (!On || string.IsNullOrEmpty(__result))
            {
                return;
            }
            Smelter s = __instance.GetComponentInParent<Smelter>();
            // Only the add-ore switch gets the hint; the fuel and empty switches keep their own
            // text.
            if (s == null || s.m_addOreSwitch != __instance)
            {
                return;
            }
            // Localize turns the $KEY_ tokens into the player's bound keys.
            __result = __result + Localization.instance.Localize("\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Furnace window");
        }

        // The game takes the first listed material you carry; an on/off switch takes effect
        // wherever the game asks, including the old prompt.
        [HarmonyPatch(typeof(Smelter), nameof(Smelter.FindCookableItem))]
        [HarmonyPrefix]
        private static bool Smelter_FindCookableItem(Smelter __instance, Inventory inventory,
            ref ItemDrop.ItemData __result)
        {
            if (!On)
            {
                return true;
            }
            // This replaces the game's search outright. It returns the first carried material in
            // conversion order that is allowed, or null if there is none.
            __result = null;
            foreach (Smelter.ItemConversion c in __instance.m_conversion)
            {
                if (c.m_from == null || !Allowed(__instance, c.m_from.gameObject.name))
                {
                    continue;
                }
                ItemDrop.ItemData it = inventory.GetItem(c.m_from.m_itemData.m_shared.m_name);
                if (it != null)
                {
                    __result = it;
                    break;
                }
            }
            return false;
        }

        // ------------------------------------------------------------------ what is happening

        public static int Queue(Smelter s)
        {
            ZDO z = Zdo(s);
            return z != null ? z.GetInt(ZDOVars.s_queued, 0) : 0;
        }

        public static float Fuel(Smelter s)
        {
            ZDO z = Zdo(s);
            return z != null ? z.GetFloat(ZDOVars.s_fuel, 0f) : 0f;
        }

        public static int Output(Smelter s)
        {
            ZDO z = Zdo(s);
            return z != null ? z.GetInt(ZDOVars.s_spawnAmount, 0) : 0;
        }

        private static float Bake(Smelter s)
        {
            ZDO z = Zdo(s);
            return z != null ? z.GetFloat(ZDOVars.s_bakeTimer, 0f) : 0f;
        }

        private static string StationName(Smelter s)
        {
            return Localization.instance.Localize(s.m_name);
        }

        private static string ItemName(ItemDrop d)
        {
            return Localization.instance.Localize(d.m_itemData.m_shared.m_name);
        }

        private static int Carried(Player p, ItemDrop d)
        {
            return p.GetInventory().CountItems(d.m_itemData.m_shared.m_name);
        }

        private static bool Known(Player p, ItemDrop d)
        {
            return d != null && (Seen.ShowAll || Carried(p, d) > 0 || p.IsMaterialKnown(d.m_itemData.m_shared.m_name));
        }

        private static bool UsesFuel(Smelter s)
        {
            return s.m_fuelItem != null;
        }

        // What the open window shows, so it is rebuilt exactly when it is stale.
        private static int Signature(Smelter s, Player p)
        {
            // Fuel is counted in quarter units and the bake timer in whole seconds. A fuel level
            // of 2.3 counts as 9, so fuel changes under 0.25 do not rebuild, and progress
            // refreshes about once a second.
            int h = Queue(s) * 31 + Output(s);
            h = h * 31 + Mathf.FloorToInt(Fuel(s) * 4f);
            h = h * 31 + Mathf.FloorToInt(Bake(s));
            ZDO z = Zdo(s);
            h = h * 31 + (z != null ? z.GetString(ZdoKey, "").GetHashCode() : 0);
            foreach (Smelter.ItemConversion c in s.m_conversion)
            {
                if (c.m_from != null)
                {
                    h = h * 31 + Carried(p, c.m_from);
                }
            }
            if (UsesFuel(s))
            {
                h = h * 31 + Carried(p, s.m_fuelItem);
            }
            return h;
        }

        public static string Progress(Smelter s)
        {
            int q = Queue(s);
            int done = Output(s);
            string process = q > 0
                ? StationTimers.SmelterLine(q, s.m_secPerProduct, Bake(s), Fuel(s), s.m_fuelPerProduct, s.m_maxFuel)
                : "Nothing queued";
            if (done > 0)
            {
                process += string.Format("   {0} waiting to be taken", done);
            }
            return process;
        }

        // ------------------------------------------------------------------ using it

        // Loads every allowed ore and fuel that is carried, up to the limits. Returns what stopped
        // it, or null; the counts come back in ore and fuel.
        public static string AddAllowed(Smelter s, Player p, out int ore, out int fuel)
        {
            ore = fuel = 0;
            string block = Block(s, p);
            if (block != null)
            {
                return block;
            }
            Switch orePrompt = s.m_addOreSwitch;
            Switch fuelPrompt = s.m_addWoodSwitch;
            // When the queue is already at or over the limit, space is zero or less and no ore is
            // tried.
            int space = s.m_maxOre - Queue(s);
            if (orePrompt != null)
            {
                foreach (Smelter.ItemConversion c in s.m_conversion)
                {
                    if (c.m_from == null || !Allowed(s, c.m_from.gameObject.name))
                    {
                        continue;
                    }
                    // Each accepted call is counted as one item loaded and one slot used.
                    while (space > 0)
                    {
                        ItemDrop.ItemData it = p.GetInventory().GetItem(c.m_from.m_itemData.m_shared.m_name);
                        if (it == null)
                        {
                            break;
                        }
                        // The game's own checks decide; a refusal makes further tries pointless,
                        // so stop.
                        if (!(bool)OnAddOre.Invoke(s, new object[] { orePrompt, p, it }))
                        {
                            // Zeroing space also ends the loop for every later material, not just
                            // this one.
                            space = 0;
                            break;
                        }
                        space--;
                        ore++;
                    }
                }
            }
            if (fuelPrompt != null && UsesFuel(s) && Allowed(s, FuelId))
            {
                // Free fuel space is rounded down: a limit of 20 with 18.6 loaded leaves room for
                // 1.
                int fuelSpace = Mathf.FloorToInt(s.m_maxFuel - Fuel(s));
                while (fuelSpace > 0 && p.GetInventory().HaveItem(s.m_fuelItem.m_itemData.m_shared.m_name))
                {
                    // Returns false once full, which is the stop condition anyway.
                    if (!(bool)OnAddFuel.Invoke(s, new object[] { fuelPrompt, p, null }))
                    {
                        break;
                    }
                    fuelSpace--;
                    fuel++;
                }
            }
            // Recorded on every run that was not blocked, including one that added nothing.
            LastAdd = string.Format("ore {0}, fuel {1}", ore, fuel);
            return null;
        }

        public static bool TakeOutput(Smelter s, Player p)
        {
            // Returns false when the station is blocked, nothing is ready, or it has no empty
            // switch.
            if (Block(s, p) != null || Output(s) <= 0 || s.m_emptyOreSwitch == null)
            {
                return false;
            }
            return (bool)OnEmpty.Invoke(s, new object[] { s.m_emptyOreSwitch, p, null });
        }

        // ------------------------------------------------------------------ live window

        public static void Tick()
        {
            if (!IsOpen)
            {
                return;
            }
            Player p = Player.m_localPlayer;
            // The window closes on Esc, when the station becomes blocked, or once the player is
            // more than 8 metres away.
            if (p == null || _station == null || UiKit.EscPressed()
                || Block(_station, p) != null
                || Vector3.Distance(p.transform.position, _station.transform.position) > 8f)
            {
                Close();
                return;
            }
            // The signature is checked every 0.3 seconds of real time, not every frame.
            if (Time.unscaledTime >= _nextCheck)
            {
                _nextCheck = Time.unscaledTime + 0.3f;
                if (Signature(_station, p) != _built)
                {
                    Rebuild();
                }
            }
        }

        private static void Rebuild()
        {
            Player p = Player.m_localPlayer;
            Smelter s = _station;
            if (p == null || s == null)
            {
                return;
            }
            // Stored before building, so the next check compares against this exact state.
            _built = Signature(s, p);
            _win.SetTitle(StationName(s), "Choose what goes in. Your choices are shared at this station.");
            _win.NewFooter();
            RectTransform body = _win.NewContent();
            RectTransform box = UiKit.Box("List", body, 0f, 0f, _win.ContentWidth, _win.ContentHeight);
            UiKit.Inset(box);
            ScrollRect scroll;
            RectTransform inner = UiKit.ScrollView(UiKit.Stretch("Inner", box, 8f, 8f, 4f, 8f), out scroll);
            Flow f = new Flow(inner, 0f, 0f, 6f);

            f.Header("Progress");
            f.Text(Progress(s), TextStyle.Body, Theme.GoldBright, TextAnchor.MiddleLeft, 24f, 6f);

            f.Header("Materials", string.Format("{0} / {1}", Queue(s), s.m_maxOre));
            int listed = 0;
            foreach (Smelter.ItemConversion c in s.m_conversion)
            {
                // A material is listed when everything is shown, when it is carried, or when it is
                // known; the rest stay hidden.
                if (c.m_from == null || !Known(p, c.m_from))
                {
                    continue;
                }
                listed++;
                ItemRow(f, s, p, c.m_from, c.m_from.gameObject.name,
                    c.m_to != null && Known(p, c.m_to) ? "Makes " + ItemName(c.m_to) : null);
            }
            if (listed == 0)
            {
                f.Note("This station takes nothing from your bags.");
            }

            if (UsesFuel(s) && Known(p, s.m_fuelItem))
            {
                f.Header("Fuel");
                ItemRow(f, s, p, s.m_fuelItem, FuelId,
                    string.Format("{0} / {1} in the station", Mathf.CeilToInt(Fuel(s)), s.m_maxFuel));
            }
            UiKit.SetScrollHeight(inner, f.Y);

            _win.FooterButton("Close", ButtonKind.Secondary, Close);
            _win.FooterButton("Add allowed", ButtonKind.Primary,
                () =>
                {
                    int ore;
                    int fuel;
                    string msg = AddAllowed(s, p, out ore, out fuel);
                    if (msg != null)
                    {
                        // Every block code shows the same message here.
                        Toast.Show("Can't use this station.", Theme.Warn, 3f);
                    }
                    else if (ore + fuel <= 0)
                    {
                        Toast.Show("Nothing allowed to add (or it is full).", Theme.Warn, 3f);
                    }
                    else
                    {
                        Toast.Show(string.Format("Added {0} material{1}", ore, ore == 1 ? "" : "s") +
                            (fuel > 0 ? string.Format(" and {0} fuel", fuel) : ""), null, 3f);
                    }
                    // Forces a rebuild at the next check, within 0.3 seconds, so counts and
                    // buttons follow the change.
                    _built = int.MinValue;
                }, CanAdd(s, p));
            int done = Output(s);
            _win.FooterButton(done > 0 ? string.Format("Take output ({0})", done) : "Take output",
                ButtonKind.Secondary,
                () => { TakeOutput(s, p); _built = int.MinValue; },
                done > 0 && s.m_emptyOreSwitch != null);
        }

        // Is there anything that Add allowed would use?
        private static bool CanAdd(Smelter s, Player p)
        {
            if (Queue(s) < s.m_maxOre)
            {
                foreach (Smelter.ItemConversion c in s.m_conversion)
                {
                    if (c.m_from != null && Allowed(s, c.m_from.gameObject.name) && Carried(p, c.m_from) > 0)
                    {
                        return true;
                    }
                }
            }
            // Fuel needs at least one whole unit free, matching the rounded-down space in
            // AddAllowed. A limit of 20 with 19.2 loaded gives false.
            return UsesFuel(s) && Allowed(s, FuelId) && Fuel(s) <= s.m_maxFuel - 1f && Carried(p, s.m_fuelItem) > 0;
        }

        private static void ItemRow(Flow flow, Smelter s, Player p, ItemDrop d, string id, string sub)
        {
            // The state is read when the row is built; the button flips that value, and the forced
            // rebuild shows the new one.
            bool on = Allowed(s, id);
            int carried = Carried(p, d);
            RectTransform row = flow.Row(RowH);

            UiKit.PlaceInRow(UiKit.Slot(row, 40f, d.m_itemData.GetIcon()).Root, 6f, 40f, 40f, false);

            float textW = 250f;
            UiKit.RowText(row, ItemName(d), TextStyle.Small, RowH, textW,
                on ? Theme.Text : Theme.TextMuted, false, 18f, 10f);
            UiKit.RowText(row, sub ?? "", TextStyle.Caption, RowH, textW, Theme.TextDim, false, 16f, -10f);
            UiKit.RowText(row, "You carry " + Theme.Tint(carried.ToString(), carried > 0 ? Theme.HexGold : Theme.HexMuted),
                TextStyle.Small, 92f, 120f, Theme.TextDim, true, 20f, 0f);

            UiKit.RowButton(row, on ? "On" : "Off", 6f, 70f,
                () => { SetAllowed(s, id, !on); _built = int.MinValue; },
                true, on ? ButtonKind.Primary : ButtonKind.Secondary);
        }
    }
}
