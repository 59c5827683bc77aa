/*
 * Adds a class picker beside the game's new-character panel on the start screen, and makes sure
 * the chosen class is stored on the new character. Tick, polled from outside, builds the picker
 * window the first time the panel shows and then opens or closes it along with that panel.
 * Clicking a card stores the class id in _chosen and redraws the grid and the details text below
 * it. A Harmony prefix on OnNewCharacterDone writes _chosen into the new player's progression data
 * and saves it. A postfix on Player.OnSpawned opens the spellbook and prompts any local player who
 * arrives without a class.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Classes;
using ValheimMMO.Core;
using ValheimMMO.Stats;

namespace ValheimMMO.UI
{
    [HarmonyPatch]
    public static class CharacterCreation
    {
        private static UiWindow _win;
        private const float Width = 480f;
        private const float Height = 780f;
        private const float CardW = 136f;
        private const float CardH = 140f;
        private const float CardGap = 12f;

        /// <summary>
        /// Gives access to FejdStartup's private m_playerInstance, which the creation prefix reads.
        /// </summary>
        private static readonly AccessTools.FieldRef<FejdStartup, GameObject> PlayerInstance =
            AccessTools.FieldRefAccess<FejdStartup, GameObject>("m_playerInstance");

        /// <summary>
        /// Starts as "warrior". Being static, it keeps the last pick across characters made in the
        /// same session.
        /// </summary>
        private static string _chosen = "warrior";

        public static string ChosenClass => _chosen;

        // The picker follows the game's new character panel: shown with it, hidden with it.
        public static void Tick()
        {
            FejdStartup startup = FejdStartup.instance;
            bool creating = startup != null && startup.m_newCharacterPanel != null && startup.m_newCharacterPanel.activeInHierarchy;
            // The window is built only while the game's panel is active and no live window exists.
            if (creating && (_win == null || !_win.Alive))
                Build();
            if (_win == null || !_win.Alive) return;

            if (creating && !_win.IsOpen)
                _win.Open();
            else if (!creating && _win.IsOpen)
                _win.Close(true);
        }

        private static void Build()
        {
            // With no canvas, _win stays null, so the next Tick tries to build again.
            if (UiKit.Canvas == null) return;

            _win = UiWindow.Create("ClassPicker", Width, Height, null, false, false, null,
                new Vector2(1f, 0.5f), new Vector2(-28f, 20f), new Vector2(1f, 0.5f));
            // Input is not blocked because the game's character panel beside it must stay usable.
            _win.BlocksInput = false;
            _win.FooterButton("Random name", ButtonKind.Secondary, () =>
            {
                FejdStartup startup = FejdStartup.instance;
                if (startup != null && startup.m_csNewCharacterName != null)
                    startup.m_csNewCharacterName.text = NameGen.Random(startup.m_csNewCharacterName.text);
            }, true, 170f);
            if (FejdStartup.instance != null)
                SteamKeyboard.Attach(FejdStartup.instance.m_csNewCharacterName, "Character name");
            Refresh();
        }

        private static void Refresh()
        {
            _win.SetTitle("Choose your class", "It can't be changed later");
            RectTransform content = _win.NewContent();
            List<ClassDef> classes = new List<ClassDef>(ClassRegistry.Classes.Values);

            // Three columns: 3 × 136 + 2 × 12 = 432 wide. left centres that grid in the content
            // area.
            float gridWidth = 3 * CardW + 2 * CardGap;
            float left = (_win.ContentWidth - gridWidth) / 2f;
            for (int i = 0; i < classes.Count; i++)
            {
                ClassDef def = classes[i];
                string id = def.Id;
                bool selected = def.Id == _chosen;
                // For index 4, the card sits in column 1, row 1, at x = left + 148 and y = 152.
                float x = left + i % 3 * (CardW + CardGap);
                float y = i / 3 * (CardH + CardGap);
                // Falls back to gold when the class colour cannot be parsed.
                Color tint = ColorUtility.TryParseHtmlString(def.ColorHex, out Color parsed) ? parsed : Theme.Gold;

                RectTransform card = UiKit.Row(content, y, CardH, selected, () =>
                {
                    _chosen = id;
                    // A full Refresh redraws every card, so the selection highlight and the
                    // details follow the new choice.
                    Refresh();
                }, 0f, 0f, tint);
                UiKit.PlaceBox(card, x, y, CardW, CardH);
                card.name = "Card_" + def.Id;

                UiKit.SlotView slot = UiKit.Slot(card, 56f, Icons.Class(def));
                UiKit.Place(slot.Root, new Vector2(0.5f, 1f), new Vector2(0f, -10f), new Vector2(56f, 56f), new Vector2(0.5f, 1f));
                slot.Background.raycastTarget = false;
                UiKit.SetRarity(slot, tint, selected ? 2 : 0);

                UiKit.Fill(UiKit.Rect("Name", card, new Vector2(0.5f, 0f), new Vector2(0f, 10f), new Vector2(128f, 26f), new Vector2(0.5f, 0f)),
                    def.Name, TextStyle.BodyBold, selected ? Theme.GoldBright : Theme.Text, TextAnchor.MiddleCenter, 0f, 0f, 0f, 0f);
                UiKit.Fill(UiKit.Rect("Weapons", card, new Vector2(0.5f, 0f), new Vector2(0f, 38f), new Vector2(124f, 34f), new Vector2(0.5f, 0f)),
                    "Weapons: " + Proficiency.WeaponList(def), TextStyle.Caption, Theme.TextDim, TextAnchor.MiddleCenter, 0f, 0f, 0f, 0f);
            }

            // The chosen class's details fill the space below the cards
            float top = (classes.Count + 2) / 3 * (CardH + CardGap) + 4f;
            RectTransform details = UiKit.Stretch("Details", content, 0f, top, 0f, 0f);
            UiKit.Inset(details);
            RectTransform scroll = UiKit.ScrollView(UiKit.Stretch("Inner", details, 14f, 10f, 4f, 10f), out ScrollRect _);
            Text text = UiKit.Fill(UiKit.TopRow("Text", scroll, 0f, 10f, 0f, 0f), Details(ClassRegistry.Get(_chosen)),
                TextStyle.Small, Theme.Text, TextAnchor.UpperLeft, 0f, 0f, 10f, 0f);
            // The text's preferred height plus a margin sets both the row's extent and the scroll
            // height.
            float height = text.preferredHeight + 8f;
            ((RectTransform)text.transform.parent).offsetMin = new Vector2(0f, -height);
            UiKit.SetScrollHeight(scroll, height);
        }

        private static string Details(ClassDef c)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<color=#ffd47a><b>" + c.Name + "</b></color>   <color=#7fccff>" + c.Roles + "</color>");
            sb.AppendLine(c.Description);
            sb.AppendLine();
            sb.AppendLine("<color=#e65242><b>Drawback:</b></color> " + c.Drawback);
            sb.AppendLine();
            sb.AppendLine("<b>Weapons:</b> " + Proficiency.WeaponList(c));
            string exclusive = Proficiency.ExclusiveNote(c);
            if (exclusive != null)
                sb.AppendLine("<color=#7fccff>" + exclusive + "</color>");
            string armor = ArmorWeights.KindsText(c);
            // Capitalises the first letter, which requires KindsText to return a non-empty string.
            sb.AppendLine($"<b>Armor:</b> {char.ToUpperInvariant(armor[0])}{armor.Substring(1)}"
                + (c.Id == "ranger" ? " (its gear can roll +% Armor)" : ""));
            sb.AppendLine(string.Format("<b>Resource:</b> {0}    <b>Level 1:</b> Str {1:0}, Agi {2:0}, Int {3:0}, Sta {4:0}",
                ClassResource.Name(c.Resource),
                c.BaseStats[StatType.Strength], c.BaseStats[StatType.Agility],
                c.BaseStats[StatType.Intellect], c.BaseStats[StatType.Stamina]));
            sb.AppendLine();
            // The first ability is the starting one, so every class needs at least one ability.
            AbilityDef first = c.Abilities[0];
            sb.AppendLine("<b>Starting ability:</b> <color=#ffd47a>" + first.Name + "</color>: " + first.TextFor(1));
            sb.AppendLine();
            // The remaining abilities are listed with their unlock level in brackets.
            sb.Append("<b>Trained later:</b> " + string.Join(", ", c.Abilities.Skip(1)
                .Select(a => $"<color=#ffd47a>{a.Name}</color> <color=#ada18c>({a.UnlockLevel})</color>").ToArray()));
            return sb.ToString();
        }

        [HarmonyPatch(typeof(FejdStartup), "OnNewCharacterDone")]
        [HarmonyPrefix]
        private static void FejdStartup_OnNewCharacterDone(FejdStartup __instance)
        {
            GameObject playerInstance = PlayerInstance(__instance);
            Player player = playerInstance != null ? playerInstance.GetComponent<Player>() : null;
            // If no Player component is found, nothing is saved.
            if (player == null) return;

            ProgressionData data = ProgressionData.Get(player);
            data.ClassId = _chosen;
            data.Save(player);
            Plugin.Log.LogInfo($"New character created as {_chosen}");
        }

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        [HarmonyPostfix]
        private static void Player_OnSpawned(Player __instance)
        {
            // Acts only for the local player, and only when its progression data has no class id.
            if (__instance != Player.m_localPlayer || !string.IsNullOrEmpty(ProgressionData.Get(__instance).ClassId))
                return;
            // A character that reaches the world without a class must choose one now.
            SpellbookPanel.Open();
            __instance.Message(MessageHud.MessageType.Center, "Choose your class");
        }
    }
}
