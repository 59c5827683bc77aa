using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimMMO.Territory;

/// Every player-built Guard Stone carries permissions in its ZDO — survives
/// restarts, travels with the world file, no server-side state to reconcile.
/// Format (v2): "2;permitted;party;guild;everyone;nopvp;n1,n2,…", each
/// permission a bit mask kept to its low eight bits when read back.
public class WardRules
{
    public const string ZdoKey = "mmo_ward";

    public WardPerm Everyone;
    public bool NoPvp;
    public List<string> Players = new();

    /// <summary>
    /// These defaults apply to a new ward and to any string Decode cannot read. Everyone starts
    /// with no bits set.
    /// </summary>
    public WardPerm Permitted = WardPerm.All;
    public WardPerm Party = WardPerm.Doors | WardPerm.Stations | WardPerm.Portals | WardPerm.Interact;
    public WardPerm Guild = WardPerm.Doors | WardPerm.Portals;

    public bool HasPlayer(string name) => name != null && Players.Exists(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));

    /// The guest-list cap.
    public const int MaxPlayers = 30;

    public static string CleanName(string name)
    {
        // Only letters, digits, space, apostrophe and hyphen survive. That excludes ';' and ',',
        // so a cleaned name cannot split the encoded fields. The result is cut to 24 characters.
        string clean = new(((name ?? "").Trim()).Where(ch => char.IsLetterOrDigit(ch) || ch == ' ' || ch == '\'' || ch == '-').ToArray());
        return clean.Length > 24 ? clean.Substring(0, 24) : clean;
    }

    /// Adds a name to the permitted list — cleaned, unique and bounded.
    public bool AddPlayer(string name)
    {
        name = CleanName(name);
        // Refuses a name that is empty after cleaning, one already listed under any letter case,
        // or any name once the list holds MaxPlayers.
        if (name.Length == 0 || HasPlayer(name) || Players.Count >= MaxPlayers) return false;
        Players.Add(name);
        return true;
    }

    public WardPerm For(AccessRole role) => role switch
    {
        AccessRole.Permitted => Permitted,
        AccessRole.Party => Party,
        AccessRole.Guild => Guild,
        _ => Everyone
    };

    public void Set(AccessRole role, WardPerm perms)
    {
        switch (role)
        {
            case AccessRole.Permitted: Permitted = perms; break;
            case AccessRole.Party: Party = perms; break;
            case AccessRole.Guild: Guild = perms; break;
            default: Everyone = perms; break;
        }
    }

    // ── ZDO codec ──────────────────────────────────────────────────────────

    public string Encode() => $"2;{(int)Permitted};{(int)Party};{(int)Guild};{(int)Everyone};{(NoPvp ? 1 : 0)};{string.Join(",", Players)}";

    public static WardRules Decode(string? s)
    {
        var r = new WardRules();
        if (string.IsNullOrEmpty(s)) return r;
        var p = s.Split(';');
        // Fields that are missing or not a number read as 0, and a number keeps only its low eight
        // bits, so "300" reads as 44.
        int I(int i) => i < p.Length && int.TryParse(p[i], out var v) ? v & 0xff : 0;
        // A string with fewer than six fields, or a version other than 1 or 2, leaves every
        // permission at its default rather than zero.
        if (p.Length < 6 || (p[0] != "1" && p[0] != "2")) return r;
        r.Permitted = (WardPerm)I(1);
        r.Party = (WardPerm)I(2);
        r.Guild = (WardPerm)I(3);
        r.Everyone = (WardPerm)I(4);
        r.NoPvp = p[5] == "1";
        // Names go back through AddPlayer, so on load they are cleaned again, duplicates and empty
        // entries are dropped, and only the first 30 are kept.
        if (p.Length > 6) foreach (var n in p[6].Split(',')) r.AddPlayer(n);
        return r;
    }

    public static WardRules Of(ZDO? zdo) => Decode(zdo?.GetString(ZdoKey, ""));
}

/// Ward and portal access rights, keyed off ZDO data.
public static class Access
{
    /// A portal's visibility setting.
    public const string PortalVisKey = "mmo_vis";
    /// The owner's name at placement.
    public const string OwnerNameKey = "mmo_owner";
    /// The owner's account token, which survives the owner logging out.
    public const string OwnerTokenKey = "mmo_owner_tok";
    public const string MiniWardKey = "mmo_miniward";

    /// Loaded portals, injected from outside.
    public static Func<IEnumerable<ZDO>>? LoadedPortals;
    /// Extra rights a ward's hall grants on top of the ward's own.
    /// Injected, like LoadedPortals.
    public static Func<ZDO, string?, Vector3, string?, WardPerm>? HallRights;

    /// The half side of a player ward's square, in metres.
    public const float WardHalf = 32f;
    /// The full side of a player ward's square, in metres.
    public const float WardSide = 64f;
    /// How far squares may miss each other and still count as flush.
    public const float FlushTolerance = 0.5f;
    public const string ZoneKey = "mmo_zone";

    public static readonly string[] WardPrefabs = { "guard_stone" };
    public static readonly string[] PortalPrefabs = { "portal_wood", "portal_stone", "portal" };

    public static IEnumerable<int> WardAndPortalHashes => WardHashes.Concat(PortalHashes);

    private static readonly HashSet<int> WardHashes = new(WardPrefabs.Select(p => p.GetStableHashCode()));
    private static readonly HashSet<int> PortalHashes = new(PortalPrefabs.Select(p => p.GetStableHashCode()));
    private static readonly FieldInfo AllAreas = AccessTools.Field(typeof(PrivateArea), "m_allAreas");

    /// <summary>
    /// Prefabs are matched by stable name hash, so the lists above must hold exact prefab names.
    /// </summary>
    public static bool IsWard(ZDO? zdo) => zdo != null && WardHashes.Contains(zdo.GetPrefab());
    public static bool IsPortal(ZDO? zdo) => zdo != null && PortalHashes.Contains(zdo.GetPrefab());

    public static List<long> PermittedIds(ZDO ward)
    {
        var ids = new List<long>();
        int n = ward.GetInt(ZDOVars.s_permitted, 0);
        // Ids are read from keys "pu_id0", "pu_id1" and so on, up to the stored count. A missing
        // key reads as 0.
        for (int i = 0; i < n; i++) ids.Add(ward.GetLong("pu_id" + i, 0L));
        return ids;
    }

    /// The player's role in a ward — the owner's own gate, then the ward's
    /// permitted ids and name list, then the owner's party and guild.
    /// Null when the actor is the owner.
    public static AccessRole? RoleAt(ZDO ward, long actorPlayerId, string? actorName, string? ownerName, IMembership m)
    {
        // The owner's own gate first — by account, then creator id, name
        // and same account when the account is unknown.
        bool? owns = actorName == null ? (bool?)null : m.OwnersAccount(ward, actorName);
        // Null means owner, and Allowed skips a ward entirely for its owner.
        if (owns == true) return null;
        // The fallbacks run only when the account check has no answer. A definite "not the owner"
        // from OwnersAccount is final.
        if (owns == null)
        {
            // A creator id of 0 means unset, so it never matches an actor whose id is 0.
            long creator = ward.GetLong(ZDOVars.s_creator, 0L);
            if (creator != 0 && creator == actorPlayerId) return null;
            if (ownerName != null && string.Equals(ownerName, actorName, StringComparison.OrdinalIgnoreCase)) return null;
            if (ownerName != null && actorName != null && m.SameAccount(ownerName, actorName)) return null;
        }
        // Then the ward's own permitted ids and names, then party and guild.
        if (PermittedIds(ward).Contains(actorPlayerId) || WardRules.Of(ward).HasPlayer(actorName)) return AccessRole.Permitted;
        // Party is tested before guild, so a player in both gets the party's rights.
        if (ownerName != null && actorName != null && m.SameParty(ownerName, actorName)) return AccessRole.Party;
        if (ownerName != null && actorName != null && m.SameGuild(ownerName, actorName)) return AccessRole.Guild;
        return AccessRole.Everyone;
    }

    /// Whether the action at the point is allowed: first the mini-ward
    /// portals loaded near it, then every ward covering it.  refusedBy
    /// names the keeper who refused.
    public static bool Allowed(Vector3 point, WardPerm action, long actorPlayerId, string? actorName, Func<ZDO, string?> ownerOf, IMembership m, out string? refusedBy)
    {
        refusedBy = null;
        // The point is mapped before the sky test so that basements are judged at their ward
        // point.
        point = Building.Basements.WardPoint(point);
        if (AboveWards(point)) return true;
        // A door near a portal answers to the portal, not to the wards.
        if (action == WardPerm.Doors && PortalWard.DoorNearPortal(point)) return true;
        // Mini-ward portals never restrict containers or stations. An action made only of those
        // bits skips them, and WardPerm.None passes every check here and below.
        if ((action & ~(WardPerm.Containers | WardPerm.Stations)) != 0 && LoadedPortals != null && PortalWard.Radius > 0f)
            foreach (var portal in LoadedPortals())
            {
                if (portal == null || !portal.GetBool(MiniWardKey, false)) continue;
                // Distance is measured on the ground plane and is strict, so a point exactly at
                // Radius is outside.
                if (Utils.DistanceXZ(portal.GetPosition(), point) >= PortalWard.Radius) continue;
                string? owner = ownerOf(portal);
                var rp = RoleAt(portal, actorPlayerId, actorName, owner, m);
                // The first refusing portal decides. For mixed actions only the other bits are
                // judged: Doors|Stations passes a portal granting Doors alone.
                if (rp != null && ((WardRules.Of(portal).For(rp.Value) | WardPerm.Stations | WardPerm.Containers) & action) != action)
                {
                    // Names "someone" when the keeper's owner is unknown.
                    refusedBy = owner ?? "someone";
                    return false;
                }
            }
        foreach (var area in Wards())
        {
            var zdo = area.GetComponent<ZNetView>()?.GetZDO();
            // Disabled wards protect nothing.
            if (zdo == null || !Covers(area, zdo, point)) continue;
            string? owner = ownerOf(zdo);
            var role = RoleAt(zdo, actorPlayerId, actorName, owner, m);
            // Owning one ward skips only that ward. Every other covering ward must still allow the
            // action.
            if (role == null) continue;
            WardPerm got = WardRules.Of(zdo).For(role.Value);
            // Rights the hall grants on top of the ward's own.
            if ((got & action) != action && HallRights != null) got |= HallRights(zdo, owner, point, actorName);
            if ((got & action) != action)
            {
                refusedBy = owner ?? "someone";
                return false;
            }
        }
        // A point covered by no ward and refused by no portal is allowed.
        return true;
    }

    /// The ward action for picking: Harvest on cultivated ground, none
    /// elsewhere.
    public static WardPerm PickAction(Pickable? pickable)
    {
        if (pickable == null) return WardPerm.None;
        Vector3 p = pickable.transform.position;
        var heightmap = Heightmap.FindHeightmap(p);
        if (heightmap != null && heightmap.IsCultivated(p))
            return WardPerm.Harvest;
        return WardPerm.None;
    }

    /// The sky layer has no wards, except where it is a basement.
    static bool AboveWards(Vector3 point) => World.HeightLayers.Sky(point.y) && !Building.Basements.IsBasement(point);

    // ── World queries ──────────────────────────────────────────────────────

    /// Whether the point is inside any enabled ward's protection.  The sky
    /// layer has no ward at all (AboveWards).
    public static bool WardAt(Vector3 point)
    {
        point = Building.Basements.WardPoint(point);
        // The sky layer has no ward, so nothing there is protected.
        if (AboveWards(point)) return false;
        return Wards().Any(a =>
        {
            var z = a != null ? a.GetComponent<ZNetView>()?.GetZDO() : null;
            return z != null && Covers(a!, z, point);
        });
    }

    /// Whether the point is inside any ward with the no-PvP flag.  The sky
    /// layer carries no ward at all (AboveWards).
    public static bool NoPvpAt(Vector3 point)
    {
        point = Building.Basements.WardPoint(point);
        return !AboveWards(point) && NoPvpAtGround(point);
    }

    private static bool NoPvpAtGround(Vector3 point)
    {
        return Wards().Any(a =>
        {
            var z = a.GetComponent<ZNetView>()?.GetZDO();
            return z != null && Covers(a, z, point) && WardRules.Of(z).NoPvp;
        });
    }

    /// Whether the point lies inside the ward square around the centre,
    /// widened by the margin.
    public static bool InSquare(Vector3 centre, Vector3 point, float margin = 0f) =>
        Mathf.Abs(point.x - centre.x) < WardHalf + margin && Mathf.Abs(point.z - centre.z) < WardHalf + margin;

    /// Whether two ward squares overlap by more than the flush tolerance.
    public static bool SquaresOverlap(Vector3 a, Vector3 b) =>
        Mathf.Abs(a.x - b.x) < WardSide - FlushTolerance && Mathf.Abs(a.z - b.z) < WardSide - FlushTolerance;

    /// Edge-flush contact between squares: one axis a full side apart and
    /// the other aligned, both within the flush tolerance.
    public static bool SquaresFlush(Vector3 a, Vector3 b)
    {
        float dx = Mathf.Abs(a.x - b.x), dz = Mathf.Abs(a.z - b.z);
        // Centres 64.3 m apart on x and 0.2 m on z count as flush. Because SquaresOverlap requires
        // under 63.5 m on both axes, flush squares never also count as overlapping.
        return (Mathf.Abs(dx - WardSide) <= FlushTolerance && dz <= FlushTolerance) || (Mathf.Abs(dz - WardSide) <= FlushTolerance && dx <= FlushTolerance);
    }

    /// Which zone a ward belongs to.  Empty when unset.
    public static string ZoneOf(ZDO? ward) => ward?.GetString(ZoneKey, "") ?? "";

    /// Whether the ward belongs to the player faction.
    public static bool IsPlayerWard(PrivateArea area) => area != null && area.m_ownerFaction == Character.Faction.Players;

    private static bool Covers(PrivateArea area, ZDO zdo, Vector3 point)
    {
        if (!zdo.GetBool(ZDOVars.s_enabled, false)) return false;
        return AreaHolds(area, point);
    }

    /// The protection measure: a square for player wards, the ward's own
    /// radius on the ground for any other, both widened by the margin.
    public static bool AreaHolds(PrivateArea area, Vector3 point, float margin = 0f)
    {
        if (area == null) return false;
        if (!IsPlayerWard(area))
            return Utils.DistanceXZ(area.transform.position, point) < area.m_radius + margin;
        return InSquare(area.transform.position, point, margin);
    }

    public static List<PrivateArea> Wards() => (List<PrivateArea>)AllAreas.GetValue(null);

    /// Portal visibility: the owner always sees their own portals; others
    /// by the portal's visibility setting.
    public static bool PortalVisibleTo(ZDO portal, string? viewer, IMembership m, Func<ZDO, string?> ownerOf)
    {
        // The owner sees their own portals whatever the visibility says.
        bool? owns = viewer == null ? (bool?)null : m.OwnersAccount(portal, viewer);
        if (owns == true) return true;
        string? owner = ownerOf(portal);
        // Without an account answer, the owner's name or account decides.
        if (owns == null && owner != null
            && (string.Equals(owner, viewer, StringComparison.OrdinalIgnoreCase) || m.SameAccount(owner, viewer))) return true;
        // Any stored value other than the three named cases hides the portal from everyone but the
        // owner.
        switch ((PortalVisibility)portal.GetInt(PortalVisKey, 0))
        {
            case PortalVisibility.Public: return true;
            case PortalVisibility.Party: return owner != null && m.SameParty(owner, viewer);
            case PortalVisibility.Guild: return owner != null && m.SameGuild(owner, viewer);
            default: return false;
        }
    }

    public static string Describe(WardPerm p)
    {
        if (p == WardPerm.All) return "everything";
        if (p == WardPerm.None) return "nothing";
        // Lists each single flag fully contained in p. All and None are left out so that only
        // concrete rights are named.
        return string.Join(", ", Enum.GetValues(typeof(WardPerm)).Cast<WardPerm>()
            .Where(f => f != WardPerm.None && f != WardPerm.All && (p & f) == f)
            .Select(f => f.ToString().ToLowerInvariant()).ToArray());
    }
}
