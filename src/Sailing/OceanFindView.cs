/*
 * Builds and animates a sea find from a networked object's ZDO, and lets the local player search
 * its crates. OceanFindView retries TryBuild every half second until the ZDO and scene are ready.
 * It then spawns the layout's pieces and crates, and each frame keeps riding objects at their
 * offset from the sea and bobs floating crates on it. Each crate gets an OceanCrate whose Interact
 * passes the view and crate to OceanFindClient.Open, which sends a routed RPC.
 * OceanFindClient.Tick must run repeatedly so that incoming loot and note RPCs, accepted only from
 * the server, reach RPC_Loot and RPC_Note.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.World;
using ValheimMMO.World.Builds;

namespace ValheimMMO.Sailing
{
public class OceanFindView : MonoBehaviour
{
    /// <summary>
    /// Every view that has run Awake and not yet OnDestroy; OpenNearest searches this list.
    /// </summary>
    public static readonly List<OceanFindView> Live = new List<OceanFindView>();
    private ZNetView _nv;
    private bool _built;
    private float _nextTry;
    /// <summary>
    /// Every object spawned for this find, pieces and crates alike; OnDestroy destroys the ones
    /// that still exist.
    /// </summary>
    public readonly List<GameObject> Made = new List<GameObject>();
    public OceanFinds.Kind Kind;
    public OceanFinds.Layout Layout;
    public bool Built { get { return _built; } }
    /// <summary>
    /// Empty when there is no valid ZDO, so callers can't tell a missing ZDO from an unset id.
    /// </summary>
    public string Id { get { var z = Zdo; return z != null ? z.GetString(OceanFinds.KeyId, "") : ""; } }
    public Vector3 Pos { get { return transform.position; } }
    public float X { get { return transform.position.x; } }
    public float Z { get { return transform.position.z; } }
    /// <summary>
    /// Where the pieces were laid out from; null until built.
    /// </summary>
    public Vector3? Anchor;
    public string[] DebugSpawnedPrefabs
    {
        get { return Made.Where(m => m != null).Select(m => m.name).ToArray(); }
    }
    /// <summary>
    /// The layout's solid pieces: all that a headless (server) build of this find spawns.
    /// </summary>
    public string[] DebugServerPrefabs
    {
        // Headless builds skip every non-solid piece and all crates, so this list matches what
        // TryBuild spawns on a server.
        get { return Layout == null ? new string[0] : Layout.Pieces.Where(p => p.Solid).Select(p => p.Prefab).ToArray(); }
    }
    public ZDO Zdo
    {
        // Null until the ZNetView exists and is valid; TryBuild and the crate code treat null as
        // "not ready".
        get { return (_nv != null && _nv.IsValid()) ? _nv.GetZDO() : null; }
    }

    private void Awake()
    {
        _nv = GetComponent<ZNetView>();
        Live.Add(this);
    }
    private void OnDestroy()
    {
        Live.Remove(this);
        foreach (var made in Made)
        {
            if (made != null)
            {
                Destroy(made);
            }
        }
        Made.Clear();
    }
    /// <summary>
    /// Nothing animates until the find is built; after that, servers and finds with nothing to move
    /// return early.
    /// </summary>
    private void Update()
    {
        if (!_built)
        {
            if (Time.time >= _nextTry)
            {
                // Retries at most twice a second until TryBuild sets _built, which it does only
                // once the ZDO, scene and kind are all available.
                _nextTry = Time.time + 0.5f;
                TryBuild();
            }
            return;
        }
        if ((_floating.Count == 0 && _riding.Count == 0) || Headless.Is)
        {
            return;
        }
        float now = Time.time;
        if (_riding.Count > 0)
        {
            float anchorY = transform.position.y;
            // How far the sea at the anchor sits from the fixed Water height; riding objects move
            // by this amount.
            float offset = SeaLevel(transform.position) - OceanFinds.Water;
            foreach (var pair in _riding)
            {
                if (pair.Key == null)
                {
                    continue;
                }
                var pos = pair.Key.position;
                // Keeps each riding object at its recorded height above the anchor, shifted by the
                // sea offset. Example: anchor y 30, recorded offset 2, sea 0.4 above Water gives y
                // 32.4.
                pos.y = anchorY + pair.Value + offset;
                pair.Key.position = pos;
            }
        }
        foreach (var pair in _floating)
        {
            if (pair.Key == null)
            {
                continue;
            }
            var pos = pair.Key.position;
            float level = SeaLevel(pos);
            // Floating crates sit 0.25 below the local sea level and bob by up to 0.08. The crate
            // index shifts the sine phase so crates don't move in step.
            pos.y = level - 0.25f + Mathf.Sin(now * 1.3f + pair.Value.Index) * 0.08f;
            pair.Key.position = pos;
            // Tilts up to 4 degrees on x and z while keeping the crate's yaw relative to the
            // find's current heading.
            pair.Key.rotation = Quaternion.Euler(
                Mathf.Sin(now * 0.9f + pair.Value.Index) * 4f,
                pair.Value.Yaw + transform.eulerAngles.y,
                Mathf.Cos(now * 0.7f + pair.Value.Index) * 4f);
        }
    }
    private static float SeaLevel(Vector3 p)
    {
        // Samples the liquid from 1.5 below the nominal Water height at the same x and z.
        float level = Floating.GetLiquidLevel(
            new Vector3(p.x, OceanFinds.Water - 1.5f, p.z), 1f, LiquidType.All);
        // A reading below -1000 is taken as no liquid found, and the fixed Water height is used
        // instead.
        return level < -1000f ? OceanFinds.Water : level;
    }
    /// <summary>
    /// Reports the largest gap between the tracked objects and their sea reference, rounded to two
    /// decimals. For floating crates the gap is measured from the raw sea level, so an animated
    /// crate reads about 0.17 to 0.33.
    /// </summary>
    public object TestSeaGaps()
    {
        float floating = 0f, riding = 0f;
        foreach (var pair in _floating)
        {
            if (pair.Key != null)
            {
                floating = Mathf.Max(floating,
                    Mathf.Abs(pair.Key.position.y - SeaLevel(pair.Key.position)));
            }
        }
        float offset = SeaLevel(transform.position) - OceanFinds.Water;
        foreach (var pair in _riding)
        {
            if (pair.Key != null)
            {
                riding = Mathf.Max(riding, Mathf.Abs(pair.Key.position.y
                    - (transform.position.y + pair.Value + offset)));
            }
        }
        return new
        {
            floating = _floating.Count,
            riding = _riding.Count,
            floatGap = Mathf.Round(floating * 100f) / 100f,
            rideGap = Mathf.Round(riding * 100f) / 100f,
            offset = Mathf.Round(offset * 100f) / 100f
        };
    }
    /// <summary>
    /// Floating crates with their crate data; the crate supplies the bob phase and yaw.
    /// </summary>
    private readonly List<KeyValuePair<Transform, OceanFinds.Crate>> _floating
        = new List<KeyValuePair<Transform, OceanFinds.Crate>>();
    /// <summary>
    /// Riding objects with their height above the anchor, recorded once at spawn.
    /// </summary>
    private readonly List<KeyValuePair<Transform, float>> _riding
        = new List<KeyValuePair<Transform, float>>();
    private bool Rides
    {
        // Only these two kinds follow the sea level; other kinds leave their pieces where they
        // were spawned.
        get { return Kind == OceanFinds.Kind.Outpost || Kind == OceanFinds.Kind.Wreck; }
    }

    private void TryBuild()
    {
        var zdo = Zdo;
        if (zdo == null || ZNetScene.instance == null
            || !OceanFinds.KindOf(zdo, out Kind))
        {
            return;
        }
        // Set before spawning, so pieces that fail to spawn are not retried on later frames.
        _built = true;
        // The layout comes from the kind and the seed stored on the ZDO, with 1 used when the seed
        // is absent.
        Layout = OceanFinds.LayoutOf(Kind, zdo.GetInt("ValheimMMO.OF.Seed", 1));
        bool headless = Headless.Is;
        Vector3 anchor = transform.position;
        Anchor = anchor;
        Quaternion rot = transform.rotation;
        foreach (var p in Layout.Pieces)
        {
            if (headless && !p.Solid)
            {
                continue;
            }
            var go = Spawn(p.Prefab, OceanFinds.ToWorld(anchor, rot, p.Local),
                rot * Quaternion.Euler(p.Euler));
            if (go == null)
            {
                continue;
            }
            if (p.Scale != 1f)
            {
                go.transform.localScale *= p.Scale;
            }
            Made.Add(go);
            // Riding offsets are taken after spawn, so they include any height from the layout's
            // local position.
            if (!headless && Rides)
            {
                _riding.Add(new KeyValuePair<Transform, float>(
                    go.transform, go.transform.position.y - anchor.y));
            }
        }
        // Servers spawn no crates and track nothing to animate.
        if (headless)
        {
            return;
        }
        foreach (var crate in Layout.Crates)
        {
            var go = Spawn(crate.Prefab,
                OceanFinds.ToWorld(anchor, rot, crate.Local),
                rot * Quaternion.Euler(0f, crate.Yaw, 0f));
            if (go == null)
            {
                continue;
            }
            // Links the crate object back to this view and its crate data for hover text and
            // Interact.
            var pick = go.AddComponent<OceanCrate>();
            pick.View = this;
            pick.Crate = crate;
            Made.Add(go);
            // A crate that floats is never also in the riding list.
            if (crate.Floats)
            {
                _floating.Add(new KeyValuePair<Transform, OceanFinds.Crate>(
                    go.transform, crate));
            }
            else if (Rides)
            {
                _riding.Add(new KeyValuePair<Transform, float>(
                    go.transform, go.transform.position.y - anchor.y));
            }
        }
    }
    /// <summary>
    /// Takes '|'-separated prefab names and tries each trimmed name in order, keeping the first
    /// that spawns. For example, with "A|B", B is used only if A returns null. Returns null when
    /// none spawns.
    /// </summary>
    private GameObject Spawn(string prefabs, Vector3 pos, Quaternion rot)
    {
        foreach (var one in prefabs.Split('|'))
        {
            var go = LocalPrefab.Spawn(one.Trim(), pos, rot,
                CampBuilder.PrepareVisuals);
            if (go != null)
            {
                go.name = "ValheimMMO_OceanFind_" + one.Trim();
                return go;
            }
        }
        return null;
    }
}
public class OceanCrate : MonoBehaviour, Hoverable, Interactable
{
    public OceanFindView View;
    public OceanFinds.Crate Crate;
    public string GetHoverName()
    {
        // Empty until View is set, which TryBuild does right after adding the component.
        return View != null ? OceanFinds.CrateName(View.Kind, Crate) : "";
    }
    public float GetHoverOffset() { return 0f; }
    public string GetHoverText()
    {
        string text = GetHoverName();
        var zdo = View != null ? View.Zdo : null;
        var local = Player.m_localPlayer;
        if (zdo == null || local == null)
        {
            return text;
        }
        // Searched state is looked up per player name, so each player sees their own state for the
        // same crate.
        if (OceanFinds.Searched(zdo, Crate.Index, local.GetPlayerName()))
        {
            text += "\n<color=#a0a0a0>Searched</color>";
        }
        else if (Crate.Guarded && zdo.GetInt("ValheimMMO.OF.Guards", 0) > 0)
        {
            text += "\n<color=#ff8060>Guarded: defeat its defenders first</color>";
        }
        else
        {
            text += "\n[<color=yellow><b>$KEY_Use</b></color>] " + "Search";
        }
        // Localize replaces the $KEY_Use token with the bound key.
        return Localization.instance != null
            ? Localization.instance.Localize(text) : text;
    }
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Held presses, other humanoids and unlinked crates are refused, so holding the key does
        // not repeat the request.
        if (hold || user != Player.m_localPlayer || View == null)
        {
            return false;
        }
        OceanFindClient.Open(View, Crate);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }
}
public static class OceanFindClient
{
    private static ZRoutedRpc _registeredOn;
    private static float _nextOpen;
    public static long LastCopper { get; private set; }
    public static int LastItems { get; private set; }
    public static readonly List<string> Rewards = new List<string>();
    public static readonly List<string> Notes = new List<string>();
    public static void Tick()
    {
        // A server never registers these client handlers.
        if (Automation.TestBridge.IsServer)
        {
            return;
        }
        if (ZRoutedRpc.instance == null)
        {
            _registeredOn = null;
            return;
        }
        // Registers once per ZRoutedRpc instance. A null instance clears the record, so a new
        // session's instance gets the handlers again.
        if (_registeredOn == ZRoutedRpc.instance)
        {
            return;
        }
        _registeredOn = ZRoutedRpc.instance;
        _registeredOn.Register<ZPackage>(
            "ValheimMMO_OceanLoot", RPC_Loot);
        _registeredOn.Register<string>(
            "ValheimMMO_OceanNote", RPC_Note);
    }
    public static void Open(OceanFindView view, OceanFinds.Crate crate)
    {
        var zdo = view.Zdo;
        // Requests within 0.75 s of the last one are dropped without notice.
        if (zdo == null || ZRoutedRpc.instance == null || Time.time < _nextOpen)
        {
            return;
        }
        _nextOpen = Time.time + 0.75f;
        ZRoutedRpc.instance.InvokeRoutedRPC("ValheimMMO_OceanOpen",
            zdo.m_uid, crate.Index);
    }
    /// <summary>
    /// True means a request was attempted; Open can still drop it when the ZDO or RPC instance is
    /// missing. On false, why holds the reason.
    /// </summary>
    public static bool OpenNearest(int crate, out string why)
    {
        why = null;
        var local = Player.m_localPlayer;
        if (local == null)
        {
            why = "no player";
            return false;
        }
        var view = OceanFindView.Live
            .Where(x => x != null && x.Built)
            .OrderBy(x => Utils.DistanceXZ(x.transform.position,
                local.transform.position))
            .FirstOrDefault();
        if (view == null)
        {
            why = "no find built near";
            return false;
        }
        var placed = view.Layout.Crates.FirstOrDefault(
            x => x.Index == crate);
        if (placed == null)
        {
            why = "no crate " + crate;
            return false;
        }
        // Clears the throttle so this request is not dropped because of a recent click.
        _nextOpen = 0f;
        Open(view, placed);
        return true;
    }
    /// <summary>
    /// A host accepts only its own UID, a client only the server peer's UID, and anything is
    /// rejected without ZNet.
    /// </summary>
    private static bool FromServer(long sender)
    {
        if (ZNet.instance == null)
        {
            return false;
        }
        if (ZNet.instance.IsServer())
        {
            return sender == ZNet.GetUID();
        }
        var server = ZNet.instance.GetServerPeer();
        return server != null && sender == server.m_uid;
    }
    private static void RPC_Loot(long sender, ZPackage pkg)
    {
        if (!FromServer(sender))
        {
            return;
        }
        // The package is read in the order name, copper, item count, then one nested package per
        // item.
        string name = pkg.ReadString();
        long copper = pkg.ReadLong();
        int items = pkg.ReadInt();
        var got = new List<ItemDrop.ItemData>();
        for (int i = 0; i < items; i++)
        {
            var item = ValheimMMO.Loot.ItemCodec.Unpack(pkg.ReadPackage());
            // Items that fail to unpack are skipped, so LastItems counts only decoded items.
            if (item != null)
            {
                got.Add(item);
            }
        }
        var local = Player.m_localPlayer;
        if (local == null)
        {
            return;
        }
        if (copper > 0L)
        {
            ValheimMMO.Currency.Gold.Add(local, copper, true);
        }
        foreach (var item in got)
        {
            // Each item goes to the loot window with a position one unit above the player.
            ValheimMMO.Loot.LootWindow.Add(item,
                local.transform.position + Vector3.up);
        }
        LastCopper = copper;
        LastItems = got.Count;
        // Builds a line like "Name: +<copper>, item, item"; the item part is left out when no
        // items decoded.
        string line = name + ": +"
            + ValheimMMO.Currency.Economy.Format(copper, false)
            + (got.Count == 0 ? "" : ", " + string.Join(", ",
                got.Select(ValheimMMO.Loot.ItemCodec.DisplayName).ToArray()));
        Rewards.Add(line);
        // Keeps only the latest 30 lines.
        if (Rewards.Count > 30)
        {
            Rewards.RemoveAt(0);
        }
        local.Message(MessageHud.MessageType.TopLeft, line, 0, null);
    }
    private static void RPC_Note(long sender, string text)
    {
        if (!FromServer(sender) || string.IsNullOrEmpty(text))
        {
            return;
        }
        Notes.Add(text);
        if (Notes.Count > 30)
        {
            Notes.RemoveAt(0);
        }
        // A leading '!' shows the note centered instead of top-left. TrimStart removes every
        // leading '!', so "!!Sink!" shows as "Sink!".
        Player.m_localPlayer?.Message(
            text.StartsWith("!")
                ? MessageHud.MessageType.Center
                : MessageHud.MessageType.TopLeft,
            text.TrimStart('!'), 0, null);
    }
}
}
