// The host's part as the game's scenes: the main menu's (its player model, logo and changelog) and the
// GUI objects the game's scene holds (escape menu with its settings window, minimap, inventory window,
// the radial menu's assets), built with the
// children the plug-in looks up and blank where the game has art. Each is built inactive and then
// woken, as a scene loads: its fields are set before its Awake runs.
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Valheim.SettingsGui;
using Valheim.UI;
using Object = UnityEngine.Object;

namespace Host
{
    internal static class Scene
    {
        /// <summary>An inactive holder for the scene's templates (prefabs): they never wake; their instances do.</summary>
        private static GameObject _templates;

        /// <summary>The screen-sized overlay canvas the game's GUI objects sit on.</summary>
        private static RectTransform _gui;

        public static RectTransform Gui
        {
            get
            {
                if (_gui != null) return _gui;
                var go = new GameObject("GUI", typeof(RectTransform));
                go.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
                go.AddComponent<CanvasScaler>();
                go.AddComponent<GraphicRaycaster>();
                _gui = (RectTransform)go.transform;
                // An overlay canvas spans the screen: its corners are the screen's pixels.
                _gui.sizeDelta = new Vector2(Screen.width, Screen.height);
                _gui.anchoredPosition = _gui.sizeDelta / 2f;
                return _gui;
            }
        }

        private static Transform Templates
        {
            get
            {
                if (_templates != null) return _templates.transform;
                _templates = new GameObject("_SceneTemplates");
                _templates.SetActive(false);
                Object.DontDestroyOnLoad(_templates);
                return _templates.transform;
            }
        }

        /// <summary>A component on a new object under the parent, built before it wakes.</summary>
        private static T Wake<T>(string name, Transform parent, Action<T> build) where T : Component
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.SetActive(false);
            go.transform.SetParent(parent, false);
            Stretch(go.transform);
            T component = go.AddComponent<T>();
            build(component);
            go.SetActive(true);
            return component;
        }

        // ---- building blocks ----

        private static RectTransform Rect(string name, Transform parent, Vector2 anchor, Vector2 pos, Vector2 size, bool active = true)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = rt.anchorMax = anchor;
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            go.SetActive(active);
            return rt;
        }

        private static RectTransform Stretch(Transform t)
        {
            var rt = (RectTransform)t;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            return rt;
        }

        private static RectTransform Child(string name, Transform parent, bool active = true)
        {
            RectTransform rt = Rect(name, parent, Vector2.zero, Vector2.zero, Vector2.zero, active);
            return Stretch(rt);
        }

        /// <summary>A panel's background: a plain image (the game's is a sprite).</summary>
        private static Image Bkg(Transform parent, string name = "Bkg")
        {
            Image image = Child(name, parent).gameObject.AddComponent<Image>();
            image.color = new Color(0f, 0f, 0f, 0.6f);
            return image;
        }

        private static TMP_Text Text(string name, Transform parent, string text = "")
        {
            TextMeshProUGUI t = Child(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
            t.text = text;
            return t;
        }

        private static Button Button(string name, Transform parent, string label)
        {
            RectTransform rt = Rect(name, parent, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(160f, 40f));
            rt.gameObject.AddComponent<Image>();
            Button b = rt.gameObject.AddComponent<Button>();
            Text("Text", rt, label);
            return b;
        }

        // ---- the main menu ----

        /// <summary>The start scene's menu: the player prefab its new character's preview is made of, the new
        /// character panel's Create button, its logo (a blank image) and its changelog panel (hidden, its text
        /// blank); FejdStartup's Awake makes the rest.</summary>
        public static FejdStartup MainMenu()
        {
            var prefabs = new GameObject("_PrefabList");
            prefabs.SetActive(false);
            ZNetScene list = prefabs.AddComponent<ZNetScene>();
            VanillaPrefabs.Fill(list);
            GameObject player = list.m_prefabs.Find(p => p.name == "Player");
            Object.Destroy(prefabs);
            FejdStartup menu = Wake<FejdStartup>("FejdStartup", Gui, m => m.m_playerPrefab = player);
            Button("Create", menu.m_newCharacterPanel.transform, "Create").onClick.AddListener(() => menu.OnNewCharacterDone());
            Rect("Logo", menu.m_mainMenu.transform, new Vector2(0.5f, 1f), new Vector2(0f, -160f), new Vector2(700f, 240f)).gameObject.AddComponent<Image>();
            RectTransform changelog = Rect("Changelog", menu.m_mainMenu.transform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(700f, 600f), false);
            Bkg(changelog);
            changelog.gameObject.AddComponent<ChangeLog>();
            Text("Text", changelog);
            return menu;
        }

        // ---- the escape menu ----

        public static Menu Menu() => Wake<Menu>("Menu", Gui, menu =>
        {
            RectTransform root = Child("Menu", menu.transform, false);
            menu.m_root = root.gameObject;
            RectTransform dialog = Rect("MenuDialog", root, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(400f, 500f));
            Bkg(dialog);
            dialog.gameObject.AddComponent<UIGroupHandler>().m_groupPriority = 1;
            menu.m_menuDialog = dialog;
            RectTransform entries = Child("MenuEntries", dialog);
            menu.menuEntriesParent = entries;
            Button Entry(string label, UnityEngine.Events.UnityAction act)
            {
                Button b = Button(label, entries, label);
                b.onClick.AddListener(act);
                return b;
            }
            Entry("Continue", menu.Hide);
            Entry("Settings", menu.OnSettings);
            Entry("Logout", menu.OnLogout);
            Entry("Exit", menu.OnQuit);
            menu.m_logoutDialog = Confirm("LogoutDialog", root, "Log out?", menu.OnLogoutYes);
            menu.m_quitDialog = Confirm("QuitDialog", root, "Quit the game?", menu.OnQuitYes);
            menu.m_settingsPrefab = SettingsWindow();
        });

        private static GameObject Confirm(string name, Transform parent, string question, UnityEngine.Events.UnityAction yes)
        {
            RectTransform dialog = Rect(name, parent, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(400f, 200f), false);
            Bkg(dialog);
            Text("Topic", dialog, question);
            Button("Yes", dialog, "Yes").onClick.AddListener(yes);
            Button("No", dialog, "No").onClick.AddListener(() => dialog.gameObject.SetActive(false));
            return dialog.gameObject;
        }

        /// <summary>The settings window (a template): tab buttons over pages, the keyboard page with its key list.</summary>
        private static GameObject SettingsWindow()
        {
            var go = new GameObject("Settings", typeof(RectTransform));
            go.transform.SetParent(Templates, false);
            Stretch(go.transform);
            Bkg(go.transform);
            RectTransform tabs = Rect("Tabs", go.transform, new Vector2(0.5f, 1f), new Vector2(0f, -40f), new Vector2(900f, 50f));
            TabHandler handler = tabs.gameObject.AddComponent<TabHandler>();
            RectTransform pages = Rect("Pages", go.transform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(900f, 600f));
            foreach ((string label, Type page) in new[]
            {
                ("Gameplay", (Type)null), ("Controls", typeof(KeyboardMouseSettings)), ("Graphics", null), ("Audio", null),
            })
            {
                Button button = Button(label, tabs, label);
                RectTransform selected = Child("Selected", button.transform, false);
                Text("Text", selected, label);
                RectTransform rt = Child(label, pages, false);
                if (page == typeof(KeyboardMouseSettings)) KeyList(rt.gameObject.AddComponent<KeyboardMouseSettings>());
                else rt.gameObject.AddComponent<SettingsPage>();
                handler.m_tabs.Add(new TabHandler.Tab { m_button = button, m_page = rt, m_onClick = new UnityEngine.Events.UnityEvent() });
            }
            go.AddComponent<Settings>().m_tabHandler = handler;
            return go;
        }

        /// <summary>The controls page: a scrolling list with a row per rebindable key.</summary>
        private static void KeyList(KeyboardMouseSettings page)
        {
            RectTransform view = Child("KeyList", page.transform);
            ScrollRect scroll = view.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = Child("Viewport", view);
            scroll.content = Child("Content", scroll.viewport);
            foreach (string key in new[] { "Forward", "Backward", "Left", "Right", "Jump", "Inventory", "Map" })
            {
                RectTransform row = Rect(key, scroll.content, new Vector2(0.5f, 1f), Vector2.zero, new Vector2(800f, 30f));
                Text("Label", row, key);
                KeySetting setting = row.gameObject.AddComponent<KeySetting>();
                setting.m_keyTransform = row;
                page.m_keys.Add(setting);
            }
            Button("Reset", page.transform, "Reset").onClick.AddListener(page.ResetBindings);
        }

        // ---- the minimap ----

        public static Minimap Minimap() => Wake<Minimap>("Minimap", Gui, map =>
        {
            // One blank texture: the explored map is drawn into it in the game.
            map.m_mapTexture = new Texture2D(map.m_textureSize, map.m_textureSize);

            RectTransform small = Rect("small", map.transform, Vector2.one, new Vector2(-150f, -150f), new Vector2(256f, 256f));
            map.m_smallRoot = small.gameObject;
            map.m_mapImageSmall = MapImage(small, map.m_mapTexture);
            map.m_pinRootSmall = Child("pin_root", small);
            map.m_pinNameRootSmall = Child("pin_name_root", small);
            map.m_smallMarker = Rect("player_marker", small, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(32f, 32f));
            map.m_windMarker = Rect("WindIndicator", small, new Vector2(0.5f, 1f), Vector2.zero, new Vector2(32f, 32f));

            RectTransform large = Child("large", map.transform, false);
            map.m_largeRoot = large.gameObject;
            RectTransform panel = Rect("map", large, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1400f, 900f));
            Bkg(panel);
            map.m_mapImageLarge = MapImage(panel, map.m_mapTexture);
            map.m_pinRootLarge = Child("pin_root", panel);
            map.m_pinNameRootLarge = Child("pin_name_root", panel);
            map.m_largeMarker = Rect("player_marker", panel, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(32f, 32f));
            map.m_largeShipMarker = Rect("ship_marker", panel, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(32f, 32f), false);
            map.m_gamepadCrosshair = Rect("GamepadCrosshair", panel, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(32f, 32f), false);
            map.m_biomeNameLarge = Text("biome", Rect("BiomeName", large, new Vector2(0.5f, 1f), new Vector2(0f, -40f), new Vector2(400f, 40f)));
            map.m_publicPosition = Rect("PublicPosition", large, new Vector2(0f, 0f), new Vector2(120f, 40f), new Vector2(200f, 30f)).gameObject;
            map.m_sharedMapHint = Rect("SharedMapHint", large, new Vector2(0f, 0f), new Vector2(120f, 80f), new Vector2(200f, 30f)).gameObject;
            RectTransform hints = Rect("Hints", large, new Vector2(1f, 0f), new Vector2(-200f, 60f), new Vector2(360f, 80f));
            map.m_hints.Add(Child("Keyboard", hints).gameObject);
            map.m_hints.Add(Child("Gamepad", hints, false).gameObject);
            RectTransform icons = Rect("IconPanel", large, new Vector2(0.5f, 0f), new Vector2(0f, 60f), new Vector2(500f, 60f));
            Image Icon(string name) => Rect(name, icons, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(48f, 48f)).gameObject.AddComponent<Image>();
            map.m_selectedIcon0 = Icon("Icon0");
            map.m_selectedIcon1 = Icon("Icon1");
            map.m_selectedIcon2 = Icon("Icon2");
            map.m_selectedIcon3 = Icon("Icon3");
            map.m_selectedIcon4 = Icon("Icon4");
            map.m_selectedIconDeath = Icon("IconDeath");
            map.m_selectedIconBoss = Icon("IconBoss");
            map.m_selectedIconPing = Icon("IconPing");
            RectTransform nameDialog = Rect("PinNameDialog", large, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(400f, 60f), false);
            map.m_nameInput = nameDialog.gameObject.AddComponent<TMP_InputField>();
            map.m_nameInput.textComponent = Text("Text", nameDialog);
        });

        private static RawImage MapImage(Transform parent, Texture2D texture)
        {
            RawImage image = Child("map", parent).gameObject.AddComponent<RawImage>();
            image.texture = texture;
            return image;
        }

        // ---- the inventory window ----

        public static InventoryGui InventoryGui() => Wake<InventoryGui>("InventoryGui", Gui, gui =>
        {
            gui.m_animator = gui.gameObject.AddComponent<Animator>();
            RectTransform root = Child("root", gui.transform);
            gui.m_inventoryRoot = root;

            // The player's bags, the stats beside them.
            RectTransform player = Rect("Player", root, new Vector2(0.5f, 0.5f), new Vector2(200f, -120f), new Vector2(620f, 340f));
            Bkg(player);
            gui.m_player = player;
            gui.m_playerGrid = Grid("PlayerGrid", player);
            RectTransform stats = Rect("Stats", player, new Vector2(1f, 0.5f), new Vector2(60f, 0f), new Vector2(100f, 200f));
            gui.m_weight = Text("Weight", Rect("Weight", stats, new Vector2(0.5f, 0f), new Vector2(0f, 30f), new Vector2(100f, 50f)));
            gui.m_armor = Text("Armor", Rect("Armor", stats, new Vector2(0.5f, 1f), new Vector2(0f, -30f), new Vector2(100f, 50f)));
            gui.m_pvp = Rect("PVP", player, new Vector2(0f, 1f), new Vector2(60f, 20f), new Vector2(100f, 30f)).gameObject.AddComponent<Toggle>();

            // A container's inventory, shown while one is open.
            RectTransform container = Rect("Container", root, new Vector2(0.5f, 0.5f), new Vector2(200f, 260f), new Vector2(620f, 340f), false);
            Bkg(container);
            gui.m_container = container;
            gui.m_containerGrid = Grid("ContainerGrid", container);
            gui.m_containerName = Text("container_name", Rect("Name", container, new Vector2(0.5f, 1f), new Vector2(0f, -20f), new Vector2(400f, 30f)));
            gui.m_takeAllButton = Button("TakeAll", container, "Take all");
            gui.m_stackAllButton = Button("StackAll", container, "Place stacks");

            // The side panel (texts, trophies, skills) and the crafting window.
            RectTransform info = Rect("Info", root, new Vector2(0.5f, 0.5f), new Vector2(-560f, 260f), new Vector2(100f, 340f));
            Bkg(info);
            gui.m_info = info;
            RectTransform crafting = Rect("Crafting", root, new Vector2(0.5f, 0.5f), new Vector2(-400f, 0f), new Vector2(560f, 580f));
            Bkg(crafting);
            gui.m_crafting = crafting;
            RectTransform list = Rect("RecipeList", crafting, new Vector2(0f, 0.5f), new Vector2(140f, 0f), new Vector2(260f, 520f));
            gui.m_recipeListRoot = Child("Recipes", list);
            gui.m_recipeListScroll = Rect("Scrollbar", list, new Vector2(1f, 0.5f), Vector2.zero, new Vector2(10f, 520f)).gameObject.AddComponent<Scrollbar>();
            RectTransform decription = Rect("Decription", crafting, new Vector2(1f, 0.5f), new Vector2(-140f, 0f), new Vector2(260f, 520f));
            gui.m_itemCraftType = Text("craft_type", Rect("CraftType", decription, new Vector2(0.5f, 1f), new Vector2(0f, -20f), new Vector2(240f, 30f)));
            gui.m_recipeDecription = Text("Description", decription);
            gui.m_craftButton = Button("craft_button", decription, "Craft");
            gui.m_repairButton = Button("RepairButton", crafting, "Repair");
            gui.m_repairButtonGlow = Child("Glow", gui.m_repairButton.transform).gameObject.AddComponent<Image>();
            gui.m_recipeElementPrefab = RecipeElement();

            gui.m_splitDialog = Rect("SplitDialog", root, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(400f, 200f), false).gameObject.AddComponent<SplitDialog>();
            gui.m_textsDialog = Child("TextsDialog", root, false).gameObject.AddComponent<TextsDialog>();
            gui.m_skillsDialog = Child("SkillsDialog", root, false).gameObject.AddComponent<SkillsDialog>();
            gui.m_uiGroups = new[] { Group(crafting, 0), Group(player, 1), Group(container, 2) };
        });

        private static InventoryGrid Grid(string name, RectTransform panel)
        {
            RectTransform rt = Rect(name, panel, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(590f, 300f));
            InventoryGrid grid = rt.gameObject.AddComponent<InventoryGrid>();
            grid.m_gridRoot = Child("Root", rt);
            grid.m_elementSpace = 70f;
            grid.m_elementPrefab = SlotElement();
            return grid;
        }

        /// <summary>A slot of a grid (a template): its icon, amount, quality, durability, equipped mark and selection.</summary>
        private static GameObject SlotElement()
        {
            RectTransform rt = Rect("InventoryElement", Templates, new Vector2(0f, 1f), Vector2.zero, new Vector2(64f, 64f));
            rt.gameObject.AddComponent<Image>();
            InventoryElement e = rt.gameObject.AddComponent<InventoryElement>();
            e.m_icon = Child("icon", rt).gameObject.AddComponent<Image>();
            e.m_amount = Text("amount", rt);
            e.m_quality = Text("quality", rt);
            e.m_durability = Child("durability", rt).gameObject.AddComponent<Image>();
            e.m_equiped = Child("equiped", rt, false).gameObject.AddComponent<Image>();
            e.m_selected = Child("selected", rt, false).gameObject;
            e.m_tooltip = rt.gameObject.AddComponent<UITooltip>();
            return rt.gameObject;
        }

        /// <summary>A row of the recipe list (a template).</summary>
        private static GameObject RecipeElement()
        {
            RectTransform rt = Rect("RecipeElement", Templates, new Vector2(0f, 1f), Vector2.zero, new Vector2(250f, 32f));
            rt.gameObject.AddComponent<Image>();
            rt.gameObject.AddComponent<Button>();
            Child("icon", rt).gameObject.AddComponent<Image>();
            Text("name", rt);
            Text("Durability", rt);
            Text("QualityLevel", rt);
            Child("selected", rt, false);
            return rt.gameObject;
        }

        private static UIGroupHandler Group(Transform panel, int priority)
        {
            UIGroupHandler group = panel.gameObject.AddComponent<UIGroupHandler>();
            group.m_groupPriority = priority;
            return group;
        }

        // ---- the HUD's radial menu ----

        /// <summary>The HUD's wheel with the game's wheel contents, and the wheel's element assets.</summary>
        public static void Radial(Hud hud)
        {
            if (hud == null) return;
            RectTransform rt = Rect("RadialMenu", hud.transform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(600f, 600f));
            hud.m_radialMenu = rt.gameObject.AddComponent<RadialBase>();
            hud.m_config = ScriptableObject.CreateInstance<ValheimRadialConfig>();
            RadialData.SO.EmoteElement = RadialElement<RadialMenuElement>("EmoteElement");
            RadialData.SO.GroupElement = RadialElement<GroupElement>("GroupElement");
        }

        private static T RadialElement<T>(string name) where T : RadialMenuElement
        {
            RectTransform rt = Rect(name, Templates, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(80f, 80f));
            T element = rt.gameObject.AddComponent<T>();
            element.m_icon = Child("Icon", rt).gameObject.AddComponent<Image>();
            return element;
        }
    }

    /// <summary>A settings page with nothing on it (the game's other pages).</summary>
    public class SettingsPage : MonoBehaviour, ISettingsTab
    {
        public event Action<string, int> SharedSettingChanged { add { } remove { } }

        public void Initialize() { }

        public void Terminate() { }

        public void OnTabOpen(Button backButton, Button okButton) { }

        public void OnOkAsync(OkActionCompletedHandler done) => done?.Invoke();

        public void OnBack() { }

        public void OnSharedSettingChanged(string setting, int value) { }
    }
}
