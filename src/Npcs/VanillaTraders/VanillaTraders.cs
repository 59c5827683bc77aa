using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimMMO.Npcs.VanillaTraders
{
    // The old traders, made ours without giving up their selves.
    //
    // Vanilla already places them. Each kind is known here by its prefab and
    // location, with the plan, theme and home layout this mod gives it. The
    // trade, the stock, the meshes and the animations stay the game's.
    public sealed class VanillaTraderKind
    {
        public string Id;
        public string Name;
        public string Prefab;
        public string Location;
        public Heightmap.Biome Biome;
        public string Plan;
        public string Theme;
        public float LocalYaw;
        // The body sits, and turns only while the animator has it standing.
        public bool Sits;
        // Home set on its ground, not on its model.
        public bool HomeOnFloor;

        /// <summary>
        /// This must equal the ZDO's prefab hash, because ByPrefab matches on it. It is recomputed
        /// on each read.
        /// </summary>
        public int PrefabHash => Prefab.GetStableHashCode();
        /// <summary>
        /// The default is empty, so this is never null.
        /// </summary>
        public Vector2[] HomeWander = new Vector2[0];
    }

    /// <summary>
    /// Get and ByPrefab return the first match in All, so the order matters if names are ever
    /// shared.
    /// </summary>
    public static class VanillaTraderKinds
    {
        // Looked up by id, prefab or location name.
        public static readonly VanillaTraderKind[] All = new VanillaTraderKind[]
        {
            new VanillaTraderKind
            {
                // Ids differ from prefabs in case, and Get compares exactly: "haldor" matches by
                // id, "Haldor" by prefab.
                Id = "haldor",
                Name = "Haldor",
                Prefab = "Haldor",
                Location = "Vendor_BlackForest",
                Biome = Heightmap.Biome.BlackForest,
                Plan = "vtrader_haldor",
                Theme = "forest",
                LocalYaw = 112f,
                Sits = true,
                HomeWander = new Vector2[]
                {
                    new Vector2(-5.31f, 1.42f),
                    new Vector2(-3.89f, 3.89f),
                    new Vector2(-1.42f, 5.31f),
                    new Vector2(2.25f, 3.9f),
                    new Vector2(-3.5f, 0f),
                },
            },
            new VanillaTraderKind
            {
                Id = "hildir",
                Name = "Hildir",
                Prefab = "Hildir",
                Location = "Hildir_camp",
                Biome = Heightmap.Biome.Meadows,
                Plan = "vtrader_hildir",
                Theme = "meadows",
                LocalYaw = 340f,
                HomeWander = new Vector2[]
                {
                    new Vector2(-1.75f, 3.03f),
                    new Vector2(-2.5f, 0f),
                },
            },
            new VanillaTraderKind
            {
                Id = "bogwitch",
                Name = "Bog Witch",
                Prefab = "BogWitch",
                Location = "BogWitch_Camp",
                Biome = Heightmap.Biome.Swamp,
                Plan = "vtrader_bogwitch",
                Theme = "swamp",
                LocalYaw = 331f,
                HomeOnFloor = true,
                HomeWander = new Vector2[0],
            },
        };

        // The trader locations, by name.
        public static readonly HashSet<string> LocationNames
            = new HashSet<string>(All.Select(k => k.Location));

        public static VanillaTraderKind Get(string id)
            => All.FirstOrDefault(k => k.Id == id || k.Prefab == id || k.Location == id);

        /// <summary>
        /// An unknown hash gives null, and the Start patch then adds no body.
        /// </summary>
        public static VanillaTraderKind ByPrefab(int hash) => All.FirstOrDefault(k => k.PrefabHash == hash);
    }
}
