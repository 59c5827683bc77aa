using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.UI;
using ValheimMMO.World.Builds;

namespace ValheimMMO.World;

// =================================================================
//  The client's half of FlightNodes.
//
//  It asks the server for the sites and for which of them this player
//  has found. Every site within range gets a stand: a stone post on a
//  ring of blocks with a brazier on top, rested on the lowest ground
//  under it. Found sites get a minimap pin, and touching a stand opens
//  the flight dialog.
// =================================================================
public static class FlightNodeClient
{
    public static readonly Color Glow = new Color(0.35f, 0.9f, 0.85f);

    // Out range is the long one, so a stand does not blink in and out
    // at the edge of someone walking.
    public const float SpawnRange = 160f;
    public const float DropRange = 320f;
    public const float LabelRange = 14f;

    public class Shrine
    {
        public FlightNode Site;
        public GameObject Root;
        public Transform Stone;
        public int Pieces, Missing;
        public float GroundY;
        public bool LabelShown;
        public Minimap.PinData Pin;
        public Vector3 StonePos;
        public readonly List<Light> Lights = new();
        public string Status = "far";
    }

    public static readonly Dictionary<string, Shrine> Standing = new();
    /// <summary>
    /// Found ignores case in site ids.
    /// </summary>
    public static readonly HashSet<string> Found = new(StringComparer.OrdinalIgnoreCase);
    public static readonly List<string> Log = new();

    public static bool GotSites, GotState;
    public static int SitesReceived, StatesReceived;
    public static string LastMessage = "";
    /// <summary>
    /// All three start at zero, so the first Tick asks for sites and state at once.
    /// </summary>
    private static float _nextAskSites, _nextHello, _nextTick;
    private static Minimap _pinsOn;
    /// <summary>
    /// -1 marks the mask as not yet resolved; Masks fills it once.
    /// </summary>
    private static int _groundMask = -1;

    public const string GlowHex = "#7fe3d8";

    /// <summary>
    /// Only the newest 40 lines are kept; the oldest is dropped first.
    /// </summary>
    private static void Note(string line)
    {
        Log.Add(line);
        if (Log.Count > 40) Log.RemoveAt(0);
    }

    // ------- the build ----------------------------------------------
    public const string PillarChain =
        "stone_pillar|stone_wall_1x1|Piece_grausten_pillar_4m|blackmarble_column_2";
    public const string BlockChain = "stone_wall_1x1|stone_wall_2x1|stone_wall_4x2";
    public const string BrazierChain = "piece_brazierfloor01|piece_groundtorch|piece_groundtorch_wood";

    public static void Tick()
    {
        Player me = Player.m_localPlayer;
        if (ZRoutedRpc.instance == null || me == null || ZoneSystem.instance == null
            || ZNetScene.instance == null || !FlightNodes.On)
        {
            // Leaving the world or switching FlightNodes off wipes stands, pins, found sites and
            // told sites, so the next session starts from fresh replies.
            if (Standing.Count > 0 || Found.Count > 0 || GotSites) Clear();
            return;
        }
        // A dedicated server builds no stands and sends no requests.
        if (ZNet.instance != null && ZNet.instance.IsDedicated()) return;

        if (Time.time >= _nextAskSites)
        {
            // Asks every 5 s until the first list arrives, then every 60 s.
            _nextAskSites = Time.time + (GotSites ? 60f : 5f);
            Send("sites");
        }
        if (Time.time >= _nextHello)
        {
            // Every 5 s until the first state arrives, then every 45 s.
            _nextHello = Time.time + (GotState ? 45f : 5f);
            Send("hello");
        }
        if (Time.time < _nextTick) return;
        // Stand and pin work runs at most every half second.
        _nextTick = Time.time + 0.5f;

        Vector3 at = me.transform.position;
        foreach (FlightNode w in FlightNodes.Offered)
        {
            double d = Utils.DistanceXZ(at, w.Pos);
            Standing.TryGetValue(w.Id, out Shrine s);
            // A stand that is gone or whose site has moved is rebuilt.
            if (s != null && (s.Root == null || s.Site.Id != w.Id || Utils.DistanceXZ(s.Site.Pos, w.Pos) > 1f))
            {
                Drop(s);
                Standing.Remove(w.Id);
                s = null;
            }
            if (s != null)
            {
                // A stand is kept out to 320 m but is only built inside 160 m. One built at 150 m
                // lasts until the player is past 320 m.
                if (d > DropRange)
                {
                    Drop(s);
                    Standing.Remove(w.Id);
                    continue;
                }
                Label(s);
                continue;
            }
            if (d >= SpawnRange)
                continue;
            // Both the site's zone and a point 24 m off diagonally must be loaded, so the ground
            // under the stand is there to sample.
            if (!ZoneSystem.instance.IsZoneLoaded(w.Pos)
                || !ZoneSystem.instance.IsZoneLoaded(w.Pos + new Vector3(24, 0, 24)))
                continue;
            s = Place(w);
            // A stand that found no ground is not stored, so it is tried again on a later tick.
            if (s != null) Standing[w.Id] = s;
            if (s != null) Label(s);
        }
        // Stands whose site is no longer known go
        foreach (string id in Standing.Keys.Where(id => FlightNodes.Find(id) == null).ToList())
        {
            Drop(Standing[id]);
            Standing.Remove(id);
        }
        // Pins whose site is no longer known go too
        foreach (string id in _pinned.Keys.Where(id => FlightNodes.Find(id) == null).ToList())
        {
            if (Minimap.instance != null) Minimap.instance.RemovePin(_pinned[id]);
            _pinned.Remove(id);
        }
        Pins();
    }

    private static void Clear()
    {
        foreach (Shrine s in Standing.Values) { Drop(s); Unpin(s); }
        if (Minimap.instance != null)
            foreach (Minimap.PinData p in _pinned.Values) Minimap.instance.RemovePin(p);
        _pinned.Clear();
        Standing.Clear();
        Found.Clear();
        // Told is emptied so the offered sites come only from the next reply.
        FlightNodes.Told.Clear();
        GotSites = GotState = false;
        // A null map makes Pins treat the next minimap as new.
        _pinsOn = null;
    }

    private static void Masks()
    {
        if (_groundMask == -1)
            _groundMask = LayerMask.GetMask("terrain", "Default", "static_solid");
    }

    public static float? GroundHeight(Vector3 p)
    {
        Masks();
        // The ray starts 40 above the point and runs 120, so it finds ground from 40 above to 80
        // below. Trigger colliders are ignored.
        if (!Physics.Raycast(new Vector3(p.x, p.y + 40f, p.z), Vector3.down,
                out RaycastHit h, 120f, _groundMask, QueryTriggerInteraction.Ignore))
            return null;
        return h.point.y;
    }

    // Corner sample: a block that sits on one high corner of a sloped site
    // is buried on the other three. Sampling the footprint makes it rest
    // on its lowest footing instead, which is the whole rule for a stone.
    public static float? LowestGround(Vector3 centre, float halfX, float halfZ, Quaternion rot, float refY)
    {
        float? low = null;
        foreach (Vector2 c in new[] { Vector2.zero, new Vector2(halfX, halfZ), new Vector2(-halfX, halfZ),
            new Vector2(halfX, -halfZ), new Vector2(-halfX, -halfZ) })
        {
            Vector3 o = centre + rot * new Vector3(c.x, 0f, c.y);
            // Every corner is cast from the same reference height, not from its own y.
            float? g = GroundHeight(new Vector3(o.x, refY, o.z));
            if (g.HasValue && (!low.HasValue || g.Value < low.Value)) low = g;
        }
        return low;
    }

    private static Shrine Place(FlightNode w)
    {
        // One ground sample under the stand; no ground, no stand.
        float? sampled = GroundHeight(new Vector3(w.Pos.x, w.Pos.y + 6f, w.Pos.z));
        if (!sampled.HasValue) return null;
        var s = new Shrine
        {
            Site = w,
            GroundY = sampled.Value,
            StonePos = new Vector3(w.Pos.x, sampled.Value, w.Pos.z),
        };
        s.Root = new GameObject("ValheimMMO_FlightPerch_" + w.Id);
        s.Root.transform.position = s.StonePos;
        var stone = s.Root.AddComponent<FlightPerchStone>();   // the hover and interact target
        stone.Site = w;

        Quaternion frame = Quaternion.Euler(0f, w.Yaw, 0f);
        // Four blocks round the post, one to each side.
        Vector3 today = s.StonePos;
        foreach (float a in new[] { 0f, 90f, 180f, 270f })
        {
            Quaternion face = frame * Quaternion.Euler(0f, a, 0f);
            Fit(s, BlockChain, today + face * Vector3.forward * 1.9f, face,
                new Vector3(1.9f, 0.55f, 0.6f), solid: true, out _);
        }
        // The post, with the brazier standing on its top.
        GameObject staff = Fit(s, PillarChain, today, frame,
            new Vector3(1f, 3.2f, 1f), solid: true, out float top);
        // With no post there is no brazier and no Stone, so Label never shows a name for this
        // stand.
        if (staff != null)
        {
            s.Stone = staff.transform;
            GameObject fire = Fit(s, BrazierChain,
                new Vector3(today.x, top, today.z), frame, Vector3.zero,
                solid: false, out _, uniform: 1.2f);
            if (fire != null) Tint(s, fire);
        }
        // The light sits 4.2 above the ground, with range 14 and intensity 1.4.
        PointLight(s, today + Vector3.up * 4.2f, 14f, 1.4f);

        // Moved and scaled pieces are pushed to the physics scene now, so raycasts in this frame
        // see them.
        Physics.SyncTransforms();
        s.Status = $"placed: {s.Pieces} pieces" + (s.Missing > 0 ? $", {s.Missing} missing" : "");
        Plugin.Log.LogInfo($"FlightNodes: {w.Name} stands at {w.Pos.x:0}, {w.Pos.z:0} on ground {s.GroundY:0.0} ({s.Status})");
        return s;
    }

    // Places the first prefab of a chain that exists, scaled to size (or
    // uniformly when size is zero) and centred on the spot. Records the top
    // surface so a piece above can rest on the real prefab geometry.
    // Returns the instance, or null when nothing could be placed.
    private static GameObject Fit(Shrine s, string chain, Vector3 at, Quaternion rot, Vector3 size, bool solid, out float top, float uniform = 1f)
    {
        top = at.y;
        var shape = ValheimMMO.World.Builds.PieceShape.Of(chain);
        // Every piece that cannot be found or spawned adds one to Missing, which the placement
        // status reports.
        if (!shape.Found) { s.Missing++; return null; }

        // Mesh bounds when the shape has them, its box otherwise.
        bool mesh = shape.MeshMax != shape.MeshMin;
        Vector3 mn = mesh ? shape.MeshMin : shape.Min;
        Vector3 mx = mesh ? shape.MeshMax : shape.Max;
        Vector3 cur = mx - mn;
        // A bound under 0.05 on any axis is replaced by a unit box, centred in x/z with its bottom
        // at zero.
        if (cur.x < 0.05f || cur.y < 0.05f || cur.z < 0.05f) { cur = Vector3.one; mn = new Vector3(-0.5f, 0, -0.5f); }

        // A piece that is long along z is turned a quarter, so the wanted
        // length runs along its own long axis.
        Vector3 want = size;
        // For example, a block 1 × 2 × 4 long in z is turned, and the wanted size 1.9 × 0.55 × 0.6
        // becomes 0.6 × 0.55 × 1.9. That gives a scale of 0.6, 0.275, 0.475. A uniform fit (size
        // zero) is never turned.
        if (size != Vector3.zero && cur.z > cur.x * 1.5f)
        {
            rot = rot * Quaternion.Euler(0f, 90f, 0f);
            want = new Vector3(size.z, size.y, size.x);
        }
        // For example, a post 0.5 × 4 × 0.5 fitted to 1 × 3.2 × 1 is scaled by 2, 0.8, 2.
        Vector3 scale = size == Vector3.zero
            ? Vector3.one * uniform
            : new Vector3(want.x / cur.x, want.y / cur.y, want.z / cur.z);
        Vector3 now = Vector3.Scale(cur, scale);

        // Solid pieces, and dressing set on the ground, rest on their
        // lowest footing.
        float top0 = at.y;
        // Solid pieces rest on their footprint, and so does uniform dressing set at ground level.
        if (solid || (size == Vector3.zero && at.y <= s.GroundY + 0.01f))
        {
            float? low = LowestGround(at, now.x * 0.5f, now.z * 0.5f,
                rot, s.GroundY);
            // The piece sinks 0.08 below its lowest footing so no gap shows on the low side. With
            // no ground hit, it stays at the given height.
            if (low.HasValue) top0 = low.Value - 0.08f;
        }
        Vector3 place = new Vector3(at.x, top0, at.z);

        // This offset moves the prefab so that the x/z centre and the bottom of its bounds,
        // rotated and scaled, land on the placed point.
        Vector3 centerOffset = rot * Vector3.Scale(new Vector3((mn.x + mx.x) * 0.5f,
            mn.y, (mn.z + mx.z) * 0.5f), scale);
        var go = ValheimMMO.World.LocalPrefab.Spawn(shape.Name, place - centerOffset, rot,
            ValheimMMO.World.Builds.CampBuilder.PrepareVisuals);
        if (go == null) { s.Missing++; return null; }
        // The true flag keeps the world placement already set.
        go.transform.SetParent(s.Root.transform, true);
        // This multiplies the prefab's own scale rather than replacing it.
        go.transform.localScale = Vector3.Scale(go.transform.localScale, scale);

        // Dressing gets no colliders.
        if (!solid)
            foreach (var c in go.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.DestroyImmediate(c);
        s.Pieces++;
        // Top is the base plus the scaled height. A base at 10 with a height of 4 scaled by 0.8
        // gives 13.2, where the brazier is set.
        top = top0 + cur.y * scale.y;
        return go;
    }

    // Turns the fire's flame particles and its lights to the perch glow.
    private static void Tint(Shrine s, GameObject go)
    {
        foreach (var emitter in go.GetComponentsInChildren<ParticleSystem>(true))
        {
            var main = emitter.main;
            var start = main.startColor;
            // The representative colour depends on the gradient mode: the single colour, the max
            // of two, or a gradient sampled at its midpoint. It falls back to white.
            Color c = start.mode == ParticleSystemGradientMode.Color ? start.color
                : start.mode == ParticleSystemGradientMode.TwoColors ? start.colorMax
                : (start.gradient ?? start.gradientMax)?.Evaluate(0.5f) ?? Color.white;
            // A colour is kept unless red exceeds blue by at least 0.15. For example, r 0.5 with b
            // 0.4 is kept.
            if (c.r < c.b + 0.15f) continue; // smoke and cinders keep their colour
            // Brightness is the largest channel and alpha is kept. A flame of (1, 0.6, 0.2) has
            // brightness 1 and becomes the glow colour itself.
            float v = Mathf.Max(c.r, c.g, c.b);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(Glow.r * v, Glow.g * v, Glow.b * v, c.a));
        }
        foreach (var l in go.GetComponentsInChildren<Light>(true))
        {
            l.color = Glow;
            l.shadows = LightShadows.None;
            s.Lights.Add(l);
        }
    }

    private static void PointLight(Shrine s, Vector3 at, float range, float intensity)
    {
        var light = new GameObject("light");
        light.transform.SetParent(s.Root.transform, false);
        light.transform.position = at;
        var l = light.AddComponent<Light>();
        l.type = LightType.Point;
        l.color = Glow;
        l.range = range;
        l.intensity = intensity;
        l.shadows = LightShadows.None;
        s.Lights.Add(l);
    }

    private static void Drop(Shrine s)
    {
        // Destroy is deferred, but Root is nulled at once so Tick treats the stand as gone. The
        // minimap pin is left in place.
        if (s?.Root != null) UnityEngine.Object.Destroy(s.Root);
        if (s != null) { s.Root = null; s.Lights.Clear(); s.LabelShown = false; s.Status = "far"; }
    }

    // The name appears only when you are up close, as floating npc text
    // over the post, and once again after you have walked away.
    private static void Label(Shrine s)
    {
        if (s.Stone == null || Chat.instance == null) return;
        Camera cam = Utils.GetMainCamera();
        if (cam == null) return;
        float dist = Vector3.Distance(cam.transform.position, s.Stone.position);
        // The label resets beyond 18 m and shows within 14 m. In the band between, nothing
        // changes, so it appears once per approach and does not flicker.
        if (dist > 18f)
        {
            s.LabelShown = false;
            return;
        }
        if (s.LabelShown || dist > LabelRange) return;
        s.LabelShown = true;
        // The wording is chosen from Found at the moment the label shows, and is not updated
        // afterwards.
        Chat.instance.SetNpcText(s.Stone.gameObject, Vector3.up * 4.4f, 16f, 0f, s.Site.Name,
            Found.Contains(s.Site.Id) ? "Valkyrie perch" : "Touch the post", true);
    }

    // How far each footing piece sits above the terrain, from its renderers'
    // bounds. Rays from the centre and four inner corners of each piece so
    // an overhang carries its own height.
    public static object Grounding()
    {
        Masks();
        int terrain = LayerMask.GetMask("terrain");
        return Standing.Values.Where(s => s.Root != null).Select(s =>
        {
            var feet = new List<float>();
            foreach (Renderer r in s.Root.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer || r.GetComponentInParent<Light>() != null) continue;
                if (r.bounds.size.y < 0.2f) continue;                  // smoke, sigils
                Bounds b = r.bounds;
                if (b.min.y > s.GroundY + 1.5f) continue;              // wall lintel, not footing
                float under = float.MaxValue;
                // The corners sit at 70% of the extents, inside the footprint.
                foreach (Vector2 c in new[] { Vector2.zero,
                    new Vector2(b.extents.x, b.extents.z) * 0.7f, new Vector2(-b.extents.x, b.extents.z) * 0.7f,
                    new Vector2(b.extents.x, -b.extents.z) * 0.7f, new Vector2(-b.extents.x, -b.extents.z) * 0.7f })
                    if (Physics.Raycast(new Vector3(b.center.x + c.x, b.max.y + 20f, b.center.z + c.y),
                        Vector3.down, out var hit, 80f, terrain, QueryTriggerInteraction.Ignore))
                        under = Mathf.Min(under, hit.point.y);
                // A piece with no terrain under it is left out.
                if (under < float.MaxValue) feet.Add(b.min.y - under);
            }
            return new
            {
                id = s.Site.Id, name = s.Site.Name, status = s.Status,
                pieces = s.Pieces, missing = s.Missing,
                groundY = Math.Round(s.GroundY, 2),
                minY = Math.Round(s.Site.Pos.y, 2),
                feet = feet.Select(f => Math.Round(f, 2)).ToArray(),
                maxFeet = feet.Count > 0 ? (double?)Math.Round(feet.Max(), 2) : null,
                minFeet = feet.Count > 0 ? (double?)Math.Round(feet.Min(), 2) : null,
            };
        }).ToArray();
    }

    // ------- ask ----------------------------------------------------

    public static void Touch(FlightNode w)
    {
        // The find is reported only for a site not yet found; the dialog opens either way.
        if (!Found.Contains(w.Id))
            Send("touch", pkg => pkg.Write(w.Id));
        ValheimMMO.UI.FlightDialog.OpenAtNode(w);
    }

    // ------- minimap ------------------------------------------------

    private static readonly Dictionary<string, Minimap.PinData> _pinned = new();

    private static void Pins()
    {
        if (Minimap.instance == null) return;
        if (_pinsOn != Minimap.instance)
        {
            // The minimap was rebuilt (world switch): every pin this mod
            // added went with it, and the copies that remain point at a
            // different map. Whatever is still Found is re-added below.
            _pinsOn = Minimap.instance;
            foreach (Shrine z in Standing.Values) z.Pin = null;
            _pinned.Clear();
        }
        foreach (FlightNode w in FlightNodes.Offered)
        {
            bool found = Found.Contains(w.Id);
            bool has = _pinned.TryGetValue(w.Id, out var p);
            if (found && !has)
            {
                p = ValheimMMO.Map.MapFilter.Tag(Minimap.instance.AddPin(w.Pos, Minimap.PinType.Icon4,
                    w.Name, false, false), ValheimMMO.Map.MapCat.Services);
                _pinned[w.Id] = p;
            }
            else if (!found && has)
            {
                Minimap.instance.RemovePin(p);
                _pinned.Remove(w.Id);
            }
        }
    }

    private static void Unpin(Shrine s)
    {
        // The entry is removed even when there is no minimap to take the pin off.
        if (_pinned.TryGetValue(s.Site.Id, out var p) && Minimap.instance != null)
            Minimap.instance.RemovePin(p);
        _pinned.Remove(s.Site.Id);
    }

    public static int PinCount => _pinned.Count;

    // ------- depart -------------------------------------------------

    public static string DepartureRefusal(Player p)
    {
        // Null means departure is allowed. Otherwise the first failing check, in this order, gives
        // the message.
        if (p.IsDead() || DeathSystem.IsSpirit(p)) return "Not while you are dead.";
        if (QuickWins.Hearthstone.InCombat(p, out string why)) return "Not in combat (" + why + ").";
        if (QuickWins.Hearthstone.PlaceRefusal(p.GetPlayerName(), p.transform.position) != null)
            return "The Valkyries don't land here.";
        if (p.IsAttachedToShip() || Ship.GetLocalShip() != null
            || p.IsRiding() || Mounts.MountClient.Riding)
            return "Not while on a ship or a mount.";
        return null;
    }

    // ------- wire ---------------------------------------------------

    private static void Send(string op, Action<ZPackage> body = null)
    {
        if (ZRoutedRpc.instance == null) return;
        var pkg = new ZPackage();
        pkg.Write(op);
        body?.Invoke(pkg);
        // The op name goes first and any body follows; replies are read back the same way in
        // RPC_Reply.
        ZRoutedRpc.instance.InvokeRoutedRPC("ValheimMMO_FnReq", pkg);
    }

    public static void RPC_Reply(long sender, ZPackage pkg)
    {
        ZNetPeer srv = ZNet.instance?.GetServerPeer();
        // Replies are taken only from the server peer, or by the server itself from its own server
        // side. When no server peer is known, any sender is accepted.
        if (srv != null && sender != srv.m_uid && !ZNet.instance.IsServer()) return;
        if (ZNet.instance != null && ZNet.instance.IsServer() && sender != ZNet.GetUID()) return;
        string op = pkg.ReadString();
        switch (op)
        {
            case "sites":
            {
                int n = pkg.ReadInt();
                var sites = new List<FlightNode>();
                for (int i = 0; i < n; i++)
                {
                    // The per-site order is id, name, biome, position, yaw, zone. An unknown biome
                    // name drops only that site: all its fields have already been read, so the
                    // next site still starts at the right place in the package.
                    string id = pkg.ReadString(), name = pkg.ReadString(), biome = pkg.ReadString();
                    Vector3 pos = pkg.ReadVector3();
                    float yaw = pkg.ReadSingle();
                    int zone = pkg.ReadInt();
                    if (Enum.TryParse(biome, out Heightmap.Biome b))
                        sites.Add(new FlightNode
                        {
                            Def = new FnSiteDef { id = id, name = name, biome = biome },
                            Biome = b, Pos = pos, Yaw = yaw, Zone = zone,
                        });
                }
                // a server keeps its own list
                if (ZNet.instance != null && !ZNet.instance.IsServer())
                {
                    FlightNodes.Told.Clear();
                    FlightNodes.Told.AddRange(sites);
                }
                GotSites = true;
                SitesReceived++;
                break;
            }
            case "state":
            {
                string msg = pkg.ReadString();
                int n = pkg.ReadInt();
                // Each state reply replaces the found set whole, and an empty list clears it.
                Found.Clear();
                for (int i = 0; i < n; i++) Found.Add(pkg.ReadString());
                GotState = true;
                StatesReceived++;
                // An empty message updates the found set without a toast.
                if (msg.Length > 0) Tell(msg, true);
                FlightDialog.Refresh();
                break;
            }
            case "refused":
            {
                string why = pkg.ReadString();
                Note("refused: " + why);
                // An empty reason is logged but not shown.
                if (why.Length > 0)
                {
                    Tell(why, false);
                }
                break;
            }
        }
    }

    private static void Tell(string text, bool good)
    {
        LastMessage = text;
        Toast.Show(text, good ? UI.Theme.Good : UI.Theme.Bad, 3f);
    }

    // ------- whisper ------------------------------------------------

    public static object State()
    {
        Player p = Player.m_localPlayer;
        return new
        {
            on = FlightNodes.On,
            gotSites = GotSites, gotState = GotState,
            sitesReceived = SitesReceived, statesReceived = StatesReceived,
            found = Found.ToArray(),
            message = LastMessage,
            log = Log.ToArray(),
            pins = PinCount,
            atNode = FlightDialog.AtNodeId,
            player = p != null ? new[] { p.transform.position.x, p.transform.position.y, p.transform.position.z } : null,
            offered = FlightNodes.Offered.Select(w => new
            {
                id = w.Id, name = w.Name, biome = w.Biome.ToString(),
                x = w.Pos.x, y = w.Pos.y, z = w.Pos.z,
            }).ToArray(),
            standing = Standing.Values.Select(s => new
            {
                id = s.Site.Id, status = s.Status, pieces = s.Pieces, missing = s.Missing,
                groundY = Math.Round(s.GroundY, 2),
            }).ToArray(),
        };
    }

    // The hover and interact target on each stand: touching it reports
    // the find and opens the flight dialog.
    public class FlightPerchStone : MonoBehaviour, Hoverable, Interactable
    {
        public FlightNode Site;

        public string GetHoverText()
        {
            if (Site == null) return "";
            bool known = FlightNodeClient.Found.Contains(Site.Id);
            string t = $"<color={GlowHex}><b>{Site.Name}</b></color>\nValkyrie perch · {Site.Biome}\n"
                + (known ? "[<color=yellow><b>$KEY_Use</b></color>] Take flight"
                         : "[<color=yellow><b>$KEY_Use</b></color>] Touch the post");
            // The localizer replaces $KEY_Use with the bound key.
            return Localization.instance != null ? Localization.instance.Localize(t) : t;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Held use, and use by anyone other than the local player, is ignored.
            if (hold || Site == null || user is not Player p || p != Player.m_localPlayer) return false;
            FlightNodeClient.Touch(Site);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
        public string GetHoverName() => Site?.Name ?? "";
        public float GetHoverOffset() => 4f;
    }
}
