using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimMMO.Map
{
    // Ship and cart access, held on the vehicle itself so every part of it agrees: the prefab, the owner's
    // character name and by whom and for whom it may be used.
    //
    //   mmo_owner   the owner's character name, written by the server from Territory.TerritoryServer.OwnerOf;
    //               until it is set, ZDOVars.s_creatorName stands in
    //   mmo_vacc    VehicleMode
    //   mmo_vlist   the players named by GM or owner, as character names
    //
    // Enforcement is on the server. Refusal is by the reply a mechanism already has where one exists (the helm's
    // RequestRespons and the hold's container responses), and a cart is refused by keeping its ownership and
    // letting go of its ropes.
    public enum VehicleMode { Private = 0, Public = 1, Group = 2, Guild = 3 }
    /// <summary>
    /// Which act is being checked; it only changes the wording of the refusal, not who is let
    /// through.
    /// </summary>
    public enum VehicleUse { Helm, Container, Attach }

    public static class VehicleAccess
    {
        /// <summary>
        /// KindOf matches on these names' stable hashes, so a prefab left off this list is never
        /// treated as a vehicle.
        /// </summary>
        public static readonly string[] ShipPrefabs = { "Raft", "Karve", "VikingShip", "VikingShip_Ashlands" };
        public static readonly string[] CartPrefabs = { "Cart" };

        /// <summary>
        /// GetStableHashCode gives the same value on every machine, which is what lets these sets
        /// match ZDO.GetPrefab.
        /// </summary>
        static readonly HashSet<int> ShipHashes =
            new HashSet<int>(ShipPrefabs.Select(p => p.GetStableHashCode()));
        static readonly HashSet<int> CartHashes =
            new HashSet<int>(CartPrefabs.Select(p => p.GetStableHashCode()));

        /// <summary>
        /// The prefab hashes the server's world index tracks for vehicles.
        /// </summary>
        public static IEnumerable<int> PrefabHashes => ShipHashes.Concat(CartHashes);

        public static VehicleKind KindOf(ZDO zdo)
        {
            if (zdo == null) return VehicleKind.None;
            int h = zdo.GetPrefab();
            if (ShipHashes.Contains(h)) return VehicleKind.Ship;
            if (CartHashes.Contains(h)) return VehicleKind.Cart;
            return VehicleKind.None;
        }

        // The vehicle a piece belongs to: the Ship or Vagon itself, the part of it (the helm, the mast, the
        // frame of a cart) or the hold when it is a Container. One place, because every patch and the panel have
        // to agree on what "the vehicle" is.
        public static ZDO ZdoOf(Component c)
        {
            if (c == null) return null;
            Component v = c.GetComponentInParent<Ship>();
            if (v == null) v = c.GetComponentInParent<Vagon>();
            // A hold that sits under neither a Ship nor a Vagon reaches its cart through the
            // private m_wagon field. If the field is missing, this stays null.
            if (v == null && c is Container k)
                v = AccessTools.Field(typeof(Container), "m_wagon")?.GetValue(k) as Vagon;
            // A missing or invalid view gives null, and callers read null as "not a vehicle".
            ZNetView nv = v != null ? v.GetComponent<ZNetView>() : null;
            return nv != null && nv.IsValid() ? nv.GetZDO() : null;
        }

        public static bool IsRaceBoat(ZDO zdo) =>
            zdo != null && zdo.GetInt(Sailing.SailingCatalog.RaceBoatKey, 0) != 0;

        // The name a player knows a vehicle's prefab by.
        public static string NameOfPrefab(string prefab)
        {
            switch (prefab)
            {
                case "VikingShip":           return "Longship";
                case "VikingShip_Ashlands":  return "Drakkar";
                default:                     return prefab;
            }
        }

        /// <summary>
        /// This is empty when there is no ZNetScene or the prefab is unknown.
        /// </summary>
        public static string NameOf(ZDO zdo) =>
            zdo == null ? "vehicle"
                        : NameOfPrefab(ZNetScene.instance
                                           ? ZNetScene.instance.GetPrefab(zdo.GetPrefab())?.name ?? "" : "");

        public static string OwnerName(ZDO zdo)
        {
            if (zdo == null) return null;
            string mine = zdo.GetString("mmo_owner", "");
            // The creator's name stands in until the server writes mmo_owner. If both are empty
            // the result is null, the unknown owner that Allowed lets everyone past.
            if (mine.Length == 0) mine = zdo.GetString(ZDOVars.s_creatorName, "");
            return mine.Length > 0 ? mine : null;
        }

        public static VehicleMode ModeOf(ZDO zdo)
        {
            int m = zdo != null ? zdo.GetInt("mmo_vacc", 0) : 0;
            // An out-of-range stored value reads as Private, so a stored 7 is Private.
            return m >= 0 && m <= (int)VehicleMode.Guild ? (VehicleMode)m : VehicleMode.Private;
        }

        public static List<string> NamesOf(ZDO zdo) => Decode(zdo?.GetString("mmo_vlist", ""));

        public static List<string> Decode(string csv)
        {
            var list = new List<string>();
            // A null string splits into one empty piece, so the result is an empty list.
            foreach (string raw in (csv ?? "").Split(','))
            {
                string n = ValheimMMO.Territory.WardRules.CleanName(raw);
                // Names keep the order they first appear in. Case-insensitive repeats and empty
                // names are dropped, and only the first MaxNames are kept: of 25 distinct names,
                // 20 remain.
                if (n.Length > 0
                    && !list.Exists(x => string.Equals(x, n, StringComparison.OrdinalIgnoreCase))
                    && list.Count < MaxNames) list.Add(n);
            }
            return list;
        }

        /// <summary>
        /// This goes through Decode so a stored list always obeys the same cleaning, de-duplication
        /// and cap.
        /// </summary>
        public static string Encode(IEnumerable<string> names) => string.Join(",", Decode(string.Join(",", names.ToArray())).ToArray());

        /// <summary>
        /// These must equal the literal keys that ModeOf and NamesOf read.
        /// </summary>
        public const string ModeKey = "mmo_vacc";
        public const string ListKey = "mmo_vlist";
        public const int MaxNames = 20;
        public const VehicleMode Default = VehicleMode.Private;

        public static string Label(VehicleMode m)
        {
            switch (m)
            {
                case VehicleMode.Public: return "Public";
                case VehicleMode.Group:  return "Group";
                case VehicleMode.Guild:  return "Guild";
                default:                 return "Private";
            }
        }

        public static string Summary(string kindName, string owner, VehicleMode mode, int names)
        {
            // Summary("Karve", "Owner", Guild, 2) gives "Owner's Karve · Guild +2". With a null
            // owner and no names it gives "Karve · Private".
            return (owner != null ? owner + "'s " : "") + kindName + " · " + Label(mode)
                 + (names > 0 ? $" +{names}" : "");
        }

        // Who may use it. An unknown owner admits everyone, and the GM is never refused.
        public static bool Allowed(VehicleMode mode, IList<string> names, string owner, string actor,
            bool actorIsGm, ValheimMMO.Territory.IMembership m)
        {
            // The order matters. An unknown owner or a GM passes first, a null actor is refused,
            // and the owner and named players pass whatever the mode. Private falls through to
            // false.
            if (owner == null || actorIsGm) return true;
            if (actor == null) return false;
            if (string.Equals(owner, actor, StringComparison.OrdinalIgnoreCase)) return true;
            if (names != null && names.Any(n => string.Equals(n, actor, StringComparison.OrdinalIgnoreCase))) return true;
            switch (mode)
            {
                case VehicleMode.Public: return true;
                case VehicleMode.Group:  return m.SameParty(owner, actor);
                case VehicleMode.Guild:  return m.SameGuild(owner, actor);
                default:                 return false;
            }
        }

        public static string Refusal(string kindName, string owner, VehicleMode mode, VehicleUse use)
        {
            // A cart's hold is worded in lower case as "cart's cargo".
            string it = use == VehicleUse.Container ? (kindName == "Cart" ? "cart's cargo" : kindName + "'s cargo") : kindName;
            switch (mode)
            {
                case VehicleMode.Group: return "This " + it + " is for " + owner + "'s party.";
                case VehicleMode.Guild: return "This " + it + " is for " + owner + "'s guild.";
                // Only Private lands here from a refusal, because Allowed admits everyone under
                // Public.
                default:                return "This " + it + " is private (" + owner + "'s).";
            }
        }
    }
}
