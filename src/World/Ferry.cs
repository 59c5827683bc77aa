using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ValheimMMO.Currency;
using ValheimMMO.Dungeons;
using ValheimMMO.Mounts;
using ValheimMMO.Party;
using ValheimMMO.QuickWins;
using ValheimMMO.Server;

namespace ValheimMMO.World;

//
// The ferry. The client asks "board A to B"; when the boatman is satisfied the server answers "go",
// the sea is a flight for each rider, and the client's "landed" ends it.
//

/// <summary>One found crossing, both ends in the world.</summary>
public class Crossing
{
    public CrossingDef Def;
    public Vector3 LandA, LandB, WaterA, WaterB;
    public List<Vector3> Route = new List<Vector3>();
    public string Problem;     // why it isn't fit to cross, when it isn't

    /// When true, the far camp need not be discovered before crossing.
    public bool Road;

    public bool Ready => Problem == null && Route.Count >= 2;

    public float Length
    {
        get
        {
            float n = 0f;
            // The length is measured on the XZ plane only, so height differences add nothing.
            for (int k = 1; k < Route.Count; k++) n += Utils.DistanceXZ(Route[k - 1], Route[k]);
            return n;
        }
    }

    public Vector3 Land(int end) => end == 0 ? LandA : LandB;
    public Vector3 Water(int end) => end == 0 ? WaterA : WaterB;

    public string CampId(int end) => end == 0 ? Def.from : Def.to;

    /// The route in the direction of travel from <paramref name="end"/>: A to B as built, B to A
    /// reversed.
    public List<Vector3> RouteFrom(int end)
    {
        List<Vector3> r = new List<Vector3>(Route);
        // A copy is reversed, which leaves Route in A-to-B order.
        if (end != 0) r.Reverse();
        return r;
    }

    /// landing, the water, landing again: the whole path a rider is flown along.
    public List<Vector3> PathFrom(int end)
    {
        List<Vector3> p = new List<Vector3> { Land(end) };
        p.AddRange(RouteFrom(end));
        // 1 - end is the far landing.
        p.Add(Land(1 - end));
        return p;
    }
}

/// <summary>The server's half.</summary>
public static class FerryServer
{
    public const string RequestRpc = "ValheimMMO_Ferry";
    public const string ReplyRpc = "ValheimMMO_FerryReply";
    private static ZRoutedRpc _registeredOn;

    // the most riders one request may pay for.
    public const int MaxRiders = 16;
    private static readonly Dictionary<long, float> LastAsk = new Dictionary<long, float>();

    /// Per rider: the time before which they may not take another crossing.
    private static readonly Dictionary<string, float> RestUntil = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);

    /// Per item template: may it travel? Cached, since the answer never changes.
    private static readonly Dictionary<string, bool> Portable = new Dictionary<string, bool>(StringComparer.Ordinal);

    /// The captain's recent calls, newest last, for the owner panel.
    public static readonly List<string> Log = new List<string>();

    public static void TestClearRest() { RestUntil.Clear(); }

    /// Registers the handlers once per routed-RPC instance; forgets the crossings while there is none.
    public static void Tick()
    {
        // Without a routed-RPC instance the registration is cleared, so the next instance
        // registers again.
        if (ZRoutedRpc.instance == null) { _registeredOn = null; Ferries.Forget(); return; }
        if (_registeredOn == ZRoutedRpc.instance) return;
        _registeredOn = ZRoutedRpc.instance;
        // Only the server handles requests; every side handles replies.
        if (ZNet.instance != null && ZNet.instance.IsServer()) _registeredOn.Register<ZPackage>(RequestRpc, RPC_Request);
        _registeredOn.Register<ZPackage>(ReplyRpc, FerryClient.RPC_Reply);
    }

    /// Something happened on the water, for the owner panel and the log both.
    private static void Note(string line)
    {
        Plugin.Log.LogInfo("Ferry: " + line);
        Log.Add(line);
        // Only the newest 50 lines are kept.
        if (Log.Count > 50) Log.RemoveAt(0);
    }

    private static void RPC_Request(long sender, ZPackage pkg)
    {
        string id;
        int end, riders;
        bool group;
        long escrow;

        // a package from another build can be short; it is dropped.
        try
        {
            string kind = pkg.ReadString();
            // A landing report carries no fare and ends the flight whatever follows in the
            // package.
            if (kind == "landed") { AntiCheat.EndFlight(sender); return; }
            if (kind != "board") return;
            id = pkg.ReadString();
            end = pkg.ReadInt();
            escrow = pkg.ReadLong();
            riders = pkg.ReadInt();
            group = pkg.ReadBool();
        }
        catch (Exception) { return; }

        string name = DungeonServer.NameOf(sender);
        // No reply is sent here, since the sender has no name in the world; the held charge is
        // still ended.
        if (string.IsNullOrEmpty(name)) { EscrowLedger.End(sender, escrow, true, "You are not in the world."); return; }
        // Asks closer than 2 s apart are refused and refunded. A refused ask does not move the
        // window, so it counts from the last accepted ask.
        if (LastAsk.TryGetValue(sender, out float at) && Time.time - at < 2f) { Refuse(sender, name, escrow, "One moment, the ferryman is busy."); return; }
        LastAsk[sender] = Time.time;

        // the answer can change while the payment waits, so every check runs again inside Start,
        // under the settlement.
        string why = Decide(sender, name, id, end, riders, group, out Crossing c, out List<Rider> party);
        if (why != null) { Refuse(sender, name, escrow, why); return; }
        // The fare is held for every rider asked for. For example, a fare of 50 with 4 riders
        // holds 200; riders who don't come are refunded in Start.
        EscrowClaim claim = new EscrowClaim { Gold = Ferries.Fare(c) * riders };
        // The first callback rechecks and throws its outputs away; only Start commits anything.
        EscrowPurchase.Run(sender, name, "ferry fare", claim, escrow,
            () => Decide(sender, name, id, end, riders, group, out _, out _),
            () => Start(sender, name, id, end, riders, group, escrow),
            (ok, w) => { if (!ok) { Note(name + ": crossing " + id + " refused: " + w); Reply(sender, "refused", w ?? "The ferryman shakes his head."); } });
    }

    /// Ends the held charge and tells the one who asked why.
    private static void Refuse(long peer, string name, long escrow, string why)
    {
        Note(name + ": refused: " + why);
        EscrowLedger.End(peer, escrow, true, why);
        Reply(peer, "refused", why);
    }

    private static void Reply(long peer, string kind, string text)
    {
        if (ZRoutedRpc.instance == null) return;
        ZPackage pkg = new ZPackage();
        pkg.Write(kind);
        // A null text is sent as an empty string, so the package always has two strings.
        pkg.Write(text ?? "");
        ZRoutedRpc.instance.InvokeRoutedRPC(peer, ReplyRpc, pkg);
    }

    /// Called with the escrow already held, on the tick it settles; a message from here is a refusal,
    /// null means the crossing started.
    private static string Start(long sender, string name, string id, int end, int riders, bool group, long escrow)
    {
        // Decide refuses a party larger than riders, and the asker is always in it, so riders -
        // party.Count is 0 or more. With a fare of 50, 4 paid for and 3 present, 50 goes back.
        string why = Decide(sender, name, id, end, riders, group, out Crossing c, out List<Rider> party);
        if (why != null) return why;

        // the fare for the riders that were paid for but didn't come goes back.
        RefundExtra(sender, name, Ferries.Fare(c) * (riders - party.Count), escrow);

        float seconds = Ferries.Seconds(c);
        List<Vector3> path = c.PathFrom(end);
        // Each rider rests for cooldown plus crossing time. With a cooldown of 30 and a 40 s
        // crossing, that is 70 s from now. A negative cooldown counts as 0.
        foreach (Rider r in party)
        {
            // one shared clock and route for the group, but each rider gets their own flight and reply.
            AntiCheat.ExpectFlight(r.Peer, path, seconds, true);
            // the rest clock runs no shorter than the crossing itself.
            RestUntil[r.Name] = Time.time + Mathf.Max(0f, Ferries.CooldownSeconds?.Value ?? 30f) + seconds;
            ZPackage pkg = new ZPackage();
            pkg.Write("go");
            pkg.Write(c.Def.id);
            pkg.Write(end);
            pkg.Write(seconds);
            pkg.Write(party.Count);
            ZRoutedRpc.instance.InvokeRoutedRPC(r.Peer, ReplyRpc, pkg);
        }
        Note($"{name}: crossing {id} from {c.CampId(end)}, {party.Count} rider(s), {seconds:0} s allowed");
        return null;
    }

    /// Leftover fare back to the payer: the host's own wallet, else the delivery journal, else the
    /// saved character.
    private static void RefundExtra(long sender, string name, long copper, long escrow)
    {
        // A zero or negative amount gives nothing back.
        if (copper <= 0) return;
        Note($"{name}: {copper} c back for riders left behind");
        // The host is paid straight into the local player's wallet.
        if (EscrowLedger.IsHost(sender) && Player.m_localPlayer != null) { Gold.Add(Player.m_localPlayer, copper, false); return; }
        // If the journal does not apply or Give returns null, the credit falls through to the
        // saved character.
        if (DeliveryJournal.Applies(name) && DeliveryJournal.Give(name, copper, null, "Refunded", "refund:ferry",
            "ferry:" + sender + ":" + escrow, "bags", default, false) != null) return;
        if (CharacterServer.Active) CharacterServer.Credit(name, copper, 0, 0);
    }

    /// The answer to "what would the boatman say, right now". Run twice on purpose: first when asked,
    /// then again under the settlement, so this method must never commit anything.
    public static string Decide(long sender, string name, string id, int end, int riders, bool group, out Crossing c, out List<Rider> party)
    {
        party = new List<Rider>();
        c = Ferries.Get(id);
        // end must be 0 or 1, because Land, Water and CampId treat any nonzero value as B.
        if (c == null || !Ferries.Runs(c) || end < 0 || end > 1) return "The ferry doesn't run there.";
        if (riders < 1 || riders > MaxRiders) return "The ferryman didn't catch that. Ask him again.";

        Vector3 landing = c.Land(end);
        List<DungeonServer.Online> world = DungeonServer.OnlinePlayers();
        DungeonServer.Online me = world.FirstOrDefault(o => o.Peer == sender);
        if (me == null) return "You are not in the world.";

        Rider first = new Rider { Peer = me.Peer, Name = name, Pos = me.Pos, Body = me.Body };
        string refused = Problem(first, landing);
        if (refused != null) return "The ferryman won't take you: " + refused + ".";
        party.Add(first);

        // the party members online, if asked for; everyone who passes the checks comes along.
        if (group && EventParty.PartyOf(name, out List<string> block) != null && block.Count > 1)
            foreach (DungeonServer.Online o in world)
            {
                // The asker is already first in the party. Member names match ignoring case.
                if (o.Peer == sender || !block.Contains(o.Name, StringComparer.OrdinalIgnoreCase)) continue;
                Rider r = new Rider { Peer = o.Peer, Name = o.Name, Pos = o.Pos, Body = o.Body };
                // Members who fail a check are left behind without any message.
                if (Problem(r, landing) == null) party.Add(r);
            }

        // Only the paid-for number of fares is held, so a bigger party is refused. A smaller one
        // is refunded.
        if (party.Count > riders) return "Your party changed. Ask the ferryman again.";

        // unless the crossing is a road, the far camp must be one this character has discovered.
        SaveSummary last = CharacterServer.LastGoodOf(sender);
        // The camp checked is the far end. With no good save on record, the discovery check is
        // skipped.
        if (!c.Road && last != null && !Camps.DiscoveredIn(last.Custom).Contains(c.CampId(1 - end))) return "You haven't found the way there yet.";
        return null;
    }

    /// Why one person can't take this boat right now, or null when they can.
    private static string Problem(Rider r, Vector3 land)
    {
        ZDO body = Hearthstone.BodyOf(r.Peer);
        if (body == null) return "not in the world";
        Vector3 at = body.GetPosition();

        // near the landing, on the ground.
        if (Utils.DistanceXZ(at, land) > Mathf.Max(5f, Ferries.LandingRadius?.Value ?? 20f) || HeightLayers.Sky(at.y)) return "not at the landing";
        if (body.GetFloat(ZDOVars.s_health, 1f) <= 0f || DeathSystem.GhostOn(body)) return "dead";
        if (Hearthstone.PlaceRefusal(r.Name, at) != null) return "not allowed here";
        if (Hearthstone.HuntedBy(at, r.Body) != null) return "in combat";
        if (MountServer.HasMountOut(r.Name)) return "on a mount";
        if (AntiCheat.OnFlight(r.Peer)) return "already travelling";
        // The seconds are rounded up, so 3.2 s left shows as 4 s.
        if (RestUntil.TryGetValue(r.Name, out float rest) && Time.time < rest) return $"resting from the last crossing, {Mathf.CeilToInt(rest - Time.time)} s";
        return null;
    }

    /// Is this character carrying anything that may not travel?
    public static bool CarriesOre(long peer)
    {
        SaveSummary s = CharacterServer.LastGoodOf(peer);
        if (s == null || ObjectDB.instance == null) return false;
        foreach (string key in s.Stacks.Keys)
        {
            // The template is the part of the stack key before the first '|'.
            string template = key.Split('|')[0];
            if (!Portable.TryGetValue(template, out bool ok))
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(template);
                ItemDrop d = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                // Unknown templates are cached too, as able to travel.
                ok = d == null || d.m_itemData.m_shared.m_teleportable;  // unfamiliar: assume it may travel
                Portable[template] = ok;
            }
            if (!ok) return true;
        }
        return false;
    }

    public static object State()
    {
        return new
        {
            enabled = Ferries.On,
            flights = AntiCheat.FlightsState(),
            log = Log.ToArray(),
            crossings = Ferries.All().Select(c => new
            {
                id = c.Def.id, ready = c.Ready, runs = Ferries.Runs(c), problem = c.Problem,
                fare = c.Def.price, length = Math.Round(c.Length),
                a = new[] { c.LandA.x, c.LandA.z }, b = new[] { c.LandB.x, c.LandB.z }, points = c.Route.Count
            }).ToArray()
        };
    }

    public class Rider { public long Peer; public string Name; public Vector3 Pos; public Player Body; }
}
