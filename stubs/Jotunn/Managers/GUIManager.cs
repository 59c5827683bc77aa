// Stand-in for Jotunn's GUIManager (the plug-in's GUI layers CustomGUIFront/CustomGUIBack, raised
// OnCustomGUIAvailable by the host program on the client; helpers that build plain UI objects).
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    public class GUIManager
    {
        private static GUIManager _instance;
        public static GUIManager Instance => _instance ??= new GUIManager();

        /// <summary>Raised on the client once the GUI layers exist.</summary>
        public static event Action OnCustomGUIAvailable;

        /// <summary>Canvas drawn over the game's GUI; null until the GUI exists (and on the dedicated server).</summary>
        public static GameObject CustomGUIFront { get; private set; }

        /// <summary>Canvas drawn under the game's GUI.</summary>
        public static GameObject CustomGUIBack { get; private set; }

        /// <summary>Whether a plug-in window holds the game's input (set by BlockInput).</summary>
        public static bool InputBlocked { get; private set; }

        public Font AveriaSerif { get; private set; }
        public Font AveriaSerifBold { get; private set; }
        public Font NorseBold { get; private set; }

        /// <summary>The game's beige text colour.</summary>
        public Color ValheimBeige { get; } = new Color(0.95f, 0.84f, 0.62f, 1f);

        public static void BlockInput(bool block)
        {
            InputBlocked = block;
        }

        /// <summary>A loaded sprite of that name; null when there is none.</summary>
        public Sprite GetSprite(string spriteName)
        {
            if (string.IsNullOrEmpty(spriteName)) return null;
            return Object.FindObjectsOfType<Sprite>(true).FirstOrDefault(s => s.name == spriteName);
        }

        /// <summary>Gives the panel's Image the wood panel look (its sprite, when loaded).</summary>
        public void ApplyWoodpanelStyle(Transform transform)
        {
            Image image = transform != null ? transform.GetComponent<Image>() : null;
            if (image == null) return;
            Sprite sprite = GetSprite("woodpanel_trophys");
            if (sprite != null) image.sprite = sprite;
        }

        /// <summary>A button (Image and Button) with a Text child, placed under <paramref name="parent" />.</summary>
        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            var button = new GameObject("Button", typeof(RectTransform));
            button.transform.SetParent(parent, false);
            var rect = (RectTransform)button.transform;
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(width, height);
            Image image = button.AddComponent<Image>();
            Button component = button.AddComponent<Button>();
            component.targetGraphic = image;

            var label = new GameObject("Text", typeof(RectTransform));
            label.transform.SetParent(button.transform, false);
            var labelRect = (RectTransform)label.transform;
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.one;
            labelRect.sizeDelta = Vector2.zero;
            Text caption = label.AddComponent<Text>();
            caption.text = text;
            caption.font = AveriaSerifBold;
            caption.color = ValheimBeige;
            caption.alignment = TextAnchor.MiddleCenter;
            return button;
        }

        // ---- host glue: not a Jotunn API ----------------------------------------------

        /// <summary>Creates the scene's two GUI layers (they go with the scene) and raises OnCustomGUIAvailable; the host program calls it on the client once a scene's GUI exists (main menu, game).</summary>
        public static void CreateCustomGUI()
        {
            GUIManager manager = Instance;
            manager.AveriaSerif ??= new Font("AveriaSerifLibre-Regular");
            manager.AveriaSerifBold ??= new Font("AveriaSerifLibre-Bold");
            manager.NorseBold ??= new Font("Norsebold");
            if (CustomGUIBack == null) CustomGUIBack = CreateLayer("CustomGUIBack", 0);
            if (CustomGUIFront == null) CustomGUIFront = CreateLayer("CustomGUIFront", 1000);
            PrefabManager.Raise(OnCustomGUIAvailable, nameof(OnCustomGUIAvailable));
        }

        private static GameObject CreateLayer(string name, int sortingOrder)
        {
            var layer = new GameObject(name, typeof(RectTransform));
            Canvas canvas = layer.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = sortingOrder;
            layer.AddComponent<CanvasScaler>();
            layer.AddComponent<GraphicRaycaster>();
            return layer;
        }
    }
}
