/*
 * Runs named test commands, each reading optional values from a JSON argument object and answering
 * with an anonymous object that reports game, UI or key-binding state. TryHandleKeys compares the
 * command name against each known name in turn. A match performs its action, fills result and
 * returns true; an unknown name falls through to false with result still null, so the caller can
 * try other handlers. Many branches reach non-public game members through Harmony's AccessTools
 * and Traverse. The local PathOf helper serves only the key audit.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimMMO.Automation;

public static partial class TestCommands
{
    // Bool-returning handlers for the key, map, menu and economy test commands.
    private static bool TryHandleKeys(string cmd, Newtonsoft.Json.Linq.JObject args, out object result)
    {
        // Assigning null up front keeps the out parameter set on the fall-through path at the end.
        result = null;

        if (cmd == "keys_capture")
        {
            // The panel is ticked once before Capturing and Hint are read, so the reply shows
            // their values after that tick rather than straight after the capture call.
            UI.SettingsPanel.TestCapture((string)args["id"]);
            UI.SettingsPanel.Tick();
            result = new { capturing = UI.SettingsPanel.Capturing, hint = UI.SettingsPanel.Hint };
            return true;
        }

        if (cmd == "map_state" || cmd == "map_explore")
        {
            // Both map commands need the minimap; without one the command throws instead of
            // returning false, so the error reaches the caller.
            Minimap map = Minimap.instance ?? throw new System.InvalidOperationException("no minimap");
            if (cmd == "map_explore")
            {
                // Explore is looked up by its (Vector3, float) signature; a missing x or z becomes
                // 0 and a missing r becomes 100, so empty args explore radius 100 around the world
                // origin.
                AccessTools.Method(typeof(Minimap), "Explore", new[] { typeof(Vector3), typeof(float) })
                    .Invoke(map, new object[] { new Vector3((float?)args["x"] ?? 0f, 0, (float?)args["z"] ?? 0f), (float?)args["r"] ?? 100f });
            }

            object explored = AccessTools.Field(typeof(Minimap), "m_explored")?.GetValue(map);
            // The storage of m_explored is not assumed. The arms are tried in order: a bool array
            // is counted directly, a BitArray is cast to bools, and any other enumerable counts
            // elements that are true or convert to a non-zero Int64. A missing field or a
            // non-enumerable value gives -1, and storageType shows which case applied.
            int marked = explored switch
            {
                bool[] arr => arr.Count(e => e),
                System.Collections.BitArray bits => bits.Cast<bool>().Count(e => e),
                System.Collections.IEnumerable any => any.Cast<object>().Count(o => o is bool b ? b : System.Convert.ToInt64(o) != 0),
                _ => -1,
            };
            PlayerProfile profile = Game.instance?.GetPlayerProfile();
            // fields lists every declared Minimap field whose name contains "xplor" in any case.
            // savedBlob is -1 when there is no game, profile or map data, and worldUid is 0
            // without ZNet.
            result = new
            {
                marked,
                storageType = explored?.GetType().FullName,
                fields = AccessTools.GetDeclaredFields(typeof(Minimap))
                    .Where(f => f.Name.IndexOf("xplor", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    .Select(f => f.FieldType.Name + " " + f.Name).ToArray(),
                savedBlob = profile?.GetMapData()?.Length ?? -1,
                worldUid = ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0,
            };
            return true;
        }

        if (cmd == "prefab_look")
        {
            // The default pattern "." matches any non-empty name. At most 80 prefabs are returned,
            // and maxSize is the largest bounds diagonal among all mesh renderers, inactive ones
            // included, or 0 when there are none.
            Regex rx = new((string)args["pattern"] ?? ".", RegexOptions.IgnoreCase);
            result = ZNetScene.instance.m_prefabs
                .Where(g => g != null && rx.IsMatch(g.name)).Take(80)
                .Select(g => new
                {
                    name = g.name,
                    renderers = g.GetComponentsInChildren<Renderer>(true).Length,
                    maxSize = g.GetComponentsInChildren<MeshRenderer>(true).Select(r => r.bounds.size.magnitude).DefaultIfEmpty(0).Max(),
                    hasPiece = g.GetComponent<Piece>() != null,
                })
                .ToArray();
            return true;
        }

        // Live effective scaling per trained skill.
        if (cmd == "skill_levels")
        {
            // Efficiency maps level 0–100 linearly onto 0.4–1 and clamps above 100: level 25 gives
            // 0.55, level 50 gives 0.7 and level 120 gives 1. Only skills above level 0 appear,
            // highest first.
            result = Me.GetSkills().GetSkillList().Where(sk => sk.m_level > 0)
                .OrderByDescending(sk => sk.m_level)
                .Select(sk => new
                {
                    skill = sk.m_info.m_skill.ToString(),
                    level = System.Math.Round(sk.m_level, 1),
                    efficiency = System.Math.Round(Mathf.Lerp(0.4f, 1f, Mathf.Clamp01(sk.m_level / 100f)), 2),
                }).ToArray();
            return true;
        }

        // A key's bound-key string, lowercased; null for None or when the lookup fails.
        string PathOf(KeyCode k)
        {
            // KeyCode.None and a missing InputKeyPath method both yield null. So do a non-string
            // result and an exception from the call, so the audit skips that key instead of
            // failing.
            if (k == KeyCode.None || InputKeyPath == null) return null;
            try { return (InputKeyPath.Invoke(null, new object[] { k, false }) as string)?.ToLowerInvariant(); }
            catch (System.Exception) { return null; }
        }

        // Counts the ZDOs of one prefab and lists where they are.
        if (cmd == "zdo_census")
        {
            // The prefab is identified by the stable hash of its name, with "Skeleton" used when
            // no name is given.
            int prefab = StringExtensionMethods.GetStableHashCode((string)args["prefab"] ?? "Skeleton");
            List<ZDO> zdos = new();
            // Every ZDO in ZDOMan's private m_objectsByID dictionary is scanned, so the cost grows
            // with the number of objects in the world.
            foreach (ZDO z in AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZDOID, ZDO>>("m_objectsByID").Invoke(ZDOMan.instance).Values)
                if (z.GetPrefab() == prefab) zdos.Add(z);
            // placed counts ZDOs below y 1000, and run counts only those placed ZDOs that carry a
            // non-zero run tag. The detail list is capped at 60 entries. Its height is the
            // generated terrain height at the ZDO's x and z, for comparison with its own y.
            result = new
            {
                total = zdos.Count,
                placed = zdos.Count(z => z.GetPosition().y < 1000),
                run = zdos.Count(z => z.GetPosition().y < 1000 && z.GetInt("ValheimMMO.D5.Run", 0) != 0),
                zdos = zdos.Take(60).Select(z => new
                {
                    x = Mathf.Round(z.GetPosition().x), y = Mathf.Round(z.GetPosition().y), z = Mathf.Round(z.GetPosition().z),
                    owner = z.GetOwner(), tamed = z.GetBool(ZDOVars.s_tamed, false), level = z.GetInt(ZDOVars.s_level, 0),
                    spawnTime = z.GetLong(ZDOVars.s_spawnTime, 0),
                    run = z.GetInt("ValheimMMO.D5.Run", 0), dungeon = z.GetString("ValheimMMO.D5.Dungeon", ""),
                    biome = WorldGenerator.instance.GetBiome(z.GetPosition()).ToString(),
                    height = Mathf.Round(WorldGenerator.instance.GetHeight(z.GetPosition().x, z.GetPosition().z)),
                    near = NearestLocation(z.GetPosition()),
                }).ToArray(),
            };
            return true;
        }

        // The fall guard's sweep, run on demand.
        if (cmd == "fall_sweep")
        {
            // The value that Sweep returns is reported as found. Lifted and Removed are read after
            // the sweep, so they include its effect.
            int lifted = World.FallGuard.Sweep();
            result = new { found = lifted, lifted = World.FallGuard.Lifted, removed = World.FallGuard.Removed };
            return true;
        }

        if (cmd == "typing_test")
        {
            // This is the first active InputField in an unspecified order, because
            // FindObjectsSortMode.None is used.
            InputField field = Object.FindObjectsByType<InputField>(FindObjectsSortMode.None).FirstOrDefault(f => f.isActiveAndEnabled);
            // focus true selects and activates the field. focus false clears the EventSystem
            // selection even when no field exists, and an absent focus leaves focus as it is.
            if ((bool?)args["focus"] == true && field != null) { field.Select(); field.ActivateInputField(); }
            if ((bool?)args["focus"] == false) UnityEngine.EventSystems.EventSystem.current?.SetSelectedGameObject(null);
            if (args["text"] != null && field != null) field.text = (string)args["text"];
            result = new
            {
                field = field != null,
                focused = field != null && field.isFocused,
                blocking = UI.TypingGuard.Blocking,
                // Every distinct scrollSensitivity on screen.
                scrollSensitivity = Object.FindObjectsByType<ScrollRect>(FindObjectsSortMode.None)
                    .Select(r => r.scrollSensitivity).Distinct().ToArray(),
            };
            return true;
        }

        // Drives Escape's menu and the settings tabs, then reports what is shown.
        if (cmd == "esc_menu")
        {
            // press picks exactly one action. "close" closes all tabs, and "mmo" or "keys" open
            // the panel (true only for "keys"). "controls" opens vanilla settings and then
            // switches tabs, and "settings_close" backs out. Any other non-null text clicks the
            // menu button whose label matches, ignoring case.
            string press = (string)args["press"];
            Menu menu = Menu.instance;
            if (press == "close") UI.SettingsTabs.CloseAll();
            else if (press == "mmo" || press == "keys") UI.SettingsTabs.Open(press == "keys");
            else if (press == "controls" && menu != null)
            {
                menu.OnSettings();
                TabHandler ts = UI.SettingsTabs.Tabs(Settings.instance);
                // idx is -1 when there is no tab handler or no tab whose page holds
                // KeyboardMouseSettings; in that case no tab is switched.
                int idx = ts == null ? -1 : ts.m_tabs.FindIndex(t => t.m_page != null && t.m_page.GetComponent<Valheim.SettingsGui.KeyboardMouseSettings>() != null);
                if (idx >= 0) ts.SetActiveTab(idx, false, true);
            }
            else if (press == "settings_close") Settings.instance?.OnBack();
            else if (press != null && menu != null)
            {
                // A button without a TMP_Text label counts as a non-match through "?? false", and
                // when nothing matches nothing is clicked.
                menu.menuEntriesParent.GetComponentsInChildren<Button>()
                    .FirstOrDefault(b => b.GetComponentInChildren<TMPro.TMP_Text>()?.text.Equals(press, System.StringComparison.OrdinalIgnoreCase) ?? false)
                    ?.onClick.Invoke();
            }
            // Inactive objects are excluded, so kb is found only while the keyboard page is
            // showing; otherwise keys is null.
            Valheim.SettingsGui.KeyboardMouseSettings kb = Object.FindFirstObjectByType<Valheim.SettingsGui.KeyboardMouseSettings>(FindObjectsInactive.Exclude);
            result = new
            {
                menuShown = Menu.IsVisible(),
                menu = menu == null ? null : menu.menuEntriesParent.GetComponentsInChildren<TMPro.TMP_Text>().Select(t => t.text).ToArray(),
                mmoShown = UI.SettingsPanel.IsOpen,
                tabs = UI.SettingsTabs.Tabs(Settings.instance)?.m_tabs.Select(t => t.m_button != null ? t.m_button.GetComponentInChildren<TMPro.TMP_Text>(true)?.text : "?").ToArray(),
                keys = kb == null ? null : new
                {
                    keyRows = Traverse.Create(kb).Field<List<Valheim.SettingsGui.KeySetting>>("m_keys").Value?.Count(k => k.m_keyTransform != null && k.m_keyTransform.gameObject.activeInHierarchy),
                    keyNote = kb.GetComponentsInChildren<TMPro.TMP_Text>().Any(t => t.text == "Key bindings are handled by ValheimMMO: use the Keybinds tab.\nKeys you set there apply only while you play ValheimMMO; vanilla Valheim keeps its own."),
                },
            };
            return true;
        }

        // Heals, feeds, hits the nearest foe and accepts a quest, reporting what took effect.
        if (cmd == "spirit_rules")
        {
            // The spirit state is read before any of the steps below change the player.
            Player p = Me;
            bool wasSpirit = World.DeathSystem.IsSpirit(p);

            // Setting health to half of the maximum leaves room for the heal, so healed is true
            // only if Heal actually raised health.
            p.SetHealth(p.GetMaxHealth() * 0.5f);
            float hurt = p.GetHealth();
            p.Heal(50f, true);
            bool healed = p.GetHealth() > hurt;

            // The mead is added and then found again by its shared name, so consumed reports
            // whether ConsumeItem accepted that stack.
            ItemDrop mead = ObjectDB.instance.GetItemPrefab("MeadHealthMinor")?.GetComponent<ItemDrop>();
            p.GetInventory().AddItem(mead.gameObject, 1);
            bool consumed = p.ConsumeItem(p.GetInventory(), p.GetInventory().GetItem(mead.m_itemData.m_shared.m_name));

            // The target is the nearest living non-player character. It takes 5 blunt damage
            // attributed to the player, and foeHurt compares its health before and after the hit.
            Character foe = Character.GetAllCharacters().Where(c => !c.IsPlayer() && !c.IsDead()).OrderBy(c => Vector3.Distance(c.transform.position, p.transform.position)).FirstOrDefault();
            float foeBefore = foe != null ? foe.GetHealth() : 0f;
            if (foe != null) { HitData hit = new() { m_point = foe.transform.position }; hit.m_damage.m_blunt = 5; hit.SetAttacker(p); foe.Damage(hit); }
            string foeHit = foe?.name;
            bool foeFell = foe != null && foe.GetHealth() < foeBefore;

            // The quest id defaults to "m_hides"; an unknown id leaves q null, and questStatus is
            // then null.
            Quests.QuestDef q = Quests.QuestManager.Get((string)args["quest"] ?? "m_hides");
            if (q != null) Quests.QuestManager.Accept(p, q);
            result = new
            {
                spiritAtStart = wasSpirit,
                healed,
                consumed,
                foeHit,
                foeHurt = foeFell,
                questStatus = q == null ? null : Quests.QuestManager.StatusOf(p, q).ToString(),
            };
            return true;
        }

        if (cmd == "economy")
        {
            Player p = Me;
            // With oldGold given, the Copper key is removed and the amount is written as a single
            // number under Gold. This sets up the old storage so that the read below exercises it.
            if (args["oldGold"] != null)
            {
                // The migration read: gold stored the old way, as one number.
                p.m_customData.Remove("ValheimMMO.Copper");
                p.m_customData["ValheimMMO.Gold"] = ((long)args["oldGold"]).ToString();
            }
            // migrationKeyUsed is checked after this read, so it shows whether the Gold key is
            // still present once Get has run.
            long had = Currency.Gold.Get(p);
            result = new
            {
                had,
                migrationKeyUsed = p.m_customData.ContainsKey("ValheimMMO.Gold"),
                // What a kill, a quest and an hour pay per level.
                tiers = new[] { 1, 10, 20, 40, 60 }.Select(l => new { level = l, meanKill = System.Math.Round(Currency.Economy.KillAverage(l)), quest = Currency.Economy.QuestReward(l), hour = Currency.Economy.Hour(l) }).ToArray(),
                // How typed amounts parse.
                parsed = new[] { "1g 50s", "75s", "20c", "1.5g", "2g30s", "3", "abc", "" }.ToDictionary(t => t == "" ? "(empty)" : t, t => Currency.Economy.Parse(t)),
                roundTrip = new[] { 0L, 7, 345, 10_000, 1_234_567 }.ToDictionary(v => v.ToString(), v => Currency.Economy.Format(v, false)),
            };
            return true;
        }

        // Types into the gold/silver/copper box and records what it shows after each step.
        if (cmd == "money_field")
        {
            // The field is built on the shared canvas and destroyed after the four steps, so
            // nothing stays on screen.
            UI.MoneyField field = UI.MoneyField.Create(UI.UiKit.Canvas, 0, new Vector2(0.5f, 0.5f), Vector2.zero, 210);
            List<object> steps = new();
            void Type(InputField f, string text)
            {
                // All three boxes and Value are recorded after each assignment, so any change the
                // field makes to other boxes in response to the typed text shows in that step.
                f.text = text;
                steps.Add(new { typed = text, gold = field.Gold.text, silver = field.Silver.text, copper = field.Copper.text, value = field.Value });
            }
            Type(field.Copper, "150");
            Type(field.Silver, "250");
            Type(field.Copper, "99");
            Type(field.Gold, "3");
            Object.Destroy(field.Root.gameObject);
            result = steps;
            return true;
        }

        // The vanilla-action rebinding state, and steps through it.
        if (cmd == "vk_state")
        {
            result = UI.VanillaBindings.State();
            return true;
        }
        if (cmd == "vk_set")
        {
            // The path "vanilla" resets every binding instead of setting one. save true also
            // persists the bindings through ZInput, and the state is read afterwards.
            string path = (string)args["path"];
            if (path == "vanilla") UI.VanillaBindings.ResetAll();
            else UI.VanillaBindings.Set((string)args["name"], path);
            if ((bool?)args["save"] == true) ZInput.instance.Save();
            result = UI.VanillaBindings.State();
            return true;
        }

        // The sheathe test of the weapon sets.
        if (cmd == "swap_hold")
        {
            result = InventoryExt.WeaponSets.TestSheathe(Me);
            return true;
        }

        if (cmd == "crash_ask") { result = UI.CrashReports.TestAsk(); return true; }

        if (cmd == "confirm_dialog")
        {
            // Only an open dialog is acted on: it is confirmed when confirm is true and closed
            // otherwise. The reply gives the state before acting.
            bool open = UI.ConfirmDialog.IsOpen;
            if (open)
            {
                if ((bool?)args["confirm"] == true) AccessTools.Method(typeof(UI.ConfirmDialog), "Confirm").Invoke(null, null);
                else UI.ConfirmDialog.Close();
            }
            result = new { wasOpen = open };
            return true;
        }

        if (cmd == "keys_audit")
        {
            // Every key the mod and vanilla bind, grouped by key; a key with more than one
            // user is a collision. "current" picks the live bindings over the defaults.
            bool current = (bool?)args["current"] ?? false;
            // Each entry pairs a lowercased key path with a label of the form "mod: …" or
            // "valheim: …".
            List<KeyValuePair<string, string>> uses = new();
            foreach (KeyValuePair<BepInEx.Configuration.ConfigDefinition, BepInEx.Configuration.ConfigEntryBase> e in Plugin.Settings)
            {
                if (e.Key.Section != "Keys") continue;
                if (e.Value is BepInEx.Configuration.ConfigEntry<KeyCode> single)
                {
                    // DefaultValue is typed as object, so it is cast back to KeyCode.
                    string path = PathOf(current ? single.Value : (KeyCode)single.DefaultValue);
                    if (path != null) uses.Add(new(path, "mod: " + e.Key.Key));
                }
                else if (e.Value is BepInEx.Configuration.ConfigEntry<string> combo)
                {
                    // A string entry is parsed as a combo. Unset combos are skipped, and modifiers
                    // are prefixed in the fixed order ctrl+, alt+, shift+. A combo therefore
                    // groups apart from a bare key on the same path and never collides with it.
                    var kb = WowHud.ActionBar.KeyBind.Parse(current ? combo.Value : (string)combo.DefaultValue);
                    if (!kb.IsSet) continue;
                    string path = PathOf(kb.Key);
                    if (path != null) uses.Add(new((kb.Ctrl ? "ctrl+" : "") + (kb.Alt ? "alt+" : "") + (kb.Shift ? "shift+" : "") + path, "mod: " + e.Key.Key));
                }
            }
            Dictionary<string, ZInput.ButtonDef> buttons = ZInput.instance != null ? InputButtons(ZInput.instance) : null;
            if (buttons != null)
            {
                foreach (ZInput.ButtonDef el in buttons.Values)
                {
                    // Actions without an input action, and names starting with "Joy", are left
                    // out.
                    if (el?.ButtonAction == null || el.Name.StartsWith("Joy")) continue;
                    // Against the defaults, an action the mod leaves unbound by default is skipped.
                    if (!current && UI.VanillaBindings.ModDefault(el.Name) == "none") continue;
                    foreach (UnityEngine.InputSystem.InputBinding b in el.ButtonAction.bindings)
                    {
                        // effectivePath includes any override and path is the default. Only
                        // keyboard and mouse paths are kept, and a non-rebindable action is marked
                        // "(fixed)".
                        string path = (current ? b.effectivePath : b.path)?.ToLowerInvariant();
                        if (string.IsNullOrEmpty(path) || (!path.StartsWith("<keyboard>") && !path.StartsWith("<mouse>"))) continue;
                        uses.Add(new(path, "valheim: " + el.Name + (el.Rebindable ? "" : " (fixed)")));
                    }
                }
            }
            // Entries are grouped by path and sorted, and the labels are made distinct. The same
            // action bound twice to one path counts once, while two different users of a path form
            // a collision.
            Dictionary<string, string[]> bindings = uses.GroupBy(u => u.Key).OrderBy(g => g.Key)
                .ToDictionary(g => g.Key, g => g.Select(u => u.Value).Distinct().ToArray());
            result = new
            {
                current,
                collisions = bindings.Where(kv => kv.Value.Length > 1).ToDictionary(kv => kv.Key, kv => kv.Value),
                bindings,
            };
            return true;
        }

        // Unknown command: result stays null so the caller can try other handlers.
        return false;
    }
}
