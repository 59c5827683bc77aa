using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValheimMMO.Events;

// Everyone's calendar says the same season. A season colours the forest, and winter brings a very light
// snow that only shows in Meadows and the Black Forest.
//
// Season - chosen in the config (Calendar | Spring | Summer | Autumn | Winter | Off) or read off the
// server's UTC clock, and the server tells every client over ValheimMMO_Season. Autumn leaves stay red
// through winter until spring, then come green again.
//
// Tinting - grass, foliage and heightmap materials are remembered with their colour properties, and those
// colours are scaled by the season from the values first seen. Ground is only tinted while the player is
// in Meadows or the Black Forest. New materials are picked up by a scan every 30s.
//
// Snow - a particle system 9m over the player, with its emitter box 36m wide. It only runs in winter, in
// the Meadows and the Black Forest, outside of interiors, and during flurries read off the server's clock.
// Flipping Visuals off or leaving winter lets it fade out.
public static class Seasons
{
    /// <summary>
    /// The ordinals go over the wire, so the order must stay as it is. RPC_State accepts only 0 to
    /// 4.
    /// </summary>
    public enum Season { None, Spring, Summer, Autumn, Winter }

    public const string StateRpc = "ValheimMMO_Season";       // server -> client: this season's ordinal
    public const string AskRpc = "ValheimMMO_SeasonAsk";      // client -> server: tell me now
    private static ConfigEntry<string> _mode;
    internal static ConfigEntry<bool> Visuals;
    public static int Version { get; private set; }

    /// <summary>
    /// Maps each peer's uid to the season last sent to it.
    /// </summary>
    private static readonly Dictionary<long, int> Told = new();
    private static ZRoutedRpc _serverOn;
    private static ZRoutedRpc _clientOn;
    private static float _nextTell, _retellAt;
    private static Season _told = Season.None;
    private static bool _heard;
    private static float _nextAsk;

    /// <summary>
    /// Months 12, 1 and 2 fall to the default arm, so they are winter.
    /// </summary>
    public static Season FromCalendar(DateTime utc) => utc.Month switch
    {
        3 or 4 or 5 => Season.Spring,
        6 or 7 or 8 => Season.Summer,
        9 or 10 or 11 => Season.Autumn,
        _ => Season.Winter,
    };

    public static string ModeValue => _mode != null ? _mode.Value : "Calendar";

    public static Season Computed()
    {
        var m = (ModeValue ?? "").Trim();
        if (m.Equals("Off", StringComparison.OrdinalIgnoreCase)) return Season.None;
        // "None" parses but falls through, as does any text that isn't a mode. Both end up on the
        // calendar.
        if (Enum.TryParse(m, true, out Season forced) && forced != Season.None) return forced;
        return FromCalendar(DateTime.UtcNow);
    }

    /// <summary>
    /// A solo game or a host is not a realm client. They work the season out themselves.
    /// </summary>
    private static bool RealmClient => ZNet.instance != null && !ZNet.instance.IsServer();
    /// <summary>
    /// A remote client shows no season until the server has told it one.
    /// </summary>
    public static Season Current => RealmClient ? (_heard ? _told : Season.None) : Computed();
    // Solo and host forms aren't remote clients, so they're taken as heard.
    public static bool Heard => !RealmClient || _heard;

    public static void Bind(ConfigFile config)
    {
        _mode = ValheimMMO.Core.ServerConfig.Bind(config, "Seasons", "Mode", "Calendar",
            "Visual seasons for every player. Calendar: spring March-May, summer June-August, autumn September-November, " +
            "winter December-February (UTC). Spring, Summer, Autumn or Winter: that season all year (events, screenshots). " +
            "Off: none. Only colours and light snow; no gameplay effect");
        _mode.SettingChanged += (_, _) => Retell();
        Visuals = config.Bind("Hud", "SeasonalVisuals", true,
            "Seasonal colours on grass, bushes and trees (autumn leaves stay through winter, until spring), and light " +
            "snow in winter in the Meadows and the Black Forest (client-side visuals only)");
    }

    // ---------------- server: everyone hears the same season ----------------

    public static void ServerTick()
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null)
        {
            if (ZNet.instance == null) { Told.Clear(); _serverOn = null; }
            return;
        }
        if (_serverOn != ZRoutedRpc.instance)
        {
            _serverOn = ZRoutedRpc.instance;
            // Each new ZRoutedRpc belongs to a new session. The handler is registered on it once,
            // and Told is cleared so every peer is told again.
            _serverOn.Register(AskRpc, RPC_Ask);
            Told.Clear();
        }

        if (Time.realtimeSinceStartup < _nextTell) return;
        _nextTell = Time.realtimeSinceStartup + 5f;
        if (Time.realtimeSinceStartup >= _retellAt)        // belt and braces; clients can also ask
        {
            _retellAt = Time.realtimeSinceStartup + 120f;
            Told.Clear();
        }

        int season = (int)Computed();
        var peers = ZNet.instance.GetPeers();
        foreach (var peer in peers)
        {
            if (!peer.IsReady()) continue;
            // A peer is only sent the season when it hasn't been told yet or the season has
            // changed.
            if (!Told.TryGetValue(peer.m_uid, out int s) || s != season)
            {
                Told[peer.m_uid] = season;
                var pkg = new ZPackage();
                pkg.Write(season);
                ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, StateRpc, pkg);
            }
        }

        // Peers that left are forgotten, so a peer that rejoins with the same uid is told again.
        foreach (var uid in Told.Keys.Where(uid => peers.All(p => p.m_uid != uid)).ToList())
            Told.Remove(uid);
    }

    private static void RPC_Ask(long sender)
    {
        Told.Remove(sender);
        // The next tick sends at once to the peer that asked instead of waiting out the 5s.
        _nextTell = 0f;
    }

    // Tell everyone afresh, on the next server tick.
    public static void Retell()
    {
        Told.Clear();
        _nextTell = 0f;
    }

    // From the debug RPC: pin the mode and tell the realm now, no restart needed.
    public static string SetMode(string value)
    {
        var v = (value ?? "").Trim();
        var modes = new[] { "Calendar", "Spring", "Summer", "Autumn", "Winter", "Off" };
        var match = modes.FirstOrDefault(m => m.Equals(v, StringComparison.OrdinalIgnoreCase));
        if (match == null) throw new ArgumentException("mode: " + string.Join(" | ", modes));
        if (_mode == null) throw new InvalidOperationException("seasons aren't bound");
        _mode.Value = match;                               // fires the retell handler above
        Retell();
        return match;
    }

    // ---------------- client: hear it, apply it ----------------

    private static void RPC_State(long sender, ZPackage pkg)
    {
        var srv = ZNet.instance?.GetServerPeer();
        // Only the server peer may set the season. Messages from anyone else are ignored.
        if (srv == null || sender != srv.m_uid) return;
        int s = pkg.ReadInt();
        // Anything outside 0..4 is read as None.
        Season season = (Season)(s >= 0 && s <= 4 ? s : 0);
        // Version only goes up the first time a season is heard or when it changes, so a repeated
        // retell costs nothing.
        if (!_heard || season != _told) Version++;
        _told = season;
        _heard = true;
    }

    public static void ClientTick()
    {
        // A headless server has nothing to draw.
        if (ValheimMMO.Core.Headless.Is) return;
        // With no world loaded, the season is forgotten, so a later join starts out unheard.
        if (ZNet.instance == null) { _heard = false; _told = Season.None; }
        if (ZRoutedRpc.instance != null && _clientOn != ZRoutedRpc.instance)
        {
            _clientOn = ZRoutedRpc.instance;
            _clientOn.Register<ZPackage>(StateRpc, RPC_State);
            // The registration is new, so the season has to be heard again.
            _heard = false;
        }
        // Until the server answers, this asks again every 5s.
        if (RealmClient && !_heard && Time.realtimeSinceStartup >= _nextAsk)
        {
            _nextAsk = Time.realtimeSinceStartup + 5f;
            var srv = ZNet.instance.GetServerPeer();
            if (srv != null && ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(srv.m_uid, AskRpc);
        }
        if (Time.time < _nextTick) return;
        _nextTick = Time.time + 1f;

        bool on = Visuals == null || Visuals.Value;
        // When Visuals is off, or a remote client hasn't heard yet, the season is None. That
        // restores the original colours and stops the snow.
        var s = on && Heard ? Current : Season.None;
        bool ground = s != Season.None && GroundBiome();
        // Crossing into or out of Meadows or the Black Forest only redoes ground materials.
        if (ground != _groundOn)
        {
            _groundOn = ground;                      // the ground colour follows the biome
            foreach (var t in Known.Values)
                if (t.Cat == Cat.Ground) ApplyTo(t, s);
        }
        if (s != _applied || on != _appliedOn)
        {
            _applied = s;
            _appliedOn = on;
            ApplyAll(s);
            // ApplyAll has just scanned, so the periodic scan is pushed back.
            _nextScan = Time.time + ScanInterval;
        }
        else if (s != Season.None && Time.time >= _nextScan)
        {
            _nextScan = Time.time + ScanInterval;
            Scan(s);
        }
        Snow.Tick(s == Season.Winter);
    }

    // ---------------- the colouring ----------------

    private enum Cat { Grass, Leaves, Ground }

    private sealed class Tinted
    {
        public Material Mat;
        public Cat Cat;
        public int[] Props;
        public Color[] Orig;                         // colours as first seen, so a season is one Mul away
    }

    private static readonly Dictionary<int, Tinted> Known = new();
    private static readonly HashSet<int> Skipped = new();
    private static Season _applied = Season.None;
    private static bool _appliedOn;
    private static bool _groundOn;                    // player in Meadows or the Black Forest

    // Named as nature (bark, stone, berries) are left out even inside a vegetation shader, eg swamp trees.
    private static readonly Regex NotVegetation = new(
        @"bark|trunk|wood|log|stub|stump|stone|rock|ore|copper|tin|silver|iron|berr|mushroom|thistle|dandelion|carrot|turnip|flax|barley|seed|pickable|fruit|honey|cloud|water|sky|fire|flame|smoke|ice|snow|dung|hay|thatch|roof|rope|cloth",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    // Per-property, inside a foliage material: emissions, spec, rim and fog stay put (red leaves glow).
    // Keep each filter narrow: it's colour props that get scaled.
    private static readonly Regex NotColorProp = new(
        @"emi|spec|rim|fog|shadow|moss|snow|ice|wind|fresnel|glow|water|fire|rain|fade|dist",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    // A vegetation or foliage material is only tinted when its name says it's a plant.
    private static readonly Regex LeafName = new(
        @"leaf|leaves|needle|branch|foliage|bush|shrub|fern|plant|vegetation|birch|beech|oak|pine|fir|ash|yggdrasil|reed|swamp|heath|shoot|tree",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    // What the material says it is. Grass and clutter shaders are grass, heightmap shaders are ground,
    // vegetation and foliage shaders are leaves. Other shaders aren't touched.
    private static bool Classify(Material m, out Cat cat)
    {
        cat = Cat.Leaves;
        var sh = m.shader;
        if (sh == null) return false;
        var s = sh.name ?? "";
        var mn = m.name ?? "";
        if (s.IndexOf("Grass", StringComparison.OrdinalIgnoreCase) >= 0 ||
            s.IndexOf("Clutter", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            // Clutter also covers things that aren't plants; those are left alone by name.
            cat = Cat.Grass;
            return !NotVegetation.IsMatch(mn);
        }
        if (s.IndexOf("Heightmap", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            cat = Cat.Ground;
            return true;
        }
        // A vegetation or foliage shader needs both a plant name and no excluded name.
        return (s.IndexOf("Vegetation", StringComparison.OrdinalIgnoreCase) >= 0 ||
                s.IndexOf("Foliage", StringComparison.OrdinalIgnoreCase) >= 0) &&
               !NotVegetation.IsMatch(mn) && LeafName.IsMatch(mn);
    }

    private static int[] ColorProps(Shader sh)
    {
        var ids = new List<int>();
        int count = sh.GetPropertyCount();
        for (int i = 0; i < count; i++)
        {
            if (sh.GetPropertyType(i) != ShaderPropertyType.Color) continue;
            string name = sh.GetPropertyName(i);
            if (!NotColorProp.IsMatch(name)) ids.Add(Shader.PropertyToID(name));
        }
        return ids.ToArray();
    }

    private static Color Mul(Season s, Cat c)
    {
        switch (s)
        {
            case Season.Spring:
                return c switch
                {
                    Cat.Ground => new Color(0.98f, 1.04f, 0.98f),
                    _          => new Color(0.92f, 1.14f, 0.85f),
                };
            case Season.Summer:
                return c switch
                {
                    Cat.Ground => new Color(1.03f, 1.02f, 0.97f),
                    _          => new Color(1.05f, 1.04f, 0.90f),
                };
            case Season.Autumn:
                return c switch
                {
                    Cat.Grass  => new Color(1.9f,  1.15f, 0.45f),
                    Cat.Leaves => new Color(2.3f,  0.95f, 0.38f),
                    _          => new Color(1.12f, 0.98f, 0.82f),
                };
            case Season.Winter:
                return c switch
                {
                    Cat.Grass  => Color.Lerp(Mul(Season.Autumn, Cat.Grass), new Color(1.55f, 1.7f, 1.9f), 0.35f),
                    Cat.Leaves => Mul(Season.Autumn, Cat.Leaves),                           // leaves stay red
                    _          => new Color(1.28f, 1.32f, 1.42f),
                };
            default:
                // None gives white, and multiplying by white puts back the colours first seen.
                // This is how turning off, or leaving the biome, undoes a tint.
                return Color.white;
        }
    }

    // Ground is only tinted in the Meadows and the Black Forest.
    // Without a player the previous decision stands.
    private static bool GroundBiome()
    {
        var p = Player.m_localPlayer;
        if (p == null) return _groundOn;
        var b = p.GetCurrentBiome();
        return b == Heightmap.Biome.Meadows || b == Heightmap.Biome.BlackForest;
    }

    private static void ApplyTo(Tinted t, Season s)
    {
        if (t.Mat == null) return;
        if (t.Cat == Cat.Ground && !_groundOn) s = Season.None;   // not meadow or black forest -> original colour
        var mul = Mul(s, t.Cat);
        for (int i = 0; i < t.Props.Length; i++)
        {
            var o = t.Orig[i];
            // The colour is always worked out from Orig, so tints never stack. An autumn leaf of
            // (0.4,0.5,0.2) becomes (0.92,0.475,0.076). Alpha is left as it was.
            t.Mat.SetColor(t.Props[i], new Color(o.r * mul.r, o.g * mul.g, o.b * mul.b, o.a));
        }
    }

    private static void ApplyAll(Season s)
    {
        Scan(s);
        foreach (var t in Known.Values) ApplyTo(t, s);
    }

    // Remembered materials that were destroyed are forgotten too, or their instance ids could be reused.
    // Each scan picks up materials made since the last, eg prefabs created at startup.
    private static float _nextScan;
    private const float ScanInterval = 30f;
    private static int _lastFound;

    private static void Scan(Season s)
    {
        foreach (var id in Known.Where(kv => kv.Value.Mat == null).Select(kv => kv.Key).ToList())
            Known.Remove(id);

        var all = Resources.FindObjectsOfTypeAll<Material>();
        _lastFound = all.Length;
        foreach (var m in all)
        {
            if (m == null) continue;
            int id = m.GetInstanceID();
            // A rejected instance id is never classified again, because Skipped is never cleared.
            if (Known.ContainsKey(id) || Skipped.Contains(id)) continue;
            if (!Classify(m, out var cat)) { Skipped.Add(id); continue; }
            int[] props = ColorProps(m.shader);
            // Materials with no colour properties to scale are rejected too.
            if (props.Length == 0) { Skipped.Add(id); continue; }
            var t = new Tinted { Mat = m, Cat = cat, Props = props, Orig = props.Select(p => m.GetColor(p)).ToArray() };
            Known[id] = t;
            if (s != Season.None) ApplyTo(t, s);
        }
    }

    // ---------------- snow ----------------

    // Weather deletes and remakes its GO and materials, so snow doesn't live on a weather child: it's its
    // own object, turned on and off below.
    private static class Snow
    {
        private const float MaxRate = 35f;                  // flakes/s near the player when full
        private const double BlockSeconds = 1200d;
        private const uint ChanceOneIn = 3u;
        private const double StartMin = 60d;
        private const uint StartSpan = 300u;
        private const double DwellMin = 360d;
        private const uint DwellSpan = 240u;
        private static GameObject _go;
        private static ParticleSystem _ps;
        private static Material _mat;                       // kept for the next snow object
        private static float _level, _nextCheck;            // eased 0..1 so it fades in/out

        public static object State() => new {
            why = _why, level = _level,
            rate = _ps == null ? 0f : _ps.emission.rateOverTime.constant,
        };

        public static void Tick(bool winter)
        {
            if (Time.time < _nextCheck) return;
            _nextCheck = Time.time + 1f;
            var p = Player.m_localPlayer;
            float target = 0f;
            if (!winter) _why = "not winter";
            else if (p == null) _why = "no player";
            else
            {
                var b = p.GetCurrentBiome();
                if (b != Heightmap.Biome.Meadows && b != Heightmap.Biome.BlackForest) _why = $"biome {b}";
                // No snow indoors, where it would fall through the roof.
                else if (p.InInterior()) _why = "interior";
                else if (!Falling()) _why = "clear";
                else { target = 1f; _why = "snowing"; }
            }
            _level = Mathf.MoveTowards(_level, target, 0.25f);     // four seconds either way
            // The snow object is only made the first time snow is wanted.
            if (_level <= 0f && _go == null) return;
            if (_go == null) Create();
            if (_go == null) return;
            // A new local player gets the emitter moved onto it.
            if (p != null && _go.transform.parent != p.transform)
            {
                _go.transform.SetParent(p.transform, false);       // follows the player
                _go.transform.localPosition = new Vector3(0f, 9f, 0f);
            }
            var e = _ps.emission;
            e.rateOverTime = MaxRate * _level;
            if (_level <= 0f && _ps.isPlaying) _ps.Stop(false, ParticleSystemStopBehavior.StopEmitting); // melt away
            else if (_level > 0f && !_ps.isPlaying) _ps.Play();
        }

        // A spell of snowfall. Reads the server's clock, so every player gets the same answer. Each
        // 20 min block has a one in three chance of a flurry, starting 1 to 6 minutes in and lasting
        // 6 to 10 minutes.
        private static bool Falling()
        {
            if (ZNet.instance == null) return false;
            double t = ZNet.instance.GetTimeSeconds();
            long block = (long)(t / BlockSeconds);
            // Knuth's multiplicative hash of the block number, kept to its low 32 bits. Every
            // client reading the same server time gets the same h, and different bit ranges of h
            // pick the chance, the start and the length.
            uint h = (uint)(block * 2654435761L & 0xFFFFFFFF);
            // Bits 8 and up decide whether there is a flurry: about one block in three has one.
            if ((h >> 8) % ChanceOneIn != 0) return false;
            double inBlock = t - block * BlockSeconds;
            // The latest a flurry can end is 60+299 start plus 360+239 dwell, so 958s. That is
            // under the 1200s block, so a flurry never runs into the next block.
            double start = StartMin + (h >> 16) % StartSpan;
            double dwell = DwellMin + (h >> 4) % DwellSpan;
            return inBlock >= start && inBlock < start + dwell;
        }

        /// <summary>
        /// The reason for the current snow state, shown by the probe.
        /// </summary>
        private static string _why = "off";

        private static void Create()
        {
            _go = new GameObject("ValheimMMO_Snow");
            // The object is kept across scene loads.
            UnityEngine.Object.DontDestroyOnLoad(_go);
            _ps = _go.AddComponent<ParticleSystem>();
            _ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = _ps.main;
            // Flakes are simulated in world space, so they keep falling where they spawned instead
            // of sliding along as the player walks.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(7f);
            // Flakes start with no speed. The drift comes from velocity over lifetime and the
            // small gravity.
            main.startSpeed = new ParticleSystem.MinMaxCurve(0f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.1f);
            main.startColor = new Color(1f, 1f, 1f, 0.6f);
            main.gravityModifier = 0.06f;
            // At full rate, 35 flakes/s with a 7s lifetime is about 245 live flakes, which stays
            // under this cap of 350.
            main.maxParticles = 350;

            var em = _ps.emission;
            em.rateOverTime = 0f;

            var shape = _ps.shape;                          // over a tent and its storage box, boats, cauldron
            shape.shapeType = ParticleSystemShapeType.Box;
            // The 36m box is centred on the emitter, so flakes spawn up to 18m to each side of the
            // player.
            shape.scale = new Vector3(36f, 1f, 36f);

            var vol = _ps.velocityOverLifetime;
            vol.enabled = true;
            vol.space = ParticleSystemSimulationSpace.World;
            vol.x = new ParticleSystem.MinMaxCurve(-0.4f, 0.4f);
            vol.y = new ParticleSystem.MinMaxCurve(-0.9f, -0.5f);
            vol.z = new ParticleSystem.MinMaxCurve(-0.4f, 0.4f);

            var rend = _go.GetComponent<ParticleSystemRenderer>();
            rend.renderMode = ParticleSystemRenderMode.Billboard;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.receiveShadows = false;
            // Each name is tried in turn. If none is found, the renderer keeps its default
            // material.
            var shader = Shader.Find("Legacy Shaders/Particles/Alpha Blended")
                         ?? Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default");
            if (_mat == null && shader != null)
            {
                _mat = new Material(shader) { name = "ValheimMMO_Snowflake" };
                _mat.mainTexture = Dot();
            }
            if (_mat != null) rend.sharedMaterial = _mat;
            _ps.Play();
        }

        private static Texture2D Dot()                      // white round puff, fades at the edge
        {
            var tex = new Texture2D(16, 16, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, name = "ValheimMMO_SnowDot" };
            for (int y = 0; y < 16; y++)
                for (int x = 0; x < 16; x++)
                {
                    // Distance from the texture centre, scaled by 8. The middle pixel (7,7) gets
                    // alpha about 0.91, an edge pixel (0,7) gets about 0.06, and a corner (0,0)
                    // gets 0.
                    float r = Mathf.Sqrt((x - 7.5f) * (x - 7.5f) + (y - 7.5f) * (y - 7.5f)) / 8f;
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(1f - r)));
                }
            // No mipmaps. The pixel copy in CPU memory is released once the texture is uploaded.
            tex.Apply(false, true);
            return tex;
        }
    }

    public static object Probe(bool listAll)
    {
        return new {
            mode = ModeValue,
            computed = FromCalendar(DateTime.UtcNow).ToString(),
            current = Current.ToString(),
            heard = Heard,
            visuals = Visuals == null || Visuals.Value,
            applied = _applied.ToString(),
            materialsSeen = _lastFound,
            known = Known.Count,
            skipped = Skipped.Count,
            snow = Snow.State(),
            groups = Known.Values.Where(t => t.Mat != null)           // destroyed ones stay listed until next scan
                .GroupBy(t => t.Cat + "|" + t.Mat.shader.name)
                .Select(g => new {
                    cat = g.Key,
                    count = g.Count(),
                    props = g.First().Props.Length,
                    sample = g.Select(t => t.Mat.name).Take(listAll ? 60 : 5).ToArray(),
                }).ToArray(),
        };
    }

    public static object Rescan()
    {
        // -1 is never a real season, so the next tick differs from _applied and reapplies every
        // material. Setting _nextTick to 0 skips the one-second wait.
        _applied = (Season)(-1);
        _nextTick = 0f;
        ClientTick();
        return Probe(false);
    }

    // ---------------- client timer ----------------

    private static float _nextTick;
}
