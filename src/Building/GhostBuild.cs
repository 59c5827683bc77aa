/*
 * Plans building pieces as data-only "ghost" objects that need no materials. It registers a
 * hidden, persistent prefab to stand for them, and it holds the settings that limit them. It also
 * decides which pieces and positions may be planned. Bind must run before any member reads a
 * setting. Register adds the prefab once the vanilla prefabs exist. WhyNotPlannable, WhyNotHere,
 * Cost and Describe are standalone checks and helpers that callers combine when a plan is made or
 * built.
 */
using BepInEx.Configuration;
using Jotunn.Entities;
using Jotunn.Managers;
using ValheimMMO.Core;
using System;
using System.Collections.Generic;
using UnityEngine;
using ValheimMMO.Guilds;
using ValheimMMO.Pvp;
using ValheimMMO.Territory;
using ValheimMMO.World;
using static ValheimMMO.WowHud.ActionBar;

namespace ValheimMMO.Building
{
    // Ghost building: plan pieces without materials and build them later.
    public static class GhostBuild
    {
        /// <summary>
        /// PrefabHash is the stable hash of this name, and IsGhost matches a ZDO's prefab against
        /// it, so renaming it stops existing saved ghosts from being recognised.
        /// </summary>
        public const string Prefab = "MMO_GhostPiece";
        public const string ReqRpc = "ValheimMMO_GhostReq";
        public const string ReplyRpc = "ValheimMMO_GhostReply";

        // Ghost piece state keys, on the piece's own ZDO
        public const string KeyPiece = "mmo_ghost_piece";
        public const string KeyBy = "mmo_ghost_by";
        public const string KeySig = "mmo_ghost_sig";
        /// <summary>
        /// A non-empty value under this key is what FromBlueprint treats as a blueprint ghost.
        /// </summary>
        public const string KeyBlueprint = "mmo_ghost_bp";

        /// <summary>
        /// These stay null until Bind runs, so reading any Value earlier throws.
        /// </summary>
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<bool> AutoGhost;
        public static ConfigEntry<bool> OnlyInWard;
        public static ConfigEntry<int> MaxPerAccount, MaxPerArea;
        public static ConfigEntry<float> AreaRadius, PlaceRange, ConfirmRange;
        private static ConfigEntry<string> _key;
        /// <summary>
        /// Parsed again on every read, and it falls back to "Insert" when Bind has not created the
        /// entry yet.
        /// </summary>
        public static KeyBind Key => KeyBind.Parse(_key?.Value ?? "Insert");

        public static void Bind(ConfigFile config)
        {
            Enabled = ServerConfig.Bind(config, "GhostBuild", "Enabled", false,
                "Ghost building: plan pieces without materials and build them later (the server makes, keeps and builds them)");
            MaxPerAccount = ServerConfig.Bind(config, "GhostBuild", "MaxPerAccount", 300,
                "Planned pieces (ghosts) one account may have in the world at once, all its characters together");
            MaxPerArea = ServerConfig.Bind(config, "GhostBuild", "MaxPerArea", 200,
                "Planned pieces of everyone together within AreaRadius of a new one");
            AreaRadius = ServerConfig.Bind(config, "GhostBuild", "AreaRadius", 32f,
                "The radius (metres) MaxPerArea counts in");
            OnlyInWard = ServerConfig.Bind(config, "GhostBuild", "OnlyInWard", true,
                "Plans only inside a ward where you may build (yours, or one that gives you its Build right); everyone with that right sees, builds and removes the plans there. Off: anywhere building is allowed");
            PlaceRange = ServerConfig.Bind(config, "GhostBuild", "PlaceRange", 25f,
                "How far (metres) from the player the server accepts a new planned piece");
            ConfirmRange = ServerConfig.Bind(config, "GhostBuild", "ConfirmRange", 12f,
                "How far (metres) from a planned piece its owner may stand to build it for real");
            // Unlike the entries above, these two are bound straight on the local config rather
            // than through ServerConfig.Bind.
            AutoGhost = config.Bind("GhostBuild", "AutoPlan", false,
                "With a build hammer: a click without the materials plans the piece as a ghost instead of refusing. Off: only the planning key makes plans");
            _key = config.Bind("Keys", "GhostBuild", "Insert",
                "With a build hammer: switch ghost building on or off (every click plans a ghost). Use (E) on a ghost or a repair swing builds it; empty = none");
        }

        // The ghost piece itself, a data-only prefab, registered once the
        // vanilla prefabs are available
        public static void Register()
        {
            // AddPrefab removes itself from this event, so the prefab is made once even if the
            // event fires again.
            PrefabManager.OnVanillaPrefabsAvailable += AddPrefab;
        }

        private static void AddPrefab()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= AddPrefab;
            GameObject prefab = PrefabManager.Instance.CreateEmptyPrefab(Prefab, true);
            if (prefab == null)
            {
                Plugin.Log.LogError("Ghost building: could not make " + Prefab);
                return;
            }

            // No collider, no mesh
            foreach (Collider c in prefab.GetComponents<Collider>())
            {
                // Stripping colliders, renderer and filter leaves the object with only its
                // ZNetView and GhostPiece, so it blocks nothing and draws nothing by itself.
                UnityEngine.Object.DestroyImmediate(c);
            }
            UnityEngine.Object.DestroyImmediate(prefab.GetComponent<MeshRenderer>());
            UnityEngine.Object.DestroyImmediate(prefab.GetComponent<MeshFilter>());

            // Persistent: the world save keeps it
            ZNetView zn = prefab.GetComponent<ZNetView>();
            // Persistent keeps the ZDO in the world save; m_distant is false, so it is not treated
            // as a distant object.
            zn.m_persistent = true;
            zn.m_distant = false;
            prefab.AddComponent<GhostPiece>();
            // The prefab is built from scratch, so Jotunn has no references to fix.
            PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, fixReference: false));
        }

        public static int PrefabHash => StringExtensionMethods.GetStableHashCode(Prefab);

        public static bool IsGhost(ZDO zdo) => zdo != null && zdo.GetPrefab() == PrefabHash;

        // A ghost planned by a blueprint build carries the blueprint key
        public static bool FromBlueprint(ZDO zdo) => zdo != null && !string.IsNullOrEmpty(zdo.GetString(KeyBlueprint, ""));

        /// <summary>
        /// Blueprint ghosts stay usable with Enabled off as long as blueprints are on; any other
        /// ghost needs Enabled.
        /// </summary>
        public static bool Usable(ZDO zdo) => Enabled.Value || (Blueprints.Enabled.Value && FromBlueprint(zdo));

        // Why the prefab may not be planned, or null when it may; the answer
        // is cached per prefab
        public static string WhyNotPlannable(GameObject prefab)
        {
            // The cache is keyed by the stable hash of the prefab name and also stores null, so a
            // plannable piece is decided once. Prefabs sharing a name share the answer.
            if (prefab == null)
            {
                return "There is no such piece.";
            }
            int hash = StringExtensionMethods.GetStableHashCode(prefab.name);
            if (Plannable.TryGetValue(hash, out string reason))
            {
                return reason;
            }
            string why = Decide(prefab);
            Plannable[hash] = why;
            return why;
        }

        /// <summary>
        /// This cache is never cleared, so an answer holds for the rest of the session.
        /// </summary>
        private static readonly Dictionary<int, string> Plannable = new Dictionary<int, string>();

        // Names of all pieces in the build tables of the known items
        private static HashSet<string> _tablePieces;

        private static bool InBuildTable(string name)
        {
            // The set is built lazily, at most once. While ObjectDB has no items, the method
            // returns false without building it, so a later call tries again.
            if (_tablePieces == null)
            {
                if (ObjectDB.instance == null || ObjectDB.instance.m_items == null || ObjectDB.instance.m_items.Count == 0)
                {
                    return false;
                }
                _tablePieces = new HashSet<string>();
                foreach (GameObject item in ObjectDB.instance.m_items)
                {
                    // Items without an ItemDrop or without a build table are skipped.
                    PieceTable table = (item != null) ? item.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces : null;
                    if (table == null)
                    {
                        continue;
                    }
                    foreach (GameObject piece in table.m_pieces)
                    {
                        if (piece != null)
                        {
                            _tablePieces.Add(piece.name);
                        }
                    }
                }
            }
            return _tablePieces.Contains(name);
        }

        /// <summary>
        /// The tests run in order and the first that fails gives the reason; several share the same
        /// generic text. Null means the piece may be planned.
        /// </summary>
        private static string Decide(GameObject prefab)
        {
            Piece p = prefab.GetComponent<Piece>();
            if (p == null || prefab.GetComponent<ZNetView>() == null)
            {
                return "That can't be planned."; // not a piece at all
            }
            if (p.m_repairPiece || p.m_removePiece)
            {
                return "That can't be planned."; // the hammer's own actions, not something to build
            }
            if (!InBuildTable(prefab.name))
            {
                return "That can't be planned."; // not in any build table
            }
            // Children are searched, inactive ones included, so a ward or portal component nested
            // anywhere in the prefab is caught.
            if (prefab.GetComponentInChildren<PrivateArea>(true) != null)
            {
                return "Wards can't be planned: place one when you have the materials.";
            }
            if (prefab.GetComponentInChildren<TeleportWorld>(true) != null)
            {
                return "Portals can't be planned: place one when you have the materials.";
            }
            if (prefab.GetComponentInChildren<TerrainModifier>(true) != null || prefab.GetComponentInChildren<TerrainOp>(true) != null)
            {
                return "Ground work can't be planned.";
            }
            if (prefab.GetComponent<Plant>() != null || prefab.GetComponent<Pickable>() != null || p.m_cultivatedGroundOnly)
            {
                return "Plants can't be planned.";
            }
            if (prefab.GetComponent<ItemDrop>() != null || prefab.GetComponent<Feast>() != null)
            {
                return "That can't be planned.";
            }
            // Guild hall pieces are matched by prefab name against the loaded definitions; with no
            // definitions this test is skipped.
            if (GuildHalls.Defs?.Pieces != null)
            {
                foreach (GuildHallDefs.PieceDef d in GuildHalls.Defs.Pieces)
                {
                    if (d != null && d.Prefab == prefab.name)
                    {
                        return "Guild hall pieces can't be planned.";
                    }
                }
            }
            if (p.m_onlyInTeleportArea)
            {
                return "That can't be planned.";
            }
            return null;
        }

        // What building the piece costs, prefab name to amount
        public static Dictionary<string, int> Cost(Piece piece)
        {
            // Requirements naming the same item are summed: Wood 4 plus Wood 2 gives Wood 6. A
            // null piece, or an active free-build global key, gives an empty dictionary.
            var cost = new Dictionary<string, int>();
            if (piece == null)
            {
                return cost;
            }
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey()))
            {
                return cost; // the global free build rule, the pieces are free to everyone
            }
            foreach (Piece.Requirement r in piece.m_resources)
            {
                // Null requirements, null items and amounts of zero or less add nothing.
                if (r?.m_resItem == null || r.m_amount <= 0)
                {
                    continue;
                }
                string name = r.m_resItem.gameObject.name;
                cost[name] = cost.TryGetValue(name, out int have) ? have + r.m_amount : r.m_amount;
            }
            return cost;
        }

        public static string Describe(Dictionary<string, int> cost)
        {
            var parts = new List<string>();
            foreach (KeyValuePair<string, int> kv in cost)
            {
                // Each prefab name becomes the item's display token, localized when Localization
                // exists. A name ObjectDB does not know is shown as is.
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(kv.Key) : null;
                string shown = (prefab != null) ? prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name : kv.Key;
                parts.Add(string.Format("{0} {1}", kv.Value, (Localization.instance != null) ? Localization.instance.Localize(shown) : shown));
            }
            // The order follows dictionary enumeration. For example, {"Wood": 6} gives "6 " plus
            // the localized wood name, and an empty cost gives "nothing".
            return parts.Count > 0 ? string.Join(", ", parts.ToArray()) : "nothing";
        }

        // Whether a ghost may be planted here at all, one reason per failing
        // test; a GM skips all but the position and height checks
        public static string WhyNotHere(Vector3 at, bool gm = false)
        {
            // Non-finite coordinates are rejected first, so the height, area and distance tests
            // below only see real numbers.
            if (float.IsNaN(at.x) || float.IsNaN(at.y) || float.IsNaN(at.z)
                || float.IsInfinity(at.x) || float.IsInfinity(at.y) || float.IsInfinity(at.z))
            {
                return "You can't build there.";
            }
            // Height is refused both where HeightLayers.Sky says so and above 2000 m, and this
            // applies to GMs as well.
            if (HeightLayers.Sky(at.y) || at.y > 2000f)
            {
                return "You can't build here.";
            }
            if (gm)
            {
                return null;
            }
            if (PvpZones.ForcedAt(at))
            {
                return "You can't build in a PvP area.";
            }
            CampNoBuild.Area camp = CampNoBuild.AreaAt(at);
            if (camp != null)
            {
                // The distance to the camp's edge is rounded up. With radius 30 and a point 22.4 m
                // from the centre, 7.6 becomes "move 8 m".
                return string.Format("No building near {0}: move {1} m further out.",
                    camp.Name, Mathf.CeilToInt(camp.Radius - Utils.DistanceXZ(camp.Center, at)));
            }
            // This runs last, so a PvP or camp reason wins when several apply.
            if (Location.IsInsideNoBuildLocation(at))
            {
                return "You can't build here.";
            }
            return null;
        }
    }
}
