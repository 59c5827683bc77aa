// Stand-in for the game's Minimap (the small and large map with pins and explored area). Pins are
// kept in m_pins; the Map button toggles the large map; nothing is drawn.
using System.Collections.Generic;
using Splatform;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Minimap : MonoBehaviour
{
    public enum MapMode
    {
        None,
        Small,
        Large
    }

    public enum PinType
    {
        Icon0,
        Icon1,
        Icon2,
        Icon3,
        Death,
        Bed,
        Icon4,
        Shout,
        None,
        Boss,
        Player,
        RandomEvent,
        Ping,
        EventArea,
        Hildir1,
        Hildir2,
        Hildir3
    }

    public class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
        public bool m_save;
        public long m_ownerID;
        public PlatformUserID m_author;
        public bool m_checked;
        public bool m_doubleSize;
        public bool m_animate;
        public float m_worldSize;
        public RectTransform m_uiElement;
        public Image m_iconElement;
        public PinNameData m_NamePinData;
    }

    public class PinNameData
    {
        public GameObject PinNameGameObject;
        public TMP_Text PinNameText;

        public PinNameData(PinData pin)
        {
        }
    }

    [System.Serializable]
    public class SpriteData
    {
        public PinType m_name;
        public Sprite m_icon;
    }

    [System.Serializable]
    public class LocationSpriteData
    {
        public string m_name;
        public Sprite m_icon;
    }

    public static Minimap instance;

    public GameObject m_smallRoot;
    public GameObject m_largeRoot;
    public RawImage m_mapImageSmall;
    public RawImage m_mapImageLarge;
    public RectTransform m_pinRootSmall;
    public RectTransform m_pinRootLarge;
    public RectTransform m_pinNameRootSmall;
    public RectTransform m_pinNameRootLarge;
    public RectTransform m_smallMarker;
    public RectTransform m_largeMarker;
    public RectTransform m_largeShipMarker;
    public RectTransform m_windMarker;
    public RectTransform m_gamepadCrosshair;
    public GameObject m_publicPosition;
    public GameObject m_sharedMapHint;
    public List<GameObject> m_hints = new List<GameObject>();
    public TMP_Text m_biomeNameLarge;
    public TMP_InputField m_nameInput;
    public Texture2D m_mapTexture;
    public Sprite m_pingIcon;
    public Image m_selectedIcon0;
    public Image m_selectedIcon1;
    public Image m_selectedIcon2;
    public Image m_selectedIcon3;
    public Image m_selectedIcon4;
    public Image m_selectedIconDeath;
    public Image m_selectedIconBoss;
    public Image m_selectedIconPing;
    public List<SpriteData> m_icons = new List<SpriteData>();
    public List<LocationSpriteData> m_locationIcons = new List<LocationSpriteData>();
    public MapMode m_mode = MapMode.Small;
    public float m_smallZoom = 0.01f;
    public float m_largeZoom = 0.1f;
    public float m_minZoom = 0.01f;
    public float m_maxZoom = 1f;
    public float m_pinSizeLarge = 48f;
    public float m_clickDuration = 0.25f;
    public float m_removeRadius = 128f;
    public float m_exploreRadius = 100f;
    public int m_textureSize = 256;
    public float m_pixelSize = 64f;
    public Vector3 m_mapOffset;
    public bool m_showSharedMapData = true;
    public bool m_pinUpdateRequired;
    public PinType m_selectedType;
    public List<PinData> m_pins = new List<PinData>();
    public Dictionary<Vector3, PinData> m_locationPins = new Dictionary<Vector3, PinData>();
    public bool[] m_explored;
    public bool[] m_exploredOthers;

    public float SmallZoom
    {
        get => m_smallZoom;
        set => m_smallZoom = Mathf.Clamp(value, m_minZoom, m_maxZoom);
    }

    public float LargeZoom
    {
        get => m_largeZoom;
        set => m_largeZoom = Mathf.Clamp(value, m_minZoom, m_maxZoom);
    }

    public virtual void Awake()
    {
        instance = this;
        m_explored = new bool[m_textureSize * m_textureSize];
        m_exploredOthers = new bool[m_textureSize * m_textureSize];
    }

    public virtual void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public virtual void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        // The Map button opens the big map and closes it again (not while a pin's name is typed).
        if (ZInput.GetButtonDown("Map") && !InTextInput()) SetMapMode(m_mode == MapMode.Large ? MapMode.Small : MapMode.Large);
        UpdateExplore(Time.deltaTime, player);
        UpdateMap(player, Time.deltaTime, false);
        UpdatePins();
    }

    public static bool IsOpen() => instance != null && instance.m_mode == MapMode.Large;

    public static bool InTextInput() => instance != null && instance.m_nameInput != null && instance.m_nameInput.isFocused;

    public void SetMapMode(MapMode mode)
    {
        m_mode = mode;
        m_largeRoot?.SetActive(mode == MapMode.Large);
        m_smallRoot?.SetActive(mode == MapMode.Small);
    }

    public void ShowPointOnMap(Vector3 point)
    {
        SetMapMode(MapMode.Large);
        m_mapOffset = point;
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, PlatformUserID author = default)
    {
        var pin = new PinData
        {
            m_type = type,
            m_name = name ?? "",
            m_pos = pos,
            m_save = save,
            m_checked = isChecked,
            m_ownerID = ownerID,
            m_author = author,
            m_icon = GetSprite(type)
        };
        m_pins.Add(pin);
        m_pinUpdateRequired = true;
        return pin;
    }

    public Sprite GetSprite(PinType type)
    {
        foreach (SpriteData data in m_icons)
            if (data.m_name == type) return data.m_icon;
        return null;
    }

    public void RemovePin(PinData pin)
    {
        if (pin == null) return;
        m_pins.Remove(pin);
        m_pinUpdateRequired = true;
    }

    public PinData GetClosestPinToCursor() => null;

    public void RemovePinUnderPointer()
    {
    }

    public void ClearPins()
    {
        m_pins.RemoveAll(p => p.m_type != PinType.Death);
        m_pinUpdateRequired = true;
    }

    public void UpdatePins()
    {
        m_pinUpdateRequired = false;
    }

    public void UpdateMap(Player player, float dt, bool takeInput)
    {
    }

    public void UpdateExplore(float dt, Player player)
    {
        if (player != null) Explore(player.transform.position, m_exploreRadius);
    }

    public bool Explore(Vector3 p, float radius)
    {
        if (m_explored == null) return false;
        WorldToPixel(p, out int cx, out int cy);
        int r = Mathf.CeilToInt(radius / m_pixelSize);
        bool changed = false;
        for (int y = cy - r; y <= cy + r; y++)
            for (int x = cx - r; x <= cx + r; x++)
            {
                if (x < 0 || y < 0 || x >= m_textureSize || y >= m_textureSize) continue;
                if ((x - cx) * (x - cx) + (y - cy) * (y - cy) > r * r) continue;
                int i = y * m_textureSize + x;
                if (!m_explored[i])
                {
                    m_explored[i] = true;
                    changed = true;
                }
            }
        return changed;
    }

    public bool IsExplored(Vector3 worldPoint)
    {
        if (m_explored == null) return false;
        WorldToPixel(worldPoint, out int x, out int y);
        if (x < 0 || y < 0 || x >= m_textureSize || y >= m_textureSize) return false;
        return m_explored[y * m_textureSize + x] || m_exploredOthers[y * m_textureSize + x];
    }

    public void WorldToPixel(Vector3 p, out int x, out int y)
    {
        int half = m_textureSize / 2;
        x = Mathf.RoundToInt(p.x / m_pixelSize + half);
        y = Mathf.RoundToInt(p.z / m_pixelSize + half);
    }

    public Vector3 ScreenToWorldPoint(Vector3 mousePos) => m_mapOffset;

    public void OnMapLeftClick()
    {
    }

    public void OnMapDblClick()
    {
    }

    public void OnToggleSharedMapData()
    {
        m_showSharedMapData = !m_showSharedMapData;
    }

    public void SaveMapData()
    {
        Game.instance?.GetPlayerProfile()?.SetMapData(GetMapData());
    }

    public byte[] GetMapData()
    {
        var pkg = new ZPackage();
        pkg.Write(m_textureSize);
        for (int i = 0; i < m_explored.Length; i++) pkg.Write(m_explored[i]);
        int saved = 0;
        foreach (PinData pin in m_pins) if (pin.m_save) saved++;
        pkg.Write(saved);
        foreach (PinData pin in m_pins)
        {
            if (!pin.m_save) continue;
            pkg.Write(pin.m_name);
            pkg.Write(pin.m_pos);
            pkg.Write((int)pin.m_type);
            pkg.Write(pin.m_checked);
            pkg.Write(pin.m_ownerID);
        }
        return pkg.GetArray();
    }

    public void LoadMapData()
    {
        byte[] data = Game.instance?.GetPlayerProfile()?.GetMapData();
        if (data == null) return;
        var pkg = new ZPackage(data);
        int size = pkg.ReadInt();
        if (size != m_textureSize) return;
        for (int i = 0; i < m_explored.Length; i++) m_explored[i] = pkg.ReadBool();
        int count = pkg.ReadInt();
        m_pins.Clear();
        for (int i = 0; i < count; i++)
        {
            string name = pkg.ReadString();
            Vector3 pos = pkg.ReadVector3();
            var type = (PinType)pkg.ReadInt();
            bool isChecked = pkg.ReadBool();
            long owner = pkg.ReadLong();
            AddPin(pos, type, name, true, isChecked, owner);
        }
    }
}
