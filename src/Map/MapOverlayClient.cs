using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using ValheimMMO.UI;

namespace ValheimMMO.Map
{
    /// <summary>Draws map-overlay data onto the map's own pin system, where Valheim already knows
    /// how to scale it (minimap and world map alike), zoom it, fade it, and let you click it. Our
    /// part is only the pins themselves: the right sprite, the right name, the right place and the
    /// idea of when they should be there at all.
    ///
    /// Allies are a moving list that is replaced wholesale as the server decides; we keep pins for
    /// them under keys and move the existing ones rather than building fresh pins every second.
    /// Our own stuff, by contrast, is a change list: pins come with the rows and leave when the
    /// row does.</summary>
    public static class MapOverlayClient
    {
        public static ConfigEntry<bool> _allies;
        public static ConfigEntry<bool> _owned;
        private static ZRoutedRpc _registeredOn;
        private static float _next;
        /// <summary>What we want on the map right now, built from scratch on every sync: one entry
        /// per pin, under the key its pin is kept by.</summary>
        private sealed class Want
        {
            /// <summary>
            /// Positions use the server's integer x and z, with height fixed at 0.
            /// </summary>
            public Vector3 Pos;
            public Sprite Icon;
            public string Name;
            /// <summary>
            /// Zero means a plain icon pin; above zero means an area pin of that world size.
            /// </summary>
            public float WorldSize;
        }

        /// <summary>The pins this class has put on the map, by key.</summary>
        private static readonly Dictionary<string, Minimap.PinData> Pins = new Dictionary<string, Minimap.PinData>();
        /// <summary>A party member is drawn on Valheim's own player pin picture, in blue.</summary>
        private static readonly Color PartyBlue = new Color(0.30f, 0.70f, 1f);
        private static readonly Color GuildGreen = new Color(0.35f, 0.90f, 0.45f);
        private static readonly Color WardGold = new Color(0.95f, 0.75f, 0.25f);
        private static readonly Color PortalViolet = new Color(0.65f, 0.40f, 1f);
        private static readonly Color ShipBlue = new Color(0.45f, 0.70f, 0.95f);
        private static readonly Color CartBrown = new Color(0.80f, 0.55f, 0.30f);

        public static readonly List<MapOverlayServer.Ally> Allies = new List<MapOverlayServer.Ally>();
        public static readonly List<MapOverlayServer.Owned> OwnedList = new List<MapOverlayServer.Owned>();

        /// <summary>The keys of our pins, for the field border to ask which map marks are which.</summary>
        public static IEnumerable<string> PinKeys { get { return Pins.Keys; } }
        /// <summary>
        /// These are bumped on every packet, even one identical to the last.
        /// </summary>
        public static int AlliesVersion;
        public static int OwnedVersion;
        private static Sprite _party;
        private static Sprite _guild;
        private static Sprite _ward;
        private static Sprite _portal;
        private static Sprite _ship;
        private static Sprite _cart;
        private static Sprite _wardArea;

        public static void Bind(ConfigFile config)
        {
            _allies = config.Bind("Hud", "MapAllies", true, "Party and guild members on the minimap and map (the server tells your game where they are)");
            _owned = config.Bind("Hud", "MapOwned", true, "Your own wards, portals, ships and carts on the minimap and map");
        }

        public static void Tick()
        {
            // Not connected to a server (or hosting it ourselves): there's nothing to talk to.
            // Clearing happens exactly once, when the registration goes away, rather than on
            // every frame until then.
            if (ZRoutedRpc.instance == null || ZNet.instance == null || ZNet.instance.IsServer())
            {
                // Sync with both lists empty wants nothing, so it removes every pin and leaves
                // Pins empty. After that, this branch stays quiet until something registers again.
                if (_registeredOn != null || Pins.Count > 0)
                {
                    _registeredOn = null;
                    Allies.Clear();
                    OwnedList.Clear();
                    Sync();
                }
                return;
            }
            // Registering lives here and not where sending happens, because a registration
            // belongs to one RPC instance and an instance is what each world gets on its own.
            if (_registeredOn != ZRoutedRpc.instance)
            {
                // Lists from a previous world are dropped, so its allies and rows never show in
                // the new one.
                _registeredOn = ZRoutedRpc.instance;
                Allies.Clear();
                OwnedList.Clear();
                _registeredOn.Register<ZPackage>("ValheimMMO_MapAllies", RPC_Allies);
                _registeredOn.Register<ZPackage>("ValheimMMO_MapOwned", RPC_Owned);
            }
            if (Time.time < _next)
            {
                return;
            }
            // Outside of RPC arrivals, the map is refreshed at most once a second.
            _next = Time.time + 1f;
            Sync();
        }

        private static void RPC_Allies(long sender, ZPackage pkg)
        {
            Allies.Clear();
            int n = pkg.ReadInt();
            // A negative count reads nothing. Past 40 entries the rest of the package is left
            // unread.
            for (int i = 0; i < n && i < 40; i++)
            {
                // Fields are read in the order the server writes them: name, flags, x, z. Owned
                // rows use a different order.
                Allies.Add(new MapOverlayServer.Ally { Name = pkg.ReadString(), Flags = pkg.ReadByte(), X = pkg.ReadInt(), Z = pkg.ReadInt() });
            }
            AlliesVersion++;
            // Setting _next to 0 makes the next Tick pass the throttle and call Sync immediately.
            _next = 0; // sync now rather than wait out the second
        }

        private static void RPC_Owned(long sender, ZPackage pkg)
        {
            OwnedList.Clear();
            int n = pkg.ReadInt();
            for (int i = 0; i < n && i < 200; i++)
            {
                // Read order for owned rows is kind, label, x, z.
                OwnedList.Add(new MapOverlayServer.Owned { Kind = pkg.ReadByte(), Label = pkg.ReadString(), X = pkg.ReadInt(), Z = pkg.ReadInt() });
            }
            OwnedVersion++;
            _next = 0;
        }

        /// <summary>Make the map agree with what the server has said, without disturbing pins that
        /// have not changed: allies move their existing pin rather than being rebuilt, and our own
        /// stuff comes and goes with its rows.</summary>
        private static void Sync()
        {
            Dictionary<string, Want> want = new Dictionary<string, Want>();
            if (Player.m_localPlayer != null && Minimap.instance != null)
            {
                // A null entry (Bind not yet called) counts as enabled. The same holds for _owned
                // below.
                if (_allies == null || _allies.Value)
                {
                    foreach (MapOverlayServer.Ally a in Allies)
                    {
                        // Allies are keyed by name, so two entries with the same name collapse
                        // into one pin, and the last one wins.
                        want["ally:" + a.Name] = new Want
                        {
                            Pos = new Vector3(a.X, 0, a.Z), Icon = (a.Flags & 1) != 0 ? Party() : Guild(), Name = a.Name
                        };
                    }
                }
                if (_owned == null || _owned.Value)
                {
                    for (int i = 0; i < OwnedList.Count; i++)
                    {
                        MapOverlayServer.Owned o = OwnedList[i];
                        // Keys carry the row index, so they follow list order. If a row is
                        // dropped, every later row shifts to a new index. A row keeps its pin only
                        // if its kind is unchanged, and is just moved only if its label also
                        // matches the pin it now lands on.
                        want[string.Format("own:{0}:{1}", o.Kind, i)] = new Want { Pos = new Vector3(o.X, 0, o.Z), Icon = IconOf(o.Kind), Name = o.Label };
                        if (o.Kind == 0)
                        {
                            // The protection itself, drawn under the pin at the 64 m the server enforces.
                            want["own:area:" + i] = new Want { Pos = new Vector3(o.X, 0, o.Z), Icon = WardArea(), Name = "", WorldSize = 64f };
                        }
                    }
                }
            }
            // Pins is dropped without RemovePin, because there is no map left to remove pins from.
            if (Minimap.instance == null)
            {
                // The map is not open and not built: nothing of ours anywhere.
                Pins.Clear();
                return;
            }
            // Pins we no longer want are removed.
            foreach (string key in Pins.Keys.Where(k => !want.ContainsKey(k)).ToList())
            {
                Minimap.instance.RemovePin(Pins[key]);
                Pins.Remove(key);
            }
            foreach (KeyValuePair<string, Want> kv in want)
            {
                Minimap.PinData pin;
                // A pin is reused only while its sprite and name are unchanged. A guild colour
                // change gives a different cached sprite, and that forces a remove and re-add
                // rather than a move.
                if (Pins.TryGetValue(kv.Key, out pin) && pin.m_icon == kv.Value.Icon && pin.m_name == kv.Value.Name)
                {
                    pin.m_pos = kv.Value.Pos; // the same thing, moved: the UI follows, no rebuild
                }
                else
                {
                    // When TryGetValue misses, pin is left null. A non-null pin here means the key
                    // exists but its sprite or name changed.
                    if (pin != null)
                    {
                        Minimap.instance.RemovePin(pin);
                    }
                    // Area pins are PinType.EventArea, which Valheim scales by m_worldSize.
                    pin = Minimap.instance.AddPin(kv.Value.Pos, kv.Value.WorldSize > 0 ? Minimap.PinType.EventArea : Minimap.PinType.Icon3, kv.Value.Name, false, false, 0L);
                    pin.m_icon = kv.Value.Icon;
                    // Zero for icon pins; only area pins carry a size.
                    pin.m_worldSize = kv.Value.WorldSize;
                    Pins[kv.Key] = pin;
                }
            }
        }

        /// <summary>
        /// Kind 0 is a ward, 1 a portal, 2 a ship. Any other value falls through to the cart icon.
        /// </summary>
        internal static Sprite IconOf(byte kind)
        {
            switch (kind)
            {
                case 0: return Ward();
                case 1: return Portal();
                case 2: return ShipIcon();
                default: return Cart();
            }
        }

        internal static Sprite Party()
        {
            // Valheim's own player pin on a disc, in the party colour.
            return MapIcons.OnDisc("MMO_MapParty",
                () => MapIcons.PinSprite(Minimap.PinType.Player),
                PartyPainted, PartyBlue, "pin Player", PartyBlue);
        }

        /// <summary>The player pin on a disc in the guild's colour, green when it has none.
        /// Cached per colour.</summary>
        internal static Sprite Guild()
        {
            // A null guild state or a negative colour means no guild colour, which falls back to
            // green. Each colour gets its own cache key, e.g. colour 3 becomes "MMO_MapGuild_3".
            int c = ValheimMMO.Guilds.GuildClient.State != null ? ValheimMMO.Guilds.GuildClient.State.Colour : -1;
            Color col = c >= 0 ? ValheimMMO.Guilds.GuildPerks.ColorOf(c) : GuildGreen;
            return MapIcons.OnDisc("MMO_MapGuild" + (c >= 0 ? "_" + c : ""), () => MapIcons.PinSprite(Minimap.PinType.Player), GuildPainted, col, "pin Player", col);
        }

        /// <summary>The ward protection area, built once: a gold edge around a faint gold fill.</summary>
        internal static Sprite WardArea()
        {
            if (_wardArea != null)
            {
                return _wardArea;
            }
            Color edge = new Color(WardGold.r, WardGold.g, WardGold.b, 0.9f);
            Color fill = new Color(WardGold.r, WardGold.g, WardGold.b, 0.12f);
            // 128 x 128 = 16384 pixels. The edge is the outer 3 pixels on each side: x or y below
            // 3, or 125 and up.
            Color[] px = new Color[128 * 128];
            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    bool border = x < 3 || y < 3 || x >= 125 || y >= 125;
                    px[y * 128 + x] = border ? edge : fill;
                }
            }
            Texture2D tex = new Texture2D(128, 128, TextureFormat.RGBA32, false) { name = "MMO_MapWardArea" };
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.SetPixels(px);
            // No mipmaps, and the CPU-side copy is released. The pixels cannot be read back or
            // changed afterwards.
            tex.Apply(false, true);
            // The sprite lives on in a static field, so the texture must survive unused-asset
            // unloading.
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // A centred pivot puts the middle of the square on the ward's position.
            _wardArea = Sprite.Create(tex, new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f), 100f);
            return _wardArea;
        }

        internal static Sprite Ward() => MapIcons.OnDisc("MMO_MapWard", "guard_stone", WardPainted, WardGold);

        internal static Sprite Portal() => MapIcons.OnDisc("MMO_MapPortal", "portal_wood", PortalPainted, PortalViolet);

        internal static Sprite ShipIcon() => MapIcons.OnDisc("MMO_MapShip", "Karve", ShipPainted, ShipBlue);

        internal static Sprite Cart() => MapIcons.OnDisc("MMO_MapCart", "Cart", CartPainted, CartBrown);

        private static Sprite Person(string name, Color c)
        {
            // A head and shoulders on a disc in the given colour.
            return IconPaint.Paint(name, new[] {
                new IconPaint.Layer { Shape = IconPaint.Ellipse(64, 64, 44, 44), Color = c, Outline = 6 },
                new IconPaint.Layer { Shape = IconPaint.Ellipse(64, 46, 15, 15), Color = Color.white, Outline = 0, Shade = 0 },
                new IconPaint.Layer { Shape = IconPaint.Above(IconPaint.Ellipse(64, 98, 28, 28), 90), Color = Color.white, Outline = 0, Shade = 0 },
            }, false);
        }

        /// <summary>
        /// Painted once and kept, so every later call returns the same sprite.
        /// </summary>
        private static Sprite PartyPainted() => _party != null ? _party : (_party = Person("MMO_MapParty", PartyBlue));

        private static Sprite GuildPainted() => _guild != null ? _guild : (_guild = Person("MMO_MapGuild", GuildGreen));

        private static Sprite WardPainted() => _ward != null ? _ward : (_ward = IconPaint.Paint("MMO_MapWard", new[] {
            new IconPaint.Layer { Shape = IconPaint.Union(IconPaint.RoundRect(26, 16, 102, 80, 10), IconPaint.Ellipse(64, 78, 38, 38)), Color = new Color(0.95f, 0.75f, 0.25f), Outline = 6 },
            new IconPaint.Layer { Shape = IconPaint.Ellipse(64, 56, 16, 16), Color = Color.white, Outline = 0, Shade = 0 },
        }, false));
        private static Sprite PortalPainted() => _portal != null ? _portal : (_portal = IconPaint.Paint("MMO_MapPortal", new[] {
            new IconPaint.Layer { Shape = IconPaint.Band(64, 64, 44, 50, 26), Color = new Color(0.65f, 0.40f, 1), Outline = 5 },
            new IconPaint.Layer { Shape = IconPaint.Ellipse(64, 64, 9, 14), Color = new Color(0.85f, 0.75f, 1), Outline = 0, Shade = 0 },
        }, false));
        private static Sprite ShipPainted() => _ship != null ? _ship : (_ship = IconPaint.Paint("MMO_MapShip", new[] {
            new IconPaint.Layer { Shape = IconPaint.Above(IconPaint.Ellipse(64, 78, 52, 40), 92), Color = new Color(0.65f, 0.45f, 0.25f), Outline = 6 },
            new IconPaint.Layer { Shape = IconPaint.RoundRect(61, 14, 67, 84, 2), Color = new Color(0.40f, 0.28f, 0.15f), Outline = 3 },
            new IconPaint.Layer { Shape = IconPaint.RoundRect(70, 22, 100, 70, 6), Color = new Color(0.95f, 0.92f, 0.85f), Outline = 4 },
        }, false));
        private static Sprite CartPainted() => _cart != null ? _cart : (_cart = IconPaint.Paint("MMO_MapCart", new[] {
            new IconPaint.Layer { Shape = IconPaint.RoundRect(20, 30, 108, 84, 8), Color = new Color(0.65f, 0.45f, 0.25f), Outline = 6 },
            new IconPaint.Layer { Shape = IconPaint.Ellipse(40, 96, 17, 17), Color = new Color(0.30f, 0.22f, 0.14f), Outline = 5 },
            new IconPaint.Layer { Shape = IconPaint.Ellipse(88, 96, 17, 17), Color = new Color(0.30f, 0.22f, 0.14f), Outline = 5 },
        }, false));
    }
}
